/*
 * Creates PicPay payments and follows them through the repositories and PicPay's REST API.
 * GetLinkAndQR refuses a ClientOrderId already stored, posts a payment with a fresh GUID
 * referenceId, then stores the payment information and an unpaid transaction; GetStatus and
 * CancelPaymentById load that transaction by its local id and send its SaleTransactionId back to
 * PicPay as referenceId. Notification updates only hand the id and paid flag to the repository.
 * Every HTTP call goes through Send with the sale configuration, and GetLinkAndQR and
 * CancelPaymentById save a RestLogs entry before calling and update it with the answer afterwards.
 */
using Newtonsoft.Json;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.Interfaces;
using Norvorio.Payment.Services.MercadoPago.MercadoPago;
using Norvorio.Payment.Services.PicPay.PicPay.Messages;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Text;

namespace Norvorio.Payment.Services.PicPay
{
    /// <summary>
    /// Implements IPaymentService with PicPay's e-commerce API. GetLinkAndQR creates the payment and
    /// stores it as MercadoPagoService stores a Pix, keyed by a GUID referenceId kept as
    /// SaleTransactionId. The client's AquirerUrl is the API's base URL and its AccessToken is sent
    /// in the x-picpay-token header.
    /// </summary>
    public class PicPayService : IPaymentService
    {
        /// <summary>
        /// Set once by the constructor and shared by every call; the service keeps no other state
        /// between calls.
        /// </summary>
        private readonly IPaymentRepository _paymentRepository;
        private readonly IPaymentInformationRepository _paymentInformationRepository;
        private readonly ISaleConfigurationRepository _configurationRepository;

        /// <summary>
        /// Takes the three repositories; no HTTP client or logger is held, since Send and RestLogs
        /// objects are created per call.
        /// </summary>
        public PicPayService(
            IPaymentRepository paymentRepository,
            IPaymentInformationRepository paymentInformationRepository,
            ISaleConfigurationRepository configurationRepository)
        {
            _paymentRepository = paymentRepository;
            _paymentInformationRepository = paymentInformationRepository;
            _configurationRepository = configurationRepository;
        }

