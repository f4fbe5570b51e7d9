namespace Renrilix.Partners.Domain.Partners.Epayment
{
    public class OrderOperationResponse
    {
        public EpaymentClient EpaymentSystemClient { get; set; }
        public RegisterOrderResult RegisterRenrilixResult { get; set; }
    }
}
