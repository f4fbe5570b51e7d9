using System;

namespace Renrilix.Partners.Domain.Partners.Alfa
{
    public class CreateInvoiceData
    {
        public int IdClients { get; set; }
        public decimal Amount { get; set; }
        public string Comment { get; set; }
        public string IdInvoice { get; set; }
        public string IdSatement { get; set; }
        public DateTime? EndDate { get; set; }
        public int IdInvtype { get; set; }
        public string PaymPurpose { get; set; }
    }
}