        /// <summary>
        /// The transaction is stored unpaid (Status 'A', Success false) with the payment URL in
        /// QrCode and the QR image in QrCodeImage; PicPay's notification marks it paid later.
        /// </summary>
        public Transaction GetLinkAndQR(PaymentTransaction transactionRequest, string saleClientId, ILogService logService)
        {
            // Resolves the caller's key to the configuration whose SaleClientId, AquirerUrl and
            // AccessToken every later step uses.
            var configuration = _configurationRepository.GetConfiguration(saleClientId);
            // Checked before PicPay is contacted, so a repeated ClientOrderId for the same sale
            // client throws and creates no payment there.
            if (_paymentRepository.TransactionExists(transactionRequest.ClientOrderId, configuration.SaleClientId))
            {
                throw new TransactionAlreadyExistsException(transactionRequest.ClientOrderId, saleClientId,
                    "Transação PicPay já cadastrada pelo cliente.");
            }

            // value uses decimal division, so 1999 cents becomes 19.99, where dividing by the int
            // 100 would give 19. Only firstName, document and email of the buyer are set; lastName
            // and phone stay null.
            var request = new PaymentRequest
            {
                referenceId = Guid.NewGuid().ToString(),
                callbackUrl = ConfigurationManager.AppSettings["notificationUrl"] + "/api/picpay/receivenotification",
                value = transactionRequest.ValueInCents / 100m,
                buyer = new Buyer { firstName = transactionRequest.Name, document = transactionRequest.CPF, email = transactionRequest.Email }
            };

            // The request log points at the caller's log (ApcId); the answer is added to it at the end.
            var logObject = new ObjectModel { Header = configuration.AquirerUrl + "/payments", Body = JsonConvert.SerializeObject(request) };
            var logManager = new RestLogs();
            // The id returned here is needed by updLog at the end to add PicPay's answer to the
            // same entry.
            long idApp_Log = logManager.saveLog(logObject, RestLogs.RequirerType.Acquirer, 0, transactionRequest.ApcId);

            // POST {AquirerUrl}/payments
            var json = Send(configuration, HttpMethod.Post, "/payments", request);
            // Logged whether or not PicPay created the payment, and only when a logService was
            // passed.
            logService?.AddToBatch(Log.CreateDebugLog("Pagamento requisitado ao PicPay", "Request:" + logObject.Body + "\n Response:" + json, Layers.Services));
            // Deserialised after logging, so the raw answer is kept even when it does not fit
            // PaymentResponse.
            var response = JsonConvert.DeserializeObject<PaymentResponse>(json);
            // The null-conditional covers both a null result and an answer without qrcode, which
            // is how an error answer is recognised.
            if (response?.qrcode == null)
            {
                // On this path nothing is stored and the RestLogs entry keeps only the request,
                // because updLog runs at the end.
                throw new InvalidOperationException("PicPay não criou o pagamento: " + json);
            }

            // Saved before the transaction so that its Id can link the two.
            var paymentInformation = new PaymentInfomation
            {
                PMCode = (int)TransactionPaymentMode.PIX,
                QrCodeContent = response.qrcode.content,
                QrCodeImage = response.qrcode.base64
            };
            _paymentInformationRepository.Include(null, paymentInformation);

            // SaleTransactionId and RequestKey both hold the referenceId, the value GetStatus and
            // CancelPaymentById later send to PicPay; MerchantKey holds the client's access token.
            var transaction = new Transaction
            {
                MerchantKey = configuration.AccessToken,
                SaleTransactionId = request.referenceId,
                RequestKey = request.referenceId,
                Status = (char)TransactionPaymentStatus.Authorized,
                ClientOrderId = transactionRequest.ClientOrderId,
                SaleClientId = configuration.SaleClientId,
                AmmountInCents = transactionRequest.ValueInCents,
                PaymentModeCode = (int)TransactionPaymentMode.PIX,
                QrCode = response.paymentUrl,
                QrCodeImage = response.qrcode.base64,
                Success = false
            };
            // Only a positive Id is linked; otherwise PaymentInfoId keeps its default.
            if (paymentInformation.Id > 0)
            {
                transaction.PaymentInfoId = paymentInformation.Id;
            }
            // Stored only after PicPay answered with a QR code; later duplicate checks on this
            // ClientOrderId find this record.
            _paymentRepository.RegisterTransaction(transaction);

            // Completes the log saved before the request with PicPay's raw answer.
            logManager.updLog(new ObjectModel { Header = logObject.Header, Body = json }, RestLogs.RequirerType.Acquirer, idApp_Log, 0);
            return transaction;
        }

        /// <summary>
        /// transactionId is the local transaction id. The stored transaction comes back with Status
        /// 'A' only when PicPay answers paid or completed, and 'I' otherwise.
        /// </summary>
        public Transaction GetStatus(string transactionId, string saleClientId)
        {
            // A local id with no stored transaction throws before PicPay is asked.
            var transaction = _paymentRepository.GetPaymentByTransactionId(transactionId);
            if (transaction == null)
            {
                throw new NoDataFoundException("Transação PicPay não encontrada: " + transactionId);
            }
            // RequestStatus may yield null, and then the null-conditionals give status 'I' and a
            // null authorizationId.
            var status = RequestStatus(_configurationRepository.GetConfiguration(saleClientId), transaction.SaleTransactionId);
            // Only the returned object changes; nothing here writes the new status back to the
            // repository.
            transaction.Status = GetStatusFromPicPay(status?.status);
            // Kept on the returned transaction so a caller can see the authorisation PicPay
            // reports.
            transaction.authorizationId = status?.authorizationId;
            return transaction;
        }

        /// <summary>
        /// Exact, case-sensitive match: paid or completed gives 'A', while Paid, any other text or
        /// null give 'I'.
        /// </summary>
        public static char GetStatusFromPicPay(string pStatus)
        {
            return pStatus == "paid" || pStatus == "completed" ? (char)TransactionPaymentStatus.Authorized : 'I';
        }

