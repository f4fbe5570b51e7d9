namespace Renrilix.Partners.Domain.Partners.Alfa
{
    public class AlfaClient
    {
        public int IdInvType { get; set; }
        public string Code { get; set; }
        public string Reason { get; set; }
        public int MaxId { get; set; }
    }
}
