using System;
using System.Threading.Tasks;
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

            var keys = new KeyService(connectionString, "partners");
            var read = await keys.ReadSymmetricKeyAsync();
            Console.WriteLine($"key for 'partners': {read.Result}, RSA key of {keys.RsaKey?.KeySize} bits");
            var missing = await new KeyService(connectionString, "nobody").ReadSymmetricKeyAsync();
            Console.WriteLine($"key for 'nobody': {missing.Result} ({missing.Message})");
        }
    }
}
