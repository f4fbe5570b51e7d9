using System;

namespace Renrilix.Partners.Domain.Partners.Qiwi
{
    public class PutBillInfo
    {
        public int IdClients { get; set; }
        public int IdEpaymentClients { get; set; }
        public int ResultCode { get; set; }
        public string BillId { get; set; }
        public decimal Amount { get; set; }
        public string Valute { get; set; }
        public Status Status { get; set; }
        public int? Error { get; set; }
        public string User { get; set; }
        public string Comment { get; set; }
        public DateTime LifeTime { get; set; }
        public string Ip { get; set; }
        public string PaymentType { get; set; }
    }
}
