using Renrilix.Partners.Domain.Partners.Epayment;

namespace Renrilix.Partners.Domain.Partners.WebPay
{
    public class WebPaymentOrder : PaymentOrder
    {
        public string Seed { get; set; }
    }
}
