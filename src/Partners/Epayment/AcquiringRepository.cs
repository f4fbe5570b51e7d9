/*
 * Stores and reads payment orders, invoices, QIWI bills and merchant settings through SQL Server
 * stored procedures, and maps the result rows onto domain objects. Each method opens its own
 * SqlConnection from the connection string given to the constructor, runs one procedure, and
 * disposes the command and the connection. No database state is shared between calls, so the
 * methods can be called in any order. Several procedures serve more than one operation, chosen by
 * an @action parameter. Exceptions are caught inside every method, and every method except
 * OrderStatusNotification returns the exception message in its error result.
 */
using Renrilix.Partners.Domain.Partners.Alfa;
using Renrilix.Partners.Domain.Partners.Epayment;
using Renrilix.Partners.Domain.Partners.Qiwi;
using Renrilix.Partners.Domain.Partners.WebPay;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Renrilix.Partners.Domain.DbStore.Partners.Epayment
{
    public class AcquiringRepository : IAcquiringRepository
    {
        /// <summary>
        /// The repository's only state. It is set once and used to create a fresh connection on
        /// every call.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// The string is stored without validation. A bad value shows up only when a method builds
        /// or opens a connection, and it is then reported through that method's error result, not
        /// thrown.
        /// </summary>
        public AcquiringRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Регистрация платежа в БД
        /// </summary>
        public async Task<OrderOperationResponse> RegisterPaymentOrder(PaymentOrder order)
        {
            // Both stay null when the procedure returns no row, or returns a row whose id is
            // DBNull. The caller then gets a response whose two parts are both null, so it must
            // check for null as well as for Status false.
            RegisterOrderResult res = null;
            EpaymentClient epaymentClient = null;

            try {
                using (var conn = new SqlConnection(_connectionString)) {
                    using (var cmd = new SqlCommand("epayment_system_proc", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;                        
                        // The action code selects what the multipurpose procedure does. The
                        // remaining parameters carry the order's client, payment system, amount
                        // and comment.
                        cmd.Parameters.AddWithValue("@action", "CL_BALANCE_ADD");
                        cmd.Parameters.AddWithValue("@id_clients", order.ClientId);
                        cmd.Parameters.AddWithValue("@epayment_system_id", order.PaymentSystemId);
                        cmd.Parameters.AddWithValue("@summa_rur", order.Amount);
                        cmd.Parameters.AddWithValue("@comment", order.Comment);
                        // Дополнительные параметры для web-pay
                        if (order is WebPaymentOrder wo) {
                            cmd.Parameters.AddWithValue("@seed", wo.Seed);
                        }
                        // The connection is opened only after every parameter is built, so it
                        // stays open just for the execution and the read.
                        await conn.OpenAsync();
                        using (SqlDataReader r = await cmd.ExecuteReaderAsync()) {
                            // Only the first row is read. A row whose id column is DBNull counts
                            // as not registered and leaves both results null.
                            if (await r.ReadAsync() && r["id"] != DBNull.Value) {

                                // Status true with Progress set to Processing marks a successful
                                // registration.
                                res = new RegisterOrderResult()
                                {
                                    PaymentBalanceId = (int)r["id"],
                                    Progress = Step.Processing,
                                    Status = true
                                };

                                // The same row also carries the payment system's merchant
                                // settings. Nullable integer columns map to -1 and nullable bit
                                // columns to false. String columns go through ToString, which
                                // turns DBNull into an empty string. IsActive is true only when
                                // the column's text is exactly "1".
                                epaymentClient = new EpaymentClient() {
                                    IdEpaymentClients = r["id_epayment_clients"] != DBNull.Value ? (int)r["id_epayment_clients"] : -1,
                                    IdEpaymentSystem = r["id_epayment_system"] != DBNull.Value ? (int)r["id_epayment_system"] : -1,
                                    IdClients = r["id_clients"] != DBNull.Value ? (int)r["id_clients"] : -1,
                                    Login = r["login"].ToString(),
                                    Pass = r["pass"].ToString(),
                                    ShopId = r["shop_id"].ToString(),
                                    ScId = r["sc_id"].ToString(),
                                    IdInvType = r["id_invtype"] != DBNull.Value ? (int)r["id_invtype"] : -1,
                                    AC = (r["AC"] != DBNull.Value) ? (bool)r["AC"] : false,
                                    PC = (r["PC"] != DBNull.Value) ? (bool)r["PC"] : false,
                                    WM = (r["WM"] != DBNull.Value) ? (bool)r["WM"] : false,
                                    GP = (r["GP"] != DBNull.Value) ? (bool)r["GP"] : false,
                                    MC = (r["MC"] != DBNull.Value) ? (bool)r["MC"] : false,
                                    ApiId = r["API_ID"].ToString(),
                                    ApiPassword = r["API_password"].ToString(),
                                    QiwiLogin = r["ilogin"].ToString(),
                                    QiwiPwd = r["ipwd"].ToString(),
                                    IsActive = r["is_active"].ToString() == "1",
                                    PaymentUrl = r["http"].ToString()
                                };

                                // Writes the new balance id back into the caller's order object.
                                // After a successful call the caller can read it there as well as
                                // from the result.
                                order.PaymentOrderId = res.PaymentBalanceId;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                // Any failure replaces the result with InnerError and the exception text.
                // epaymentClient keeps whatever was mapped before the exception, so it can be
                // non-null next to a failed result.
                res = new RegisterOrderResult() {
                    Progress = Step.InnerError,
                    Message = ex.Message,
                    Status = false
                };
            }     
            // The method always returns a response and never throws. Its two parts are set
            // independently of each other.
            return new OrderOperationResponse() {
                EpaymentSystemClient = epaymentClient,
                RegisterRenrilixResult = res
            };
        }

        public async Task<CommonResponse<bool>> UpdateOrderID(int idEpaymentBalance, string orderId)
        {
            try {
                using (var conn = new SqlConnection(_connectionString)) {
                    using (var cmd = new SqlCommand("epayment_balance_update_order_id_proc", conn) {
                        CommandType = CommandType.StoredProcedure
                    }) {
                        cmd.Parameters.AddWithValue("@id_epayment_balance", idEpaymentBalance);
                        cmd.Parameters.AddWithValue("@order_id", orderId);

                        await conn.OpenAsync();
                        await cmd.ExecuteNonQueryAsync();
                        return new CommonResponse<bool>(true, null, Result.Ok);
                    }
                }
            }
            catch (Exception e) {
                return new CommonResponse<bool>(false, e.Message, Result.InnerError);
            }
        }

        public async Task<CommonResponse<EpaymentBalance>> GetOrderByOrderNumber(string orderId)
        {
            // Stays null when no row matches, so in that case the method returns null rather than
            // a response object.
            CommonResponse<EpaymentBalance> orderRegistered = null;
            try {
                using (var conn = new SqlConnection(_connectionString)) {
                    using (var cmd = new SqlCommand("epayment_balance_update_order_id_proc", conn) {
                        CommandType = CommandType.StoredProcedure
                    }) {
                        cmd.Parameters.AddWithValue("@action", "GET_ORDER_BY_NUMBER");
                        cmd.Parameters.AddWithValue("@order_id", orderId);
                        cmd.Parameters.AddWithValue("@id_epayment_balance", -1);
                        await conn.OpenAsync();
                        using (SqlDataReader r = await cmd.ExecuteReaderAsync()) {
                            if (await r.ReadAsync()) {
                                // The id, sum and state columns are cast directly. A DBNull in any
                                // of them throws InvalidCastException, which the catch reports as
                                // InnerError. Only login, pass and URL of the merchant are filled.
                                orderRegistered = new CommonResponse<EpaymentBalance>(
                                    new EpaymentBalance() {
                                        IdEpaymentBalance = (int)r["id_epayment_balance"],
                                        SummaRur = (decimal)r["summa_rur"],
                                        IdEpaymentState = (int)r["id_epayment_state"],
                                        Merchant = new EpaymentClient() {
                                            Login = r["login"].ToString(),
                                            Pass = r["pass"].ToString(),
                                            PaymentUrl = r["http"].ToString()
                                        }
                                    }, null, Result.Ok);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                orderRegistered = new CommonResponse<EpaymentBalance>(null, ex.Message, Result.InnerError);
            }
            return orderRegistered;
        }

        /// <summary>
        /// Works like GetOrderByOrderNumber but is keyed on the balance id, with the order-id
        /// parameter sent as an empty string. It also returns null when no row matches.
        /// </summary>
        public async Task<CommonResponse<EpaymentBalance>> GetOrderById(int orderId)
        {
            CommonResponse<EpaymentBalance> orderRegistered = null;
            try {
                using (var conn = new SqlConnection(_connectionString)) {
                    using (var cmd = new SqlCommand("epayment_balance_update_order_id_proc", conn) {
                        CommandType = CommandType.StoredProcedure
                    }) {
                        cmd.Parameters.AddWithValue("@action", "GET_ORDER_BY_ID");
                        cmd.Parameters.AddWithValue("@order_id", "");
                        cmd.Parameters.AddWithValue("@id_epayment_balance", orderId);
                        await conn.OpenAsync();
                        using (SqlDataReader r = await cmd.ExecuteReaderAsync()) {
                            if (await r.ReadAsync()) {
                                orderRegistered = new CommonResponse<EpaymentBalance>(
                                    new EpaymentBalance() {
                                        IdEpaymentBalance = (int)r["id_epayment_balance"],
                                        SummaRur = (decimal)r["summa_rur"],
                                        IdEpaymentState = (int)r["id_epayment_state"],
                                        Merchant = new EpaymentClient() {
                                            Login = r["login"].ToString(),
                                            Pass = r["pass"].ToString(),
                                            PaymentUrl = r["http"].ToString()
                                        }
                                    }, null, Result.Ok);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                orderRegistered = new CommonResponse<EpaymentBalance>(null, ex.Message, Result.InnerError);
            }
            return orderRegistered;
        }

        /// <summary>
        /// Records the final outcome of a payment on its balance record through the SYS_BALANCE_ST
        /// action. tId is always passed. The Web-Pay card fields are optional, and each is added
        /// only when it differs from its sentinel: a null string, an expiration of -1, or a null
        /// Guid.
        /// </summary>
        public async Task<CommonResponse<bool>> ProcessPaymentInRenrilixDb(
            int idEpaymentBalance, 
            bool orderSuccess, 
            string cardholderNumber = null, 
            int expiration = -1, 
            string pan = null, 
            long? tId = null, 
            Guid? orderId = null)
        {
            try {                
                using (var conn = new SqlConnection(_connectionString)) {
                    using (var cmd = new SqlCommand("epayment_system_proc", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // These explicit SqlDbType declarations pin the SQL types to varchar(500)
                        // and int, instead of letting AddWithValue infer them from the value.
                        cmd.Parameters.Add("@action", SqlDbType.VarChar, 500).Value = "SYS_BALANCE_ST";
                        cmd.Parameters.Add("@id_epayment_balance", SqlDbType.Int, 4).Value = idEpaymentBalance;
                        cmd.Parameters.AddWithValue("@tid", tId);
                        // @is_ok and @is_not are always complementary. Success sends 1 and 0,
                        // failure sends 0 and 1.
                        cmd.Parameters.Add("@is_ok", SqlDbType.Int, 4).Value = orderSuccess ? 1 : 0;
                        cmd.Parameters.Add("@is_not", SqlDbType.Int, 4).Value = orderSuccess ? 0 : 1;
                        // Для Web-Pay 
                        if (cardholderNumber != null) {
                            // Callers outside Web-Pay can pass just the first two arguments. None
                            // of these parameters is then added to the command.
                            cmd.Parameters.AddWithValue("@card_holder_name", cardholderNumber);
                        }
                        if (expiration != -1) {
                            cmd.Parameters.AddWithValue("@card_expiration", expiration);
                        }
                        if (pan != null) {
                            cmd.Parameters.AddWithValue("@card_number", pan);
                        }
                        if (orderId != null) {
                            cmd.Parameters.AddWithValue("@orderId", orderId);
                        }
                        // Для Web-Pay 
                        await conn.OpenAsync();
                        await cmd.ExecuteNonQueryAsync();
                    }
                }    
                // Success means only that the procedure completed. Neither a result set nor a row
                // count is read.
                return new CommonResponse<bool>(true, null, Result.Ok);
            }
            catch(Exception ex) {
                return new CommonResponse<bool>(false, ex.Message, Result.InnerError);
            }
            
        }

        /// <summary>
        /// Reads a client's invoice type settings from the first row. With no row, res stays null
        /// and the method returns null. With a row, id_invtype and maxId are cast directly, so a
        /// DBNull in either ends as InnerError.
        /// </summary>
        public async Task<CommonResponse<AlfaClient>> ClientsInvoiceType(int idClient)
        {
            CommonResponse<AlfaClient> res = null;
            try {
                using (var conn = new SqlConnection(_connectionString)) {
                    using (var cmd = new SqlCommand("epayment_get_id_invtype_by_id_clients", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@id_clients", idClient);
                        await conn.OpenAsync();
                        using (SqlDataReader reader = await cmd.ExecuteReaderAsync()) {
                            AlfaClient client = new AlfaClient();
                            if (await reader.ReadAsync()) {
                                client.IdInvType = (int)reader["id_invtype"];
                                client.Code = reader["code"].ToString();
                                client.Reason = reader["reason"].ToString();
                                client.MaxId = (int)reader["maxId"];
                                res = new CommonResponse<AlfaClient>(client, null, Result.Ok);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                res = new CommonResponse<AlfaClient>(null, ex.Message, Result.InnerError);
            }
            return res;
        }

        /// <summary>
        /// Creates an invoice balance record with state 0. It returns the id that the procedure
        /// writes to its output parameter.
        /// </summary>
        public async Task<CommonResponse<int>> CreateInvoice(CreateInvoiceData createInvoiceData)
        {
            int result = -1;
            try {
                using (var conn = new SqlConnection(_connectionString)) {
                    using (var cmd = new SqlCommand("epayment_balance_create_invoice_alfaclick_proc", conn) {
                        CommandType = CommandType.StoredProcedure
                    }) {
                        cmd.Parameters.AddWithValue("@id_clients", createInvoiceData.IdClients);
                        cmd.Parameters.AddWithValue("@id_epayment_state", 0);
                        cmd.Parameters.AddWithValue("@summa_rur", createInvoiceData.Amount);
                        cmd.Parameters.AddWithValue("@comment", createInvoiceData.Comment);
                        cmd.Parameters.AddWithValue("@invoice_id", createInvoiceData.IdInvoice);
                        cmd.Parameters.AddWithValue("@ID_statement", createInvoiceData.IdSatement);                        
                        // EndDate is nullable. When it has no value, the @end_date parameter is
                        // omitted.
                        if (createInvoiceData.EndDate != null) {
                            cmd.Parameters.AddWithValue("@end_date", createInvoiceData.EndDate.Value);
                        }
                        cmd.Parameters.AddWithValue("@ID_invtype", createInvoiceData.IdInvtype);
                        cmd.Parameters.AddWithValue("@alfaclick_invoice_reason", createInvoiceData.PaymPurpose);
                        // The procedure has to assign this output parameter. If it does not, Value
                        // stays DBNull and the int cast below throws, which is reported with
                        // result still -1.
                        cmd.Parameters.Add(new SqlParameter("@id_epayment_balance", SqlDbType.Int) {
                            Direction = ParameterDirection.Output
                        });
                        await conn.OpenAsync();
                        await cmd.ExecuteNonQueryAsync();
                        // Read only after ExecuteNonQueryAsync completes, because output values
                        // are filled in once execution has finished.
                        result = (int)cmd.Parameters["@id_epayment_balance"].Value;
                    }
                }
                return new CommonResponse<int>(result, null, Result.Ok);
            }
            catch(Exception ex) {
                // result is -1 for any failure that happens before the output value has been read.
                return new CommonResponse<int>(result, ex.Message, Result.InnerError);
            }            
        }

        /// <summary>
        /// Получить данные по клиенту QIWI
        /// </summary>
        public async Task<CommonResponse<EpaymentClient>> FetchPaymentClient(int idClients, string action = "QIWI_INFO", int? idSystem = null)
        {
            EpaymentClient epaymentClient = null;
            try {
                using (var conn = new SqlConnection(_connectionString)) {
                    // This is the same procedure ClientsInvoiceType calls, but here an @action
                    // value is also sent.
                    using (var cmd = new SqlCommand("epayment_get_id_invtype_by_id_clients", conn)) {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@action", action);
                        cmd.Parameters.AddWithValue("@id_clients", idClients);
                        if (idSystem != null) {
                            cmd.Parameters.AddWithValue("@id_epayment_system", idSystem);
                        }
                        await conn.OpenAsync();
                        using (SqlDataReader reader = await cmd.ExecuteReaderAsync()) {
                            if (await reader.ReadAsync()) {
                                // maxId is the only column here with a null check, mapping DBNull
                                // to -1. id_epayment_clients is cast directly and throws on
                                // DBNull.
                                epaymentClient = new EpaymentClient() {
                                    IdEpaymentClients = (int)reader["id_epayment_clients"],
                                    ShopId = reader["shop_id"].ToString(),
                                    ApiId = reader["API_ID"].ToString(),
                                    ApiPassword = reader["API_password"].ToString(),
                                    MaxId = reader["maxId"] != DBNull.Value ? (int)reader["maxId"] : -1,
                                    Login = reader["login"].ToString()
                                };                                
                            }
                        }
                    }
                }

            }
            catch (Exception ex) {
                return new CommonResponse<EpaymentClient>(null, ex.Message, Result.InnerError);
            }
            return new CommonResponse<EpaymentClient>(
                epaymentClient, 
                null, 
                epaymentClient != null ? Result.Ok : Result.IllegalParameters);
        }

        /// <summary>
        /// Stores a QIWI bill under the PUT_BILL action and returns the int in the res column of
        /// the first row. With no row it still reports Ok with 0. Any error gives -1 with
        /// InnerError.
        /// </summary>
        public async Task<CommonResponse<int>> PutBillRegistration(PutBillInfo putBillInfo)
        {
            int res = 0;
            try {
                using (var conn = new SqlConnection(_connectionString)) {
                    using (var cmd = new SqlCommand("epayment_balance_billing_proc", conn) {
                        CommandType = CommandType.StoredProcedure
                    }) {
                        cmd.Parameters.AddWithValue("@action", "PUT_BILL");
                        cmd.Parameters.AddWithValue("@id_clients", putBillInfo.IdClients);
                        cmd.Parameters.AddWithValue("@id_epayment_clients", putBillInfo.IdEpaymentClients);
                        cmd.Parameters.AddWithValue("@result_code", putBillInfo.ResultCode);
                        cmd.Parameters.AddWithValue("@bill_id", putBillInfo.BillId);
                        cmd.Parameters.AddWithValue("@amount", putBillInfo.Amount);
                        cmd.Parameters.AddWithValue("@ccy", putBillInfo.Valute);
                        // The status is sent as its ToString text, unchanged in case.
                        // OrderStatusNotification, by contrast, lowercases its status.
                        cmd.Parameters.AddWithValue("@status", putBillInfo.Status.ToString());
                        // Error is nullable. When it has no value, the @error parameter is
                        // omitted.
                        if (putBillInfo.Error != null) {
                            cmd.Parameters.AddWithValue("@error", putBillInfo.Error.Value);
                        }
                        cmd.Parameters.AddWithValue("@user", putBillInfo.User);
                        cmd.Parameters.AddWithValue("@comment", putBillInfo.Comment);
                        cmd.Parameters.AddWithValue("@lifetime", putBillInfo.LifeTime);
                        cmd.Parameters.AddWithValue("@ip", putBillInfo.Ip);
                        cmd.Parameters.AddWithValue("@payment_type", putBillInfo.PaymentType);
                        // The payment type label is a fixed string, the same for every bill.
                        cmd.Parameters.AddWithValue("@payment_type_ru", "Visa QIWI Wallet");
                        await conn.OpenAsync();
                        using (var reader = await cmd.ExecuteReaderAsync()) {
                            if (await reader.ReadAsync()) {
                                // The direct cast requires res to be a non-null int. Anything else
                                // throws and ends in the -1 InnerError result.
                                res = (int)reader["res"];
                            }
                        }
                    }
                }
            }
            catch(Exception ex) {
                return new CommonResponse<int>(-1, ex.Message, Result.InnerError);
            }
            return new CommonResponse<int>(res, null, Result.Ok);
        }

        public async Task<CommonResponse<EpaymentClient>> FetchMerchantByBill(string billId)
        {
            // The response starts as Ok with a null client and an empty message. That is what the
            // caller gets when the bill matches no row, so the client must be checked for null,
            // not only the result.
            CommonResponse<EpaymentClient> response = new CommonResponse<EpaymentClient>(null, string.Empty, Result.Ok);
            try {
                using (var conn = new SqlConnection(_connectionString)) {
                    using (var cmd = new SqlCommand("epayment_balance_billing_proc", conn) {
                        CommandType = CommandType.StoredProcedure
                    }) {
                        cmd.Parameters.AddWithValue("@action", "FETCH_MERCHANT_BY_BILL");
                        cmd.Parameters.AddWithValue("@bill_id", billId);
                        await conn.OpenAsync();
                        using (var reader = await cmd.ExecuteReaderAsync()) {
                            if (await reader.ReadAsync()) {
                                var client = new EpaymentClient();
                                // Only the shop id and the API credentials are filled. All other
                                // EpaymentClient members keep their default values.
                                client.ShopId = reader["shop_id"].ToString();
                                client.ApiId = reader["API_ID"].ToString();
                                client.ApiPassword = reader["API_password"].ToString();
                                response = new CommonResponse<EpaymentClient>(client, null, Result.Ok);
                            }
                        }
                    }
                }
            }
            catch(Exception ex) {
                response = new CommonResponse<EpaymentClient>(null, ex.Message, Result.InnerError);
            }
            return response;
        }

        /// <summary>
        /// Records a QIWI payment notification for a bill. The status sent is always the lowercased
        /// name of Status.Paid, whatever the bill's own status is, and the command is always
        /// "bill".
        /// </summary>
        public async Task<bool> OrderStatusNotification(PutBillInfo bill)
        {
            bool res = false;
            try {
                using (var conn = new SqlConnection(_connectionString)) {
                    using (var cmd = new SqlCommand("epayment_balance_billing_proc", conn) {
                        CommandType = CommandType.StoredProcedure
                    }) {
                        cmd.Parameters.AddWithValue("@action", "QIWI_NOTIFICATION");
                        cmd.Parameters.AddWithValue("@result_code", bill.ResultCode);
                        cmd.Parameters.AddWithValue("@bill_id", bill.BillId);
                        cmd.Parameters.AddWithValue("@status", Status.Paid.ToString().ToLower());
                        cmd.Parameters.AddWithValue("@user", bill.User);
                        cmd.Parameters.AddWithValue("@comment", bill.Comment);
                        cmd.Parameters.AddWithValue("@amount", bill.Amount);
                        cmd.Parameters.AddWithValue("@command", "bill");
                        await conn.OpenAsync();
                        using (var reader = await cmd.ExecuteReaderAsync()) {
                            if (await reader.ReadAsync()) {
                                // Succeeds only when the res column's text is exactly "1". With no
                                // row, with any other value, or on any exception the method
                                // returns false, and the exception message is not kept.
                                res = reader["res"].ToString() == "1";
                            }
                        }
                    }
                }
            }
            catch {
                res = false;
            }
            return res;
        }
    }
}
