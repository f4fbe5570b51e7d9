namespace Renrilix.Partners.Domain.Partners.Epayment
{
    public class EpaymentBalance
    {
        public int IdEpaymentBalance { get; set; }
        public decimal SummaRur { get; set; }
        public int IdEpaymentState { get; set; }
        public EpaymentClient Merchant { get; set; }
    }
}
