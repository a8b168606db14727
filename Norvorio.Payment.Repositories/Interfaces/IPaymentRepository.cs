/*
 * Stores and queries transactions, their errors and anti-fraud analyses, admin pages, payment
 * status changes, logs and transactions not captured. Ids pass as strings in many methods and as
 * longs in others. Transactions not captured follow insert, update and view methods keyed by
 * payment info id.
 */
using Norvorio.Payment.Repositories.Entities;
using System;
using System.Collections.Generic;

namespace Norvorio.Payment.Repositories.Interfaces
{
    public interface IPaymentRepository
    {
		void RegisterTransaction(Transaction transaction);

		void RegisterTransactionError(Error error);

		/// <summary>
		/// Every filter is optional and defaults to null.
		/// </summary>
		IEnumerable<Transaction> GetPayments(string userExternalId = null, string saleTransactionId = null, string clientNsu = null
			, string cardIdinstantbuy = null, string saleClientKey = null);

		Transaction GetTransactionByOrderKey(string pOrderKey);

		void AddOrUpdateAntiFraud(string saleTransactionId, AntiFraudAnalysis antiFraudAnalysis);

		void UpdateTransaction(Transaction transaction);

		IList<Transaction> GetPaymentByTransactionInformation(string orderKey);
		Transaction GetPaymentByTransactionId(string transactionId);
    /// <summary>
    /// Returns the user id as a string for a sale client id and client NSU.
    /// </summary>
    string GetUSerIdByClientNsu(string saleClientId, string clientNsu);

    /// <summary>
    /// The pair of client order id and sale client id is what is checked.
    /// </summary>
    bool TransactionExists(string clientOrderId, long saleClientId);

		/// <summary>
		/// Returns one page of rows by pageSize and pageNumber, and sets totalCount through the out
		/// parameter, which the caller needs to count pages.
		/// </summary>
		IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations
			, string commaDelimitedSelectedTransactionStatus, string commaDelimitedSelectedOrderStatus, int pageSize, int pageNumber
			, out int totalCount, string saleTransactionId = null, string userExternalId = null, string saleClientKey = null);

		IEnumerable<CompleteTransaction> GetPaymentHistories(string saleTransactionId);

		/// <summary>
		/// All three keys are optional.
		/// </summary>
		Error GetTransactionError(string saleTransactionId = null, string saleClientId = null, string clientOrderId = null);

		IEnumerable<AntiFraudAnalysis> GetTransactionAnalyses(string saleTransactionId);

    Transaction GetPayment(string saleTransactionId);

    void UpdateStatus(Transaction transaction);

    /// <summary>
    /// Returns a bool for the status update by transaction id; UpdatePaymentStatusByReferenceId
    /// does the same by reference id.
    /// </summary>
    bool UpdatePaymentStatusByTransactionId(string transactionId, bool pIsPaid);

    /// <summary>
    /// Returns an Object, so the caller must cast the result.
    /// </summary>
    Object GetExternalReference(string transactionId);

    bool UpdatePaymentStatusByReferenceId(string referenceId, bool pIsPaid);

    Object GetTransactionByReference(string externalReference);

    IEnumerable<Transaction> GenerateReport(string initDate, string endDate, long saleClientId);

    /// <summary>
    /// Returns a long from saving the log; UpdLogs returns a bool.
    /// </summary>
    long SaveLogs(string pFullMessage, int pRequirerType, Int64 pConsumerId, Int64 pApplicantId);

    bool UpdLogs(string pFullMessage, int pRequirerType, Int64 pAcquirerId, Int64 pApplicantId);

    /// <summary>
    /// Records a request that was not captured, with its error response, payment info id, user id
    /// and amount; UpdNotCapturedTransaction then takes the payment info id.
    /// </summary>
    void InsNotCapturedTransaction(string pRequestId, string pApiErrorResponse, Int64 pPaymentInfoId, Int64 pUserId, Int64 pAmount);

    void UpdNotCapturedTransaction(Int64 pPaymentInfoId);

    /// <summary>
    /// Returns an untyped Array.
    /// </summary>
    Array ViewNotCapturedTransaction();

    RequestItems GetPaymentErrorData(string RequestId);
}
}
