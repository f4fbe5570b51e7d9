namespace Renrilix.Partners.Domain.Partners.Epayment
{
    public class RegisterOrderResult
    {
        public int PaymentBalanceId { get; set; }
        public Step Progress { get; set; }
        public bool Status { get; set; }
        public string Message { get; set; }
    }
}
