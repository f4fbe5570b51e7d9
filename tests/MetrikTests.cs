using System;
using System.Linq;
using Renrilix.Partners.Domain.DbStore.Metrika;
using Renrilix.Partners.Domain.Metrik;
using Xunit;

namespace Tests
{
    public class MetrikTests : IClassFixture<StandIn>
    {
        private readonly StandIn _server;
        private readonly MetrikManager _metrik;

        public MetrikTests(StandIn server)
        {
            _server = server;
            _metrik = new MetrikManager(server.ConnectionString);
        }

        [Fact]
        public void AddPokazBannerovStoresEveryItemWithThePageChosenByTheRule()
        {
            MetrikaItem Item(byte client, string page, int place) =>
                new MetrikaItem { BannerID = 7, CityID = 4, Client = client, Page = page, Place = place, Pokazov = 12, Year = 2026, Month = 3, Day = 5, Hour = 7 };
            // A page whose client is one lower (2), else the first with the code and place (3), else 1;
            // the thirty more items make the document too long for a plain nvarchar parameter.
            _metrik.AddPokazBannerov(new[] { Item(3, "main", 1), Item(5, "catalog", 2), Item(3, "news", 9) }
                .Concat(Enumerable.Range(0, 30).Select(i => Item(3, "main", 1))));

            var rows = _server.Db.Tables["stat_show"].Where(r => (int)r["id_banners"] == 7).ToList();
            Assert.Equal(33, rows.Count);
            // Only the first three items differ, and their expected page ids follow the rule
            // above: client 3 on "main" at place 1 finds page 2, because page 2 has client 2.
            Assert.Equal(new object[] { 2, 3, 1 }, rows.Take(3).Select(r => r["id_pages"]));
            // Year, Month, Day and Hour become one hour-level timestamp, 2026-03-05 07:00:00,
            // stored in the same row as Pokazov 12 and CityID 4.
            Assert.Equal(new object[] { 7, "2026-03-05 07:00:00", 12, 4, 1, 2 }, rows[0].Values);
        }

        [Fact]
        public void AddClcikStoresTheClickAtTheCurrentHour()
        {
            // The hour is read both before and after the call, so the test still passes if the
            // clock crosses an hour while the click is stored.
            var before = DateTime.Now.ToString("yyyy-MM-dd HH:00:00");
            _metrik.AddClcik(new ClickInfo { IdBanners = 8, Link = "https://shop.example/", Ip = "10.1.2.3", idCity = 4, IdClients = 9, Client = 5, Code = "catalog", Place = 2 });
            var after = DateTime.Now.ToString("yyyy-MM-dd HH:00:00");

            var row = Assert.Single(_server.Db.Tables["stat_click"], r => (int)r["id_banners"] == 8);
            Assert.Contains((string)row["dt"], new[] { before, after });
            // Client 5 on "catalog" at place 2 is expected to resolve to page 3.
            Assert.Equal(new object[] { "https://shop.example/", "10.1.2.3", 4, 9, 3 }, new[] { "banner_link", "ip", "id_city", "id_clients", "id_pages" }.Select(c => row[c]));
        }

        [Fact]
        public void AddBotCounterStoresOneRowPerItem()
        {
            _metrik.AddBotCounter(new[] { Bot("bot-a", 1, 5), Bot("bot-a", 2, 6) });

            var rows = _server.Db.Tables["bot_count"].Where(r => (string)r["ip"] == "bot-a").ToList();
            Assert.Equal(new object[] { 5, 6 }, rows.Select(r => r["count"]));
            // up_time is built from Year, Month, Day, Hour and Minute, so it keeps the 10:30 that
            // Bot sets.
            Assert.Equal(new object[] { (byte)126, "main", 7, new DateTime(2026, 2, 1, 10, 30, 0) },
                new[] { "is_stat", "page", "banner_id", "up_time" }.Select(c => rows[0][c]));
        }

        [Fact]
        public void AddBotCounterStopsAtAnItemWhoseDateIsInvalid()
        {
            // Day 30 of February is not a valid date, so the second item throws. The first item is
            // already stored by then, and the third is never reached.
            Assert.Throws<ArgumentOutOfRangeException>(() => _metrik.AddBotCounter(new[] { Bot("bot-b", 1, 5), Bot("bot-b", 30, 6), Bot("bot-b", 3, 7) }));
            Assert.Single(_server.Db.Tables["bot_count"], r => (string)r["ip"] == "bot-b");
        }

        private static MetrikaItem Bot(string ip, int day, int count) =>
            new MetrikaItem { Ip = ip, Pokazov = count, Year = 2026, Month = 2, Day = day, Hour = 10, Minute = 30, Page = "main", BannerID = 7 };
    }
}