        /// <summary>
        /// true when PicPay answers with a cancellationId; an unknown transaction gives false. The
        /// authorizationId PicPay asks for a paid payment is taken from its status answer.
        /// </summary>
        public bool CancelPaymentById(string transactionId, string saleClientId, long appLogId)
        {
            // No request is made to PicPay when the local id is unknown.
            var transaction = _paymentRepository.GetPaymentByTransactionId(transactionId);
            if (transaction == null)
            {
                return false;
            }
            var configuration = _configurationRepository.GetConfiguration(saleClientId);
            // This costs a GET to the status endpoint before the cancellation POST; a null status
            // answer sends authorizationId as null.
            var request = new CancellationRequest { authorizationId = RequestStatus(configuration, transaction.SaleTransactionId)?.authorizationId };
            var path = "/payments/" + transaction.SaleTransactionId + "/cancellations";

            var logObject = new ObjectModel { Header = configuration.AquirerUrl + path, Body = JsonConvert.SerializeObject(request) };
            var logManager = new RestLogs();
            // The log entry is tied to the caller's appLogId and completed with the answer below.
            long idApp_Log = logManager.saveLog(logObject, RestLogs.RequirerType.Acquirer, 0, appLogId);
            // POST {AquirerUrl}/payments/{referenceId}/cancellations
            var json = Send(configuration, HttpMethod.Post, path, request);
            logManager.updLog(new ObjectModel { Header = logObject.Header, Body = json }, RestLogs.RequirerType.Acquirer, idApp_Log, 0);

            // A failed HTTP status still returns a body here, so the result depends only on
            // cancellationId; the stored transaction's status is left unchanged.
            return !string.IsNullOrEmpty(JsonConvert.DeserializeObject<CancellationResponse>(json)?.cancellationId);
        }

        public bool UpdatePaymentStatusFromNotification(string pTransaction, bool pIsPaid)
        {
            // Delegates to the repository by local transaction id; PicPay is not asked, so pIsPaid
            // is taken as given.
            return _paymentRepository.UpdatePaymentStatusByTransactionId(pTransaction, pIsPaid);
        }

        /// <summary>
        /// pTransaction is PicPay's referenceId, the stored SaleTransactionId.
        /// </summary>
        public bool UpdatePaymentStatusFromNotificationRef(string pTransaction, bool pIsPaid)
        {
            // Same as above but matched on referenceId; the boolean comes back from the
            // repository.
            return _paymentRepository.UpdatePaymentStatusByReferenceId(pTransaction, pIsPaid);
        }

        /// <summary>
        /// A GET with a null body, so Send adds no content; the answer is deserialised as
        /// StatusResponse, whose status and authorizationId the callers read.
        /// </summary>
        private static StatusResponse RequestStatus(SalesConfiguration pConfiguration, string pReferenceId)
        {
            // GET {AquirerUrl}/payments/{referenceId}/status
            return JsonConvert.DeserializeObject<StatusResponse>(Send(pConfiguration, HttpMethod.Get, "/payments/" + pReferenceId + "/status", null));
        }

        /// <summary>
        /// Sends pBody as JSON to AquirerUrl + pPath with the client's token and returns the answer's
        /// body whatever the HTTP status, as ApiClient does.
        /// </summary>
        private static string Send(SalesConfiguration pConfiguration, HttpMethod pMethod, string pPath, object pBody)
        {
            // A new HttpClient is made and disposed for each call, and .Result blocks until the
            // answer arrives, so a network failure surfaces as an AggregateException.
            using (var lClient = new HttpClient())
            using (var lRequest = new HttpRequestMessage(pMethod, pConfiguration.AquirerUrl + pPath))
            {
                // The token header goes on each request rather than on the client.
                lRequest.Headers.Add("x-picpay-token", pConfiguration.AccessToken);
                // GET calls pass null here and are sent without content.
                if (pBody != null)
                {
                    lRequest.Content = new StringContent(JsonConvert.SerializeObject(pBody), Encoding.UTF8, "application/json");
                }
                // The HTTP status code is never checked, so callers must tell success from error
                // by the body they parse.
                return lClient.SendAsync(lRequest).Result.Content.ReadAsStringAsync().Result;
            }
        }

        #region Não suportados

