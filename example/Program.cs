using System;
using System.Threading.Tasks;
using Renrilix.Partners.Domain.Metrik;
using Renrilix.Partners.Domain.DbStore.Jwt;
using Renrilix.Partners.Domain.DbStore.Metrika;
using Renrilix.Partners.Domain.DbStore.Partners.Epayment;
using Renrilix.Partners.Domain.Partners.Alfa;
using Renrilix.Partners.Domain.Partners.Qiwi;
using Renrilix.Partners.Domain.Partners.WebPay;

namespace Example
{
    // Calls the library's jobs as the web system's controllers do. Argument: the connection string.
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var connectionString = args[0];

            var metrik = new MetrikManager(connectionString);
            foreach (var page in metrik.Pages())
                Console.WriteLine($"page {page.IdPages}: code {page.Code}, client {page.Client}, place {page.Place}");
            foreach (var banner in metrik.AllBanners())
                Console.WriteLine($"banner {banner.IdBanners}: {banner.Path}, city {banner.IdCity}, page {banner.IdPages}, weight {banner.Weight}");

            var now = DateTime.Now;
            var impressions = new[]
            {
                new MetrikaItem { BannerID = 1, CityID = 1, Client = 3, Page = "main", Place = 1, Pokazov = 40, Year = now.Year, Month = now.Month, Day = now.Day, Hour = now.Hour },
                new MetrikaItem { BannerID = 2, CityID = 2, Client = 1, Page = "catalog", Place = 2, Pokazov = 15, Year = now.Year, Month = now.Month, Day = now.Day, Hour = now.Hour }
            };
            metrik.AddPokazBannerov(impressions);
            foreach (var item in impressions)
                Console.WriteLine($"impressions sent: banner {item.BannerID}, {item.Pokazov} on page '{item.Page}' place {item.Place}, client {item.Client}");
            var click = new ClickInfo { IdBanners = 1, Link = "https://shop.example/", Ip = "192.0.2.10", idCity = 1, IdClients = 7, Client = 3, Code = "main", Place = 1 };
            metrik.AddClcik(click);
            Console.WriteLine($"click sent: banner {click.IdBanners} to {click.Link} from {click.Ip}");
            var bots = new[]
            {
                new MetrikaItem { Ip = "198.51.100.1", Pokazov = 3, Year = now.Year, Month = now.Month, Day = now.Day, Hour = now.Hour, Minute = now.Minute, Page = "main", BannerID = 1 },
                new MetrikaItem { Ip = "198.51.100.2", Pokazov = 1, Year = now.Year, Month = now.Month, Day = now.Day, Hour = now.Hour, Minute = now.Minute, Page = "catalog", BannerID = 2 }
            };
            metrik.AddBotCounter(bots);
            foreach (var bot in bots)
                Console.WriteLine($"bot hits sent: {bot.Pokazov} from {bot.Ip} on banner {bot.BannerID}");

            var payments = new AcquiringRepository(connectionString);
            var order = new WebPaymentOrder { ClientId = 10, PaymentSystemId = 2, Amount = 320.50m, Comment = "Пополнение баланса", Seed = "seed-42" };
            var registered = await payments.RegisterPaymentOrder(order);
            Console.WriteLine($"registered: balance {registered.RegisterRenrilixResult?.PaymentBalanceId} ({registered.RegisterRenrilixResult?.Progress}), order id {order.PaymentOrderId}, merchant {registered.EpaymentSystemClient?.Login} at {registered.EpaymentSystemClient?.PaymentUrl}");
            Console.WriteLine($"order number stored: {(await payments.UpdateOrderID(order.PaymentOrderId, "wp-order-2")).Result}");
            var byNumber = (await payments.GetOrderByOrderNumber("wp-order-2")).Value;
            Console.WriteLine($"by number: balance {byNumber.IdEpaymentBalance}, {byNumber.SummaRur} RUB, state {byNumber.IdEpaymentState}, merchant {byNumber.Merchant.Login}");
            var processed = await payments.ProcessPaymentInRenrilixDb(order.PaymentOrderId, true, "IVAN PETROV", 1228, "4111********1111", 5550001, Guid.NewGuid());
            var byId = (await payments.GetOrderById(order.PaymentOrderId)).Value;
            Console.WriteLine($"processed: {processed.Result}; by id: balance {byId.IdEpaymentBalance}, state {byId.IdEpaymentState}");
            Console.WriteLine($"unknown order number: {(await payments.GetOrderByOrderNumber("no-such-order")) == null}");

            var invoiceType = (await payments.ClientsInvoiceType(30)).Value;
            Console.WriteLine($"invoice type of client 30: {invoiceType.IdInvType} {invoiceType.Code} '{invoiceType.Reason}', max id {invoiceType.MaxId}");
            var invoice = await payments.CreateInvoice(new CreateInvoiceData { IdClients = 30, Amount = 990m, Comment = "Счёт", IdInvoice = "inv-7", IdSatement = "st-7", EndDate = DateTime.Today.AddDays(10), IdInvtype = invoiceType.IdInvType, PaymPurpose = "Оплата услуг" });
            Console.WriteLine($"invoice created: balance {invoice.Value} ({invoice.Result})");

            var wallet = await payments.FetchPaymentClient(10);
            Console.WriteLine($"QIWI merchant of client 10: {wallet.Result}, shop {wallet.Value.ShopId}, API {wallet.Value.ApiId}, max id {wallet.Value.MaxId}");
            Console.WriteLine($"QIWI merchant of client 20: {(await payments.FetchPaymentClient(20)).Result}");
            var bill = new PutBillInfo { IdClients = 10, IdEpaymentClients = wallet.Value.IdEpaymentClients, BillId = "bill-2", Amount = 500m, Valute = "RUB", User = "tel:+70000000001", Comment = "Пополнение", LifeTime = DateTime.Today.AddDays(3), Ip = "127.0.0.1", PaymentType = "qw" };
            Console.WriteLine($"bill registered: {(await payments.PutBillRegistration(bill)).Value}");
            Console.WriteLine($"merchant of bill-2: shop {(await payments.FetchMerchantByBill("bill-2")).Value?.ShopId}");
            Console.WriteLine($"bill-2 paid: {await payments.OrderStatusNotification(bill)}; unknown bill paid: {await payments.OrderStatusNotification(new PutBillInfo { BillId = "bill-x", Amount = 1m })}");

            var keys = new KeyService(connectionString, "partners");
            var read = await keys.ReadSymmetricKeyAsync();
            Console.WriteLine($"key for 'partners': {read.Result}, RSA key of {keys.RsaKey?.KeySize} bits");
            var missing = await new KeyService(connectionString, "nobody").ReadSymmetricKeyAsync();
            Console.WriteLine($"key for 'nobody': {missing.Result} ({missing.Message})");
        }
    }
}
