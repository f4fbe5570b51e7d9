using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renrilix.Partners.Domain.DbStore.Partners.Epayment;
using Renrilix.Partners.Domain.Partners.Alfa;
using Renrilix.Partners.Domain.Partners.Epayment;
using Renrilix.Partners.Domain.Partners.Qiwi;
using Renrilix.Partners.Domain.Partners.WebPay;
using Xunit;

namespace Tests
{
    public class PaymentTests : IClassFixture<StandIn>
    {
        private readonly StandIn _server;
        private readonly AcquiringRepository _payments;

        public PaymentTests(StandIn server)
        {
            _server = server;
            _payments = new AcquiringRepository(server.ConnectionString);
        }

        [Fact]
        public async Task RegisterPaymentOrderReturnsTheNewBalanceWithTheMerchant()
        {
            var order = new WebPaymentOrder { ClientId = 10, PaymentSystemId = 2, Amount = 320.50m, Comment = "top-up", Seed = "seed-1" };
            var response = await _payments.RegisterPaymentOrder(order);

            // RegisterPaymentOrder writes the new balance id back into order.PaymentOrderId and
            // returns the same id as PaymentBalanceId, with Progress Processing and Status true.
            Assert.Equal((Step.Processing, true, order.PaymentOrderId), (response.RegisterRenrilixResult.Progress, response.RegisterRenrilixResult.Status, response.RegisterRenrilixResult.PaymentBalanceId));
            var merchant = response.EpaymentSystemClient;
            // The merchant is the row stored for client 10 and payment system 2; its IdInvType and
            // its PC and AC flags come from that row.
            Assert.Equal((2, "webpay-10", "sc-10", -1, true, false, true, "https://webpay.example/pay"),
                (merchant.IdEpaymentClients, merchant.Login, merchant.ScId, merchant.IdInvType, merchant.PC, merchant.AC, merchant.IsActive, merchant.PaymentUrl));
            var balance = Balance(order.PaymentOrderId);
            // A WebPaymentOrder carries Seed into the seed column, and a new balance starts in
            // state 0.
            Assert.Equal(new object[] { 320.50m, 0, "seed-1" }, new[] { "summa_rur", "id_epayment_state", "seed" }.Select(c => balance[c]));

            var plain = new PaymentOrder { ClientId = 10, PaymentSystemId = 1, Amount = 5m };
            Assert.True((await _payments.RegisterPaymentOrder(plain)).EpaymentSystemClient.AC);
            // A plain PaymentOrder has no seed, so the seed column is null; payment system 1 gives
            // a merchant whose AC is true.
            Assert.Null(Balance(plain.PaymentOrderId)["seed"]);
            // A client with no merchant for the system: no row, so neither result is set.
            var stranger = new PaymentOrder { ClientId = 20, PaymentSystemId = 1, PaymentOrderId = -5 };
            var none = await _payments.RegisterPaymentOrder(stranger);
            // PaymentOrderId keeps its -5 because nothing is written back.
            Assert.Equal((null, null, -5), (none.RegisterRenrilixResult, none.EpaymentSystemClient, stranger.PaymentOrderId));
        }

        [Fact]
        public async Task AnOrderNumberIsStoredAndFoundByNumberAndById()
        {
            // Balance 1 gets the order number here, and the lookups below read it back along with
            // its merchant's login, password and payment url.
            Assert.Equal(Result.Ok, (await _payments.UpdateOrderID(1, "wp-order-9")).Result);

            var byNumber = await _payments.GetOrderByOrderNumber("wp-order-9");
            Assert.Equal((1, 150m, 1, "webpay-10", "webpay-pass", "https://webpay.example/pay"), (byNumber.Value.IdEpaymentBalance, byNumber.Value.SummaRur,
                byNumber.Value.IdEpaymentState, byNumber.Value.Merchant.Login, byNumber.Value.Merchant.Pass, byNumber.Value.Merchant.PaymentUrl));
            Assert.Equal(150m, (await _payments.GetOrderById(1)).Value.SummaRur);
            // An unknown number or id gives a null response, not a response whose Value is null.
            Assert.Null(await _payments.GetOrderByOrderNumber("no-such-order"));
            Assert.Null(await _payments.GetOrderById(999));
        }

        [Fact]
        public async Task ProcessPaymentInRenrilixDbRecordsTheResult()
        {
            var paid = new PaymentOrder { ClientId = 10, PaymentSystemId = 2, Amount = 10m };
            var failed = new PaymentOrder { ClientId = 10, PaymentSystemId = 2, Amount = 20m };
            await _payments.RegisterPaymentOrder(paid);
            await _payments.RegisterPaymentOrder(failed);
            var orderId = Guid.NewGuid();

            // The card fields, tid and order guid are passed only with the successful payment.
            Assert.Equal(Result.Ok, (await _payments.ProcessPaymentInRenrilixDb(paid.PaymentOrderId, true, "IVAN PETROV", 1228, "4111********1111", 77L, orderId)).Result);
            Assert.Equal(Result.Ok, (await _payments.ProcessPaymentInRenrilixDb(failed.PaymentOrderId, false)).Result);

            Assert.Equal(1, (await _payments.GetOrderById(paid.PaymentOrderId)).Value.IdEpaymentState);
            // A success sets state 1 and a failure sets state 2.
            Assert.Equal(2, (await _payments.GetOrderById(failed.PaymentOrderId)).Value.IdEpaymentState);
            Assert.Equal(new object[] { "IVAN PETROV", 1228, "4111********1111", 77L, orderId },
                new[] { "card_holder_name", "card_expiration", "card_number", "tid", "orderId" }.Select(c => Balance(paid.PaymentOrderId)[c]));
            // The failed call writes no card columns at all, so the key is missing rather than
            // holding null.
            Assert.False(Balance(failed.PaymentOrderId).ContainsKey("card_number"));
        }

