namespace Renrilix.Partners.Domain.Partners.Epayment
{
    public class PaymentOrder
    {
        public int PaymentOrderId { get; set; }
        public int ClientId { get; set; }
        public int PaymentSystemId { get; set; }
        public decimal Amount { get; set; }
        public string Comment { get; set; }
    }
}
