using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Renrilix.Partners.Domain.DbStore.Jwt;
using Renrilix.Partners.Domain.DbStore.Metrika;
using Renrilix.Partners.Domain.DbStore.Partners.Epayment;
using Renrilix.Partners.Domain.Partners.Epayment;
using Xunit;

namespace Tests
{
    public class StandInTests : IClassFixture<StandIn>
    {
        private readonly StandIn _server;

        public StandInTests(StandIn server)
        {
            _server = server;
        }

        [Fact]
        public void PagesListsThePagesTable()
        {
            var pages = new MetrikManager(_server.ConnectionString).Pages();
            Assert.Equal(new[] { 1, 2, 3 }, pages.Select(p => p.IdPages));
            // Page 2 is "main" with client 2 and place 1, the page the impression test expects for
            // client 3.
            Assert.Equal(("main", (byte)2, 1), (pages[1].Code, pages[1].Client, pages[1].Place));
        }

        [Fact]
        public void AllBannersListsTheBannersFromBannersProc()
        {
            var banners = new MetrikManager(_server.ConnectionString).AllBanners();
            Assert.Equal(2, banners.Count);
            var side = banners[1];
            // Each banner row from banners_proc carries its page id, here 3 for the banner on
            // "catalog".
            Assert.Equal((2, (byte)2, "/banners/side.png", 2, "catalog", 2, 5, 3),
                (side.IdBanners, side.Client, side.Path, side.IdCity, side.Code, side.Place, side.Weight, side.IdPages));
        }

        [Fact]
        public async Task KeyServiceGivesTheAudiencesRsaKeyOrAWarning()
        {
            var keys = new KeyService(_server.ConnectionString, "partners");
            Assert.Equal(Result.Success, (await keys.ReadSymmetricKeyAsync()).Result);
            // A successful read leaves a 2048-bit RsaSecurityKey in RsaKey.
            Assert.Equal(2048, Assert.IsType<RsaSecurityKey>(keys.RsaKey).KeySize);

            var none = new KeyService(_server.ConnectionString, "nobody");
            var read = await none.ReadSymmetricKeyAsync();
            // An audience with no stored key gives a Warning with a fixed message rather than a
            // Failure, and RsaKey stays null.
            Assert.Equal((Result.Warning, "ключ не найден"), (read.Result, read.Message));
            Assert.Null(none.RsaKey);
        }

        [Fact]
        public async Task AProcedureTheServerDoesNotHoldReachesTheCallerAsAnError()
        {
            // A fresh StandIn is used so that removing procedures does not touch the fixture
            // shared by the other tests.
            var server = new StandIn();
            server.Db.Procedures.Remove("banners_proc");
            server.Db.Procedures.Remove("epayment_balance_update_order_id_proc");
            var thrown = Assert.Throws<SqlException>(() => new MetrikManager(server.ConnectionString).AllBanners());
            Assert.Contains("banners_proc", thrown.Message);
            var order = await new AcquiringRepository(server.ConnectionString).GetOrderById(1);
            // MetrikManager lets the SqlException escape, while AcquiringRepository turns it into
            // InnerError carrying the server's message, which names the missing procedure.
            Assert.Equal((Result.InnerError, "Could not find stored procedure 'epayment_balance_update_order_id_proc'."), (order.Result, order.Message));
        }
    }
}
