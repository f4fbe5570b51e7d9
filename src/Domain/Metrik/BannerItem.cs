namespace Renrilix.Partners.Domain.Metrik
{
    public class BannerItem
    {
        public int IdBanners { get; set; }
        public byte Client { get; set; }
        public string Path { get; set; }
        public int IdCity { get; set; }
        public string Code { get; set; }
        public int Place { get; set; }
        public int Weight { get; set; }
        public int IdPages { get; set; }
    }
}
