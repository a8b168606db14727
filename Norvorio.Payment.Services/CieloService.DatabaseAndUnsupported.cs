/*
 * Completes CieloService's IPaymentService surface. Admin listings, payment histories and
 * card-record updates pass straight to the payment and payment-information repositories. Sale,
 * registration, notification, cancellation, capture and query calls throw at once, so a caller
 * reaching them gets the exception before any gateway, logging or database work happens.
 */
using System;
using System.Collections.Generic;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Services.Entities;

namespace Norvorio.Payment.Services
{
    /// <summary>
    /// The IPaymentService members the Cielo integration answers from the database or does not
    /// offer (NotSupportedException).
    /// </summary>
    public partial class CieloService
    {
        /// <summary>
        /// Left empty: this service logs through ILogService.
        /// </summary>
        public void setLog(log4net.ILog log)
        {
        }

        /// <summary>
        /// Paged listing. The filters are comma-delimited strings handed to the repository
        /// unchanged, and the repository also sets totalCount. The optional sale id, user id and
        /// client key narrow the result further.
        /// </summary>
        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations, string commaDelimitedSelectedTransactionStatus, string commaDelimitedSelectedOrderStatus, int pageSize, int pageNumber, out int totalCount, string saleTransactionId = null, string userExternalId = null, string saleClientKey = null)
        {
            return _paymentRepository.GetAdminPayments(startDate, endDate, commaDelimitedSelectedOperations, commaDelimitedSelectedTransactionStatus, commaDelimitedSelectedOrderStatus, pageSize, pageNumber, out totalCount, saleTransactionId, userExternalId, saleClientKey);
        }

        /// <summary>
        /// Unpaged overload. A null filter is passed through as null, and the result is whatever
        /// the paged overload returns for those arguments.
        /// </summary>
        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations = null, string commaDelimitedSelectedTransactionStatus = null, string commaDelimitedSelectedOrderStatus = null, string saleTransactionId = null, string userExternalId = null, string saleClientKey = null)
        {
            int totalCount;
            // Asks for page 1 with a page size of int.MaxValue, so every matching row arrives in
            // one page. The total count the repository reports is dropped.
            return GetAdminPayments(startDate, endDate, commaDelimitedSelectedOperations, commaDelimitedSelectedTransactionStatus, commaDelimitedSelectedOrderStatus, int.MaxValue, 1, out totalCount, saleTransactionId, userExternalId, saleClientKey);
        }

        /// <summary>
        /// Returns the stored history rows of one sale as the repository gives them, with no
        /// filtering or ordering added here.
        /// </summary>
        public IEnumerable<CompleteTransaction> GetPaymentHistories(string saleTransactionId)
        {
            return _paymentRepository.GetPaymentHistories(saleTransactionId);
        }

        /// <summary>
        /// Writes the given card record through the payment-information repository as is, with no
        /// checks or changes in this method.
        /// </summary>
        public void UpdatePaymentInformation(PaymentInfomation paymentInformation)
        {
            _paymentInformationRepository.Update(paymentInformation);
        }

        /// <summary>
        /// This member and every one below throw NotSupportedException on each call, whatever the
        /// arguments. An optional logService passed to them is never used, so nothing is logged for
        /// these calls.
        /// </summary>
        public void Include(string userExternalId, string clientSaleId, PaymentTransaction paymentTransaction, ILogService logService = null) => throw new NotSupportedException();
        public void IncludeSafetypay(string clientSaleId, User user, Address address, SafetypayTransaction paymentTransaction, ILogService logService = null) => throw new NotSupportedException();
        public Transaction Include(PaymentTransaction paymentTransaction, string terminalId, string clientSaleId, ILogService logService = null) => throw new NotSupportedException();
        public Transaction Register(PaymentTransaction transactionRequest, string saleClientId, ILogService logService) => throw new NotSupportedException();
        public void Update(TransactionNotification notification, ILogService logService = null) => throw new NotSupportedException();
        public void UpdateStatus(TransactionNotification notification, ILogService logService = null) => throw new NotSupportedException();
        public bool UpdatePaymentStatusFromNotification(string pTransaction, bool pIsPaid) => throw new NotSupportedException();
        public bool UpdatePaymentStatusFromNotificationRef(string pTransaction, bool pIsPaid) => throw new NotSupportedException();
        public Transaction CancelTran(string salesClientId, string userExternalId, string saleTransactionId, ILogService logService = null) => throw new NotSupportedException();
        public bool CancelPaymentById(string transactionId, string saleClientId, long appLogId) => throw new NotSupportedException();
        public void CaptureTransaction(string saleTransactionId) => throw new NotSupportedException();
        public string GetUserByClientNsu(string saleClientId, string clientNsu) => throw new NotSupportedException();
        public string GetPaymentConfirmationFromMP(string transactionId, string saleClientId) => throw new NotSupportedException();
        public Transaction GetPayment(string transactionId) => throw new NotSupportedException();
        public string GetPayment(string id, ILogService _logService, string saleClientId) => throw new NotSupportedException();
        public Transaction GetLinkAndQR(PaymentTransaction transactionRequest, string saleClientId, ILogService logService) => throw new NotSupportedException();
        public Transaction GetStatus(string transactionId, string saleClientId) => throw new NotSupportedException();
        public Error GetTransactionError(string saleClientId, string clientOrderId) => throw new NotSupportedException();
        public Error GetTransactionError(string saleTransactionId) => throw new NotSupportedException();
        public IEnumerable<AntiFraudAnalysis> GetTransactionAnalyses(string saleTransactionId) => throw new NotSupportedException();
        public bool ClientNotify(string transactions, ILogService _logService) => throw new NotSupportedException();
        public IEnumerable<Transaction> GenerateTransactionReport(string InitDate, string EndDate, string saleClientId) => throw new NotSupportedException();
    }
}
