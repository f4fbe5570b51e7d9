using System;
using System.Threading.Tasks;
using Renrilix.Partners.Domain.Metrik;
using Renrilix.Partners.Domain.DbStore.Jwt;
using Renrilix.Partners.Domain.DbStore.Metrika;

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

            var keys = new KeyService(connectionString, "partners");
            var read = await keys.ReadSymmetricKeyAsync();
            Console.WriteLine($"key for 'partners': {read.Result}, RSA key of {keys.RsaKey?.KeySize} bits");
            var missing = await new KeyService(connectionString, "nobody").ReadSymmetricKeyAsync();
            Console.WriteLine($"key for 'nobody': {missing.Result} ({missing.Message})");
        }
    }
}
