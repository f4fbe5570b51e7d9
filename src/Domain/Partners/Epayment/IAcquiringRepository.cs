using Renrilix.Partners.Domain.Partners.Alfa;
using Renrilix.Partners.Domain.Partners.Qiwi;
using System;
using System.Threading.Tasks;

namespace Renrilix.Partners.Domain.Partners.Epayment
{
    public interface IAcquiringRepository
    {
        Task<OrderOperationResponse> RegisterPaymentOrder(PaymentOrder order);
        Task<CommonResponse<bool>> UpdateOrderID(int idEpaymentBalance, string orderId);
        Task<CommonResponse<EpaymentBalance>> GetOrderByOrderNumber(string orderId);
        Task<CommonResponse<EpaymentBalance>> GetOrderById(int orderId);
        Task<CommonResponse<bool>> ProcessPaymentInRenrilixDb(int idEpaymentBalance, bool orderSuccess, string cardholderNumber = null, int expiration = -1, string pan = null, long? tId = null, Guid? orderId = null);
        Task<CommonResponse<AlfaClient>> ClientsInvoiceType(int idClient);
        Task<CommonResponse<int>> CreateInvoice(CreateInvoiceData createInvoiceData);
        Task<CommonResponse<EpaymentClient>> FetchPaymentClient(int idClients, string action = "QIWI_INFO", int? idSystem = null);
        Task<CommonResponse<int>> PutBillRegistration(PutBillInfo putBillInfo);
        Task<CommonResponse<EpaymentClient>> FetchMerchantByBill(string billId);
        Task<bool> OrderStatusNotification(PutBillInfo bill);
    }
}