        // Operations PicPay does not offer here throw NotSupportedException, as in GetnetService.
        public IEnumerable<Transaction> GetPayments(string salesClientId, string userExternalId = null, string cardIdinstantbuy = null) => throw new NotSupportedException();
        /// <summary>
        /// Overloads that return data throw too, so lookups of PicPay payments go through
        /// GetStatus.
        /// </summary>
        public Transaction GetPayment(string salesClientId, string userExternalId = null, string saleTransactionId = null, string clientNsu = null, string cardIdinstantbuy = null, bool requestToAquirer = true) => throw new NotSupportedException();
        public string GetPaymentConfirmationFromMP(string transactionId, string saleClientId) => throw new NotSupportedException();
        public Transaction GetPayment(string transactionId) => throw new NotSupportedException();
        /// <summary>
        /// Every card and saved-card Include overload throws, so GetLinkAndQR is the only way this
        /// service creates a payment.
        /// </summary>
        public PaymentTransaction Include(string clientSaleId, string instantBuyKey, string clientSerialNumber, int valueInCents, ILogService logService = null, User user = null) => throw new NotSupportedException();
        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, ILogService logService = null) => throw new NotSupportedException();
        public PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, string cavv, string xid, int eci, ILogService logService = null) => throw new NotSupportedException();
        public void Include(string clientSaleId, User user, Address address, PaymentInfomation paymentInfo, PaymentTransaction paymentTransaction, ILogService logService = null) => throw new NotSupportedException();
        public void IncludeSafetypay(string clientSaleId, User user, Address address, SafetypayTransaction paymentTransaction, ILogService logService = null) => throw new NotSupportedException();
        public void Include(string userExternalId, string clientSaleId, PaymentTransaction paymentTransaction, ILogService logService = null) => throw new NotSupportedException();
        public Transaction Register(PaymentTransaction transactionRequest, string saleClientId, ILogService logService) => throw new NotSupportedException();
        public Transaction Include(PaymentTransaction paymentTransaction, string terminalId, string clientSaleId, ILogService logService = null) => throw new NotSupportedException();
        public void Update(TransactionNotification notification, ILogService logService = null) => throw new NotSupportedException();
        public void UpdateStatus(TransactionNotification notification, ILogService logService = null) => throw new NotSupportedException();
        public void Cancel(string salesClientId, string userExternalId, string saleTransactionId, long pApcId, ILogService logService = null) => throw new NotSupportedException();
        public CancelTransaction Cancel(string salesClientId, string orderKey, ILogService logService = null) => throw new NotSupportedException();
        public Transaction CancelTran(string salesClientId, string userExternalId, string saleTransactionId, ILogService logService = null) => throw new NotSupportedException();
        public string GetUserByClientNsu(string saleClientId, string clientNsu) => throw new NotSupportedException();
        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations, string commaDelimitedSelectedTransactionStatus, string commaDelimitedSelectedOrderStatus, int pageSize, int pageNumber, out int totalCount, string saleTransactionId = null, string userExternalId = null, string saleClientKey = null) => throw new NotSupportedException();
        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations = null, string commaDelimitedSelectedTransactionStatus = null, string commaDelimitedSelectedOrderStatus = null, string saleTransactionId = null, string userExternalId = null, string saleClientKey = null) => throw new NotSupportedException();
        public IEnumerable<CompleteTransaction> GetPaymentHistories(string saleTransactionId) => throw new NotSupportedException();
        public Error GetTransactionError(string saleClientId, string clientOrderId) => throw new NotSupportedException();
        public Error GetTransactionError(string saleTransactionId) => throw new NotSupportedException();
        public IEnumerable<AntiFraudAnalysis> GetTransactionAnalyses(string saleTransactionId) => throw new NotSupportedException();
        public void CaptureTransaction(string saleTransactionId) => throw new NotSupportedException();
        public void UpdatePaymentInformation(PaymentInfomation paymentInformation) => throw new NotSupportedException();
        public GetToken3DS GetToken(string clientSaleId, string tokenModel) => throw new NotSupportedException();
        public string GetPayment(string id, ILogService _logService, string saleClientId) => throw new NotSupportedException();
        public bool ClientNotify(string transactions, ILogService _logService) => throw new NotSupportedException();
        public object ValidateCard(PaymentTransaction cardInfo, string saleClientId) => throw new NotSupportedException();
        public IEnumerable<Transaction> GenerateTransactionReport(string InitDate, string EndDate, string saleClientId) => throw new NotSupportedException();
        public object RetryCapture(Array RequestIds, string saleClientId) => throw new NotSupportedException();
        public Array GetNotCapturedTransaction() => throw new NotSupportedException();

        /// <summary>
        /// Left empty, as in GetnetService: PaymentsController calls it for every service.
        /// </summary>
        public void setLog(log4net.ILog log)
        {
        }

        #endregion Não suportados
    }
}
