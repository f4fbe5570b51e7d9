/*
 * Runs the data classes against a connection string that cannot connect, to show how each one
 * reports the failure. MetrikManager throws, AcquiringRepository returns error results, and
 * KeyService reports Failure.
 */
using System;
using System.Threading.Tasks;
using Renrilix.Partners.Domain.DbStore.Jwt;
using Renrilix.Partners.Domain.DbStore.Metrika;
using Renrilix.Partners.Domain.DbStore.Partners.Epayment;
using Renrilix.Partners.Domain.Metrik;
using Renrilix.Partners.Domain.Partners.Alfa;
using Renrilix.Partners.Domain.Partners.Epayment;
using Renrilix.Partners.Domain.Partners.Qiwi;
using Xunit;

namespace Tests
{
    // Nothing listens on port 1, so every connection attempt fails.
    public class NoServerTests
    {
        /// <summary>
        /// Connect Timeout=5 limits each failed attempt to five seconds.
        /// </summary>
        private const string Closed = "Server=127.0.0.1,1;User ID=any;Password=any;Encrypt=false;Connect Timeout=5";

        [Fact]
        public void AddPokazBannerovWithNoItemsDoesNoDatabaseWork()
        {
            // An empty list returns without opening a connection, so nothing throws even though
            // the server is unreachable. A single item is enough to make the call connect and
            // throw.
            new MetrikManager(Closed).AddPokazBannerov(new MetrikaItem[0]);
            Assert.ThrowsAny<Exception>(() => new MetrikManager(Closed).AddPokazBannerov(new[] { new MetrikaItem() }));
        }

        [Fact]
        public async Task AcquiringRepositoryTurnsAConnectionFailureIntoItsErrorResult()
        {
            var repo = new AcquiringRepository(Closed);
            // RegisterPaymentOrder reports the failure inside RegisterRenrilixResult, as
            // Step.InnerError with Status false, rather than through a Result field.
            var registered = (await repo.RegisterPaymentOrder(new PaymentOrder())).RegisterRenrilixResult;
            Assert.Equal(Step.InnerError, registered.Progress);
            Assert.False(registered.Status);
            Assert.NotEmpty(registered.Message);
            AssertInnerError(await repo.UpdateOrderID(1, "x"));
            AssertInnerError(await repo.GetOrderByOrderNumber("x"));
            AssertInnerError(await repo.GetOrderById(1));
            AssertInnerError(await repo.ProcessPaymentInRenrilixDb(1, true));
            AssertInnerError(await repo.ClientsInvoiceType(1));
            var invoice = await repo.CreateInvoice(new CreateInvoiceData());
            AssertInnerError(invoice);
            // CreateInvoice and PutBillRegistration both give -1 as their Value when the call
            // fails.
            Assert.Equal(-1, invoice.Value);
            AssertInnerError(await repo.FetchPaymentClient(1));
            var bill = await repo.PutBillRegistration(new PutBillInfo());
            AssertInnerError(bill);
            Assert.Equal(-1, bill.Value);
            AssertInnerError(await repo.FetchMerchantByBill("x"));
            // OrderStatusNotification returns only a bool, so a failure shows up as false.
            Assert.False(await repo.OrderStatusNotification(new PutBillInfo()));
        }

        [Fact]
        public async Task ReadSymmetricKeyAsyncReportsAFailure()
        {
            var keys = new KeyService(Closed, "partners");
            var read = await keys.ReadSymmetricKeyAsync();
            Assert.Equal(Result.Failure, read.Result);
            Assert.NotEmpty(read.Message);
            // After a failed read, RsaKey stays null.
            Assert.Null(keys.RsaKey);
        }

        private static void AssertInnerError<T>(CommonResponse<T> response)
        {
            Assert.Equal(Result.InnerError, response.Result);
            Assert.NotEmpty(response.Message);
        }
    }
}
