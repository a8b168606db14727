/*
 * Contract for a sale client's payment workflow: reading transactions, creating them through
 * several Include overloads, handling notifications, cancelling, capturing and admin reporting.
 * Many operations take a sale client id or key to scope the call, and many accept an ILogService,
 * usually optional with a null default. Callers choose an Include overload by how the card is
 * supplied: an instant buy key, a key plus security code, those plus 3-D Secure values, or full
 * card, address and payment objects.
 */
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Services.Entities;
using System;
using System.Collections.Generic;


namespace Norvorio.Payment.Services.Interfaces
{
    public interface IPaymentService
    {
        IEnumerable<Transaction> GetPayments(string salesClientId, string userExternalId = null,string cardIdinstantbuy=null);
        Transaction GetPayment(string salesClientId, string userExternalId = null, string saleTransactionId = null, string clientNsu = null, string cardIdinstantbuy = null,bool requestToAquirer=true);
        string GetPaymentConfirmationFromMP(string transactionId, string saleClientId);
        /// <summary>
        /// A call with one string argument binds here, not to the filtered overload above, because
        /// C# prefers the candidate that needs no default arguments.
        /// </summary>
        Transaction GetPayment(string transactionId);
        /// <summary>
        /// Include overloads differ only in parameter count and order; here user comes last and is
        /// optional, while the next two take it second.
        /// </summary>
        PaymentTransaction Include(string clientSaleId, string instantBuyKey, string clientSerialNumber, int valueInCents, ILogService logService = null, User user = null);

        PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, ILogService logService = null);

        /// <summary>
        /// Adds the 3-D Secure values cavv, xid and eci to the parameters of the overload above.
        /// </summary>
        PaymentTransaction Include(string clientSaleId, User user, string instantBuyKey, string securityCode, int valueInCents, string clientOrderId, string cavv, string xid, int eci, ILogService logService = null);

        /// <summary>
        /// Returns void, unlike the first three Include overloads, which return a
        /// PaymentTransaction.
        /// </summary>
        void Include(string clientSaleId, User user, Address address, PaymentInfomation paymentInfo, PaymentTransaction paymentTransaction, ILogService logService = null);

        void IncludeSafetypay(string clientSaleId, User user, Address address, SafetypayTransaction paymentTransaction, ILogService logService = null);
        void Include(string userExternalId, string clientSaleId, PaymentTransaction paymentTransaction, ILogService logService = null);

        Transaction Register(PaymentTransaction transactionRequest, string saleClientId, ILogService logService);

        /// <summary>
        /// Returns a repository Transaction, and takes terminalId as its own argument alongside the
        /// request's TerminalId property.
        /// </summary>
        Transaction Include(PaymentTransaction paymentTransaction, string terminalId, string clientSaleId, ILogService logService = null);

        void Update(TransactionNotification notification, ILogService logService = null);

        void UpdateStatus(TransactionNotification notification, ILogService logService = null);

        /// <summary>
        /// Takes the transaction as a string plus a paid flag and returns a bool;
        /// UpdatePaymentStatusFromNotificationRef below has the same signature.
        /// </summary>
        bool UpdatePaymentStatusFromNotification(string pTransaction, bool pIsPaid);

        void Cancel(string salesClientId, string userExternalId, string saleTransactionId, long pApcId, ILogService logService = null);

        /// <summary>
        /// Unlike the Cancel above, which needs pApcId and returns nothing, this one works from an
        /// order key and returns a CancelTransaction.
        /// </summary>
        CancelTransaction Cancel(string salesClientId, string orderKey, ILogService logService = null);

        Transaction CancelTran(string salesClientId, string userExternalId, string saleTransactionId, ILogService logService = null);

        string GetUserByClientNsu(string saleClientId, string clientNsu);

        /// <summary>
        /// Paged overload: pageSize and pageNumber pick the slice, and totalCount comes back
        /// through out. Selections arrive as comma-delimited strings. The overload below has no
        /// paging and makes every filter optional.
        /// </summary>
        IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations, string commaDelimitedSelectedTransactionStatus, string commaDelimitedSelectedOrderStatus, int pageSize, int pageNumber, out int totalCount, string saleTransactionId = null, string userExternalId = null, string saleClientKey = null);
        IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations = null, string commaDelimitedSelectedTransactionStatus = null, string commaDelimitedSelectedOrderStatus = null, string saleTransactionId = null, string userExternalId = null, string saleClientKey = null);

        IEnumerable<CompleteTransaction> GetPaymentHistories(string saleTransactionId);

        Transaction GetLinkAndQR(PaymentTransaction transactionRequest, string saleClientId, ILogService logService);

        Error GetTransactionError(string saleClientId, string clientOrderId);

        Error GetTransactionError(string saleTransactionId);

        IEnumerable<AntiFraudAnalysis> GetTransactionAnalyses(string saleTransactionId);

        void CaptureTransaction(string saleTransactionId);

        void UpdatePaymentInformation(PaymentInfomation paymentInformation);
        /// <summary>
        /// Lower-case name; it takes a log4net ILog directly instead of the ILogService used by
        /// other members.
        /// </summary>
        void setLog(log4net.ILog log);
        GetToken3DS GetToken(string clientSaleId, string tokenModel);
        Transaction GetStatus(string transactionId, string saleClientId);
        bool CancelPaymentById(string transactionId, string saleClientId, long appLogId);
        bool UpdatePaymentStatusFromNotificationRef(string pTransaction, bool pIsPaid);
        string GetPayment(string id, ILogService _logService, string saleClientId);
        bool ClientNotify(string transactions, ILogService _logService);
        /// <summary>
        /// Returns object, so callers must cast the result themselves.
        /// </summary>
        object ValidateCard(PaymentTransaction cardInfo, string saleClientId);
        IEnumerable<Transaction> GenerateTransactionReport(string InitDate, string EndDate, string saleClientId);
        /// <summary>
        /// Takes ids as an untyped Array and returns object, so element and result types are not
        /// checked at compile time.
        /// </summary>
        object RetryCapture(Array RequestIds, string saleClientId);
        Array GetNotCapturedTransaction();
    }
}