        [Fact]
        public async Task ClientsInvoiceTypeReadsTheClientsSettings()
        {
            var client = (await _payments.ClientsInvoiceType(30)).Value;
            // Client 30 has invoice settings; client 20 has none and gets a null response.
            Assert.Equal((1, "ALFACLICK", "Счёт в Альфа-Клик", 2), (client.IdInvType, client.Code, client.Reason, client.MaxId));
            Assert.Null(await _payments.ClientsInvoiceType(20));
        }

        [Fact]
        public async Task CreateInvoiceReturnsTheNewIdFromTheOutputParameter()
        {
            var data = new CreateInvoiceData { IdClients = 10, Amount = 990m, Comment = "invoice", IdInvoice = "inv-1", IdSatement = "st-1", IdInvtype = 1, PaymPurpose = "services" };
            var open = await _payments.CreateInvoice(data);
            data.EndDate = new DateTime(2027, 1, 31);
            // The same data is sent again, this time with an end date. Ids come from the
            // procedure's output parameter and are expected to be consecutive within this test.
            var dated = await _payments.CreateInvoice(data);

            Assert.Equal((Result.Ok, open.Value + 1), (dated.Result, dated.Value));
            Assert.Equal(new object[] { 990m, 0, "inv-1", "st-1", 1, "services" },
                new[] { "summa_rur", "id_epayment_state", "invoice_id", "ID_statement", "ID_invtype", "alfaclick_invoice_reason" }.Select(c => Balance(open.Value)[c]));
            // end_date is written only when EndDate is set, so the first row has no such column.
            Assert.False(Balance(open.Value).ContainsKey("end_date"));
            Assert.Equal(data.EndDate, Balance(dated.Value)["end_date"]);
        }

        [Fact]
        public async Task FetchPaymentClientFindsTheMerchantByActionOrSystem()
        {
            // Given only a client id, the call finds merchant 1 for client 10. Passing an action
            // name with a payment system, or an action name alone, finds other merchants.
            var qiwi = await _payments.FetchPaymentClient(10);
            Assert.Equal((Result.Ok, 1, "shop-10", "api-10", "api-pass", "qiwi-10"),
                (qiwi.Result, qiwi.Value.IdEpaymentClients, qiwi.Value.ShopId, qiwi.Value.ApiId, qiwi.Value.ApiPassword, qiwi.Value.Login));
            Assert.Equal(2, (await _payments.FetchPaymentClient(10, "WEBPAY_INFO", 2)).Value.IdEpaymentClients);
            Assert.Equal(2, (await _payments.FetchPaymentClient(30, "ALFA_INFO")).Value.MaxId);
            var none = await _payments.FetchPaymentClient(20);
            // A client with no merchant gives IllegalParameters with a null Value.
            // FetchMerchantByBill differs: it answers Ok with a null Value for an unknown bill.
            Assert.Equal((Result.IllegalParameters, null), (none.Result, none.Value));
        }

        [Fact]
        public async Task PutBillRegistrationSavesTheBill()
        {
            var saved = await _payments.PutBillRegistration(new PutBillInfo { IdClients = 10, IdEpaymentClients = 1, BillId = "bill-5", Amount = 500m, Valute = "RUB", Error = 5, User = "tel:+70000000005", LifeTime = new DateTime(2027, 1, 1) });
            Assert.Equal((Result.Ok, 1), (saved.Result, saved.Value));
            var bill = Assert.Single(_server.Db.Tables["bill"], b => (string)b["bill_id"] == "bill-5");
            // status and payment_type_ru are not among the PutBillInfo fields set above, yet the
            // stored row is expected to hold these values.
            Assert.Equal(new object[] { 500m, "RUB", "Paid", 5, "Visa QIWI Wallet" }, new[] { "amount", "ccy", "status", "error", "payment_type_ru" }.Select(c => bill[c]));
        }

        [Fact]
        public async Task FetchMerchantByBillFindsTheBillsMerchant()
        {
            var merchant = await _payments.FetchMerchantByBill("bill-1");
            Assert.Equal(("shop-10", "api-10", "api-pass"), (merchant.Value.ShopId, merchant.Value.ApiId, merchant.Value.ApiPassword));
            var none = await _payments.FetchMerchantByBill("no-such-bill");
            Assert.Equal((Result.Ok, null), (none.Result, none.Value));
        }

        [Fact]
        public async Task OrderStatusNotificationConfirmsOnlyARegisteredBillWithItsAmount()
        {
            // An amount that differs from the stored bill's, or a bill id with no row, gives
            // false.
            Assert.False(await _payments.OrderStatusNotification(new PutBillInfo { BillId = "bill-1", Amount = 1m }));
            Assert.False(await _payments.OrderStatusNotification(new PutBillInfo { BillId = "no-such-bill", Amount = 250m }));
            Assert.True(await _payments.OrderStatusNotification(new PutBillInfo { BillId = "bill-1", Amount = 250m, ResultCode = 0 }));
            // Only the matching call with ResultCode 0 returns true, and the bill's status is then
            // the lowercase "paid".
            Assert.Equal("paid", Assert.Single(_server.Db.Tables["bill"], b => (string)b["bill_id"] == "bill-1")["status"]);
        }

        private Dictionary<string, object> Balance(int id) =>
            _server.Db.Tables["epayment_balance"].Single(b => (int)b["id_epayment_balance"] == id);
    }
}
