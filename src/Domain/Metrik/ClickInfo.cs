namespace Renrilix.Partners.Domain.Metrik
{
    public class ClickInfo
    {
        public int IdBanners { get; set; }
        public string Link { get; set; }
        public string Ip { get; set; }
        public int idCity { get; set; }
        public int IdClients { get; set; }
        public byte Client { get; set; }
        public string Code { get; set; }
        public int Place { get; set; }
    }
}
