namespace Renrilix.Partners.Domain.Metrik
{
    public class PageItem
    {
        public int IdPages { get; set; }
        public byte Client { get; set; }
        public string Code { get; set; }
        public int Place { get; set; }
    }
}
