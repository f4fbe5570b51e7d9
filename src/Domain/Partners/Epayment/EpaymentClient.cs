namespace Renrilix.Partners.Domain.Partners.Epayment
{
    public class EpaymentClient
    {
        public int IdEpaymentClients { get; set; }
        public int IdEpaymentSystem { get; set; }
        public int IdClients { get; set; }
        public string Login { get; set; }
        public string Pass { get; set; }
        public string ShopId { get; set; }
        public string ScId { get; set; }
        public int IdInvType { get; set; }
        public bool AC { get; set; }
        public bool PC { get; set; }
        public bool WM { get; set; }
        public bool GP { get; set; }
        public bool MC { get; set; }
        public string ApiId { get; set; }
        public string ApiPassword { get; set; }
        public string QiwiLogin { get; set; }
        public string QiwiPwd { get; set; }
        public bool IsActive { get; set; }
        public string PaymentUrl { get; set; }
        public int MaxId { get; set; }
    }
}
