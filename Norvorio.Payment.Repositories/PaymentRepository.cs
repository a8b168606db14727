/*
 * Stores and reads payment data in an Oracle database through stored procedures: transactions,
 * error reports with their items, anti-fraud analyses, request logs and payments whose capture
 * failed. Most methods open a BaseCommand on the PAYMENTSDB connection string in a using block,
 * call AddVersionParameters and AddDefaultParameters, bind inputs, run the procedure or read its
 * cursor, and then turn a non-zero P_RESULT into a DataAccessException carrying P_RESULT_MSG.
 * Database keys are copied onto the entity that was passed in only after that check. GetPayment,
 * UpdLogs and GetTransactionError depart from this pattern, and the optional logger is the only
 * state kept between calls.
 */
#pragma warning disable CS1591 // Missing XML comments for publicly visible type or member
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;


namespace Norvorio.Payment.Repositories
{
    /// <summary>
    /// Each method creates its own command inside a using block, and that command is disposed
    /// before the method returns or throws. Apart from _log, no state carries from one call to the
    /// next, so the methods can be called in any order. The exception is
    /// RegisterTransactionErrorDetail, which relies on RegisterTransactionError having set ErrorId
    /// on the item first.
    /// </summary>
    public class PaymentRepository : IPaymentRepository
    {
        /// <summary>
        /// This field is null until setLog is called or the field is assigned directly, since it is
        /// public. Only RegisterTransaction reads it, and it does so through the null-conditional
        /// operator, so leaving it null never causes an error.
        /// </summary>
        public log4net.ILog _log;

        /// <summary>
        /// Optional logger for RegisterTransaction's catch block; without one the original error
        /// is rethrown unlogged.
        /// </summary>
        public void setLog(log4net.ILog log)
        {
            // Passing null here turns logging off again. The catch block in RegisterTransaction
            // uses ?. on this field, so a null logger is simply skipped.
            _log = log;
        }
        
        #region Transactions

        /// <summary>
        /// Method to RegisterTransaction from a transaction entity.
        /// </summary>
        /// <param name="transaction">transaction object to be inserted.</param>
        public void RegisterTransaction(Transaction transaction)
        {
            // The try block also covers the connection-string lookup and the command's
            // construction. A failure while building the command is therefore logged and rethrown
            // in the same way as a database error or a non-zero P_RESULT.
            try
            {
                // ConfigurationManager returns null for a missing connection-string entry, so
                // reading .ConnectionString on it would throw a NullReferenceException inside this
                // try block.
                using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_TRANSACTIONS_ADD", CommandType.StoredProcedure))
                {
                    // AddVersionParameters and AddDefaultParameters are called before any input
                    // parameter in every stored-procedure method of this class. The number passed
                    // varies from method to method, for example 21001 here, 17001 in
                    // RegisterTransactionError and 22001 in UpdateTransaction.
                    cmd.AddVersionParameters(21001);
                    cmd.AddDefaultParameters();
                    // UserId is bound directly, with no DBNull mapping. The same holds for
                    // ClientOrderId, SaleTransactionId, SaleClientId, RequestKey, MerchantKey,
                    // AmmountInCents, OperationId, TransactionStatusId, CtfNsu and Status, which
                    // are passed exactly as they are on the entity.
                    cmd.AddInputParameter("P_USERID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, transaction.UserId, 38);
                    // Every nullable field in this list is sent as DBNull.Value when it is null. A
                    // null reference would not be bound as a database NULL in the same way.
                    cmd.AddInputParameter("P_PAYMENTINFOID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, (transaction.PaymentInfoId != null ? transaction.PaymentInfoId : (Object)DBNull.Value), 38);
                    // ClientOrderId, together with SaleClientId, is the pair that
                    // TransactionExists checks. A caller can use that method to look for an
                    // existing row before it inserts here.
                    cmd.AddInputParameter("P_CLIENTORDERID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, transaction.ClientOrderId, 128);
                    cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, transaction.SaleTransactionId, 128);
                    cmd.AddInputParameter("P_SALECLIENTID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, transaction.SaleClientId, 38);
                    cmd.AddInputParameter("P_REQUESTKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, transaction.RequestKey, 128);
                    cmd.AddInputParameter("P_MERCHANTKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, transaction.MerchantKey, 128);
                    cmd.AddInputParameter("P_ORDERKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.OrderKey != null ? transaction.OrderKey : (Object)DBNull.Value), 128);
                    cmd.AddInputParameter("P_TRANSACTIONKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.TransactionKey != null ? transaction.TransactionKey : (Object)DBNull.Value), 128);
                    cmd.AddInputParameter("P_AQUIRERMESSAGE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.AquirerMessage != null ? transaction.AquirerMessage : (Object)DBNull.Value), 400);
                    cmd.AddInputParameter("P_AQUIRERNAME", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.AquirerName != null ? transaction.AquirerName : (Object)DBNull.Value), 100);
                    cmd.AddInputParameter("P_AQUIRERRETURNCODE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.AquirerReturnCode != null ? transaction.AquirerReturnCode : (Object)DBNull.Value), 128);
                    cmd.AddInputParameter("P_AFFILIATIONCODE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.AffiliationCode != null ? transaction.AffiliationCode : (Object)DBNull.Value), 128);
                    // The amount is bound as Int64 with no null mapping, so the entity must always
                    // carry a value here.
                    cmd.AddInputParameter("P_AMMOUNTINCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, transaction.AmmountInCents, 38);
                    cmd.AddInputParameter("P_AUTHORIZATIONCODE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.AuthorizationCode != null ? transaction.AuthorizationCode : (Object)DBNull.Value), 128);
                    cmd.AddInputParameter("P_AUTHAMMOUNTINCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, (transaction.AuthorizedAmmountInCents != null ? transaction.AuthorizedAmmountInCents : (Object)DBNull.Value), 38);
                    cmd.AddInputParameter("P_CAPTRDAMMOUNTINCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, (transaction.CapturedAmmountInCents != null ? transaction.CapturedAmmountInCents : (Object)DBNull.Value), 38);
                    // Unlike the Int64 and Varchar2 parameters around it, this call passes no size
                    // argument. It relies on the overload of AddInputParameter that leaves the
                    // size out.
                    cmd.AddInputParameter("P_CAPTUREDDATE", Oracle.ManagedDataAccess.Client.OracleDbType.Date, (transaction.CapturedDate != null ? transaction.CapturedDate : (Object)DBNull.Value));
                    cmd.AddInputParameter("P_CREDITCARDBRAND", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.CreditCardBrand != null ? transaction.CreditCardBrand : (Object)DBNull.Value), 80);
                    // The expiry flag is only meaningful together with a card brand. When
                    // CreditCardBrand is null the flag is sent as NULL, even if IsExpired is true;
                    // otherwise it is sent as 1 or 0.
                    cmd.AddInputParameter("P_ISEXPIRED", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, (transaction.CreditCardBrand != null ? (transaction.IsExpired ? 1 : 0) : (Object)DBNull.Value), 1);
                    // The masked card number is bound with a size of 25, which is smaller than the
                    // 128 used for most string fields in this method.
                    cmd.AddInputParameter("P_MASKEDCREDITCARD", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.MaskedCreditCardNumber != null ? transaction.MaskedCreditCardNumber : (Object)DBNull.Value), 25);
                    // OperationId and TransactionStatusId are bound as Int32 and passed without
                    // null mapping, so their value is always sent, even when it is zero.
                    cmd.AddInputParameter("P_OPERATIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, transaction.OperationId, 38);
                    cmd.AddInputParameter("P_TRANSACTIONSTATUSID", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, transaction.TransactionStatusId, 38);
                    cmd.AddInputParameter("P_PAYMENTMETHODNAME", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.PaymentMethodName != null ? transaction.PaymentMethodName : (Object)DBNull.Value), 255);
                    // The boolean is stored as a number: 1 for success and 0 otherwise.
                    cmd.AddInputParameter("P_SUCCESS", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, (transaction.Success ? 1 : 0), 1);
                    cmd.AddInputParameter("P_TRANSACTIONIDENTIF", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.TransactionIdentifier != null ? transaction.TransactionIdentifier : (Object)DBNull.Value), 255);
                    // Both the upper-case (Object) cast and the lower-case (object) cast name the
                    // same type, System.Object. Mixing them in this list changes nothing about how
                    // the value is bound.
                    cmd.AddInputParameter("P_AQUIRERTRANSKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.TransactionAquirerKey != null ? transaction.TransactionAquirerKey : (object)DBNull.Value), 128);
                    cmd.AddInputParameter("P_TRANSACTIONREFERENCE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.TransactionReference != null ? transaction.TransactionReference : (object)DBNull.Value), 128);
                    // CtfNsu is passed without the null check its neighbours use. A null value
                    // here therefore reaches AddInputParameter as a null reference rather than as
                    // DBNull.Value.
                    cmd.AddInputParameter("P_CTFNSU", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2,transaction.CtfNsu, 128);
                    // RefundedCents follows the nullable pattern, so an entity with no refund
                    // recorded sends NULL instead of 0.
                    cmd.AddInputParameter("P_REFUNDEDCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, (transaction.RefundedCents != null ? transaction.RefundedCents : (Object)DBNull.Value), 38);
                    // CardIdInstantBuy is also a filter that GetPayments accepts, which allows a
                    // row inserted here to be found by that value later.
                    cmd.AddInputParameter("P_CARDIDINSTANTBUY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.CardIdInstantBuy != null ? transaction.CardIdInstantBuy : (object)DBNull.Value), 128);
                    // The generated transaction key comes back in this output parameter. It is
                    // read only after the result code has been checked.
                    cmd.AddOutputParameter("P_TRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, 38);
                    // A zero OrderStatusId is stored as 1, so every inserted row gets an order
                    // status.
                    cmd.AddInputParameter("P_ORDERSTATUSID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, transaction.OrderStatusId > 0 ? transaction.OrderStatusId : 1, 128);
                    // A PaymentModeCode of zero or below is replaced by 1. For example, 0 or -3
                    // both become 1, while 2 is kept.
                    cmd.AddInputParameter("P_PM_CODE", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, (transaction.PaymentModeCode > 0 ? transaction.PaymentModeCode : 1), 128);
                    // Status is bound as a single Char and passed without null mapping.
                    cmd.AddInputParameter("P_STATUS", Oracle.ManagedDataAccess.Client.OracleDbType.Char, transaction.Status, 1);

                    // ExecuteNonQuery is what runs the procedure. Both the result code and the
                    // generated key are read from the parameters afterwards, so the reads below
                    // only work after this call.
                    cmd.ExecuteNonQuery();
                    // The procedure reports failure through P_RESULT rather than by raising. Any
                    // value other than 0 is turned into a DataAccessException carrying
                    // P_RESULT_MSG.
                    int result = cmd.GetParameterValue<int>("P_RESULT");
                    if (result != 0)
                    {
                        throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                    }
                    // The Id is assigned only after a zero result, so a failed insert leaves
                    // transaction.Id unchanged.
                    transaction.Id = cmd.GetParameterValue<Int64>("P_TRANSACTIONID");
                }
            }
            catch (Exception ex)
            {
                // Both the message and the stack trace are logged at Info level before rethrowing.
                _log?.Info("ERRO: " + ex.Message);
                _log?.Info("ERRO: " + ex.StackTrace);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Method to RegisterTransactionError from a error entity.
        /// </summary>
        /// <param name="error">error object to be inserted.</param>
        public void RegisterTransactionError(Error error)
        {
            // There is no try/catch in this method. A failure here therefore reaches the caller
            // without the logging that RegisterTransaction does.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_ERRORS_ADD", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                // The value bound to P_USERID is error.TransactionId. Only the transaction id and
                // the category are sent for the header; the items are sent separately below.
                cmd.AddInputParameter("P_USERID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, error.TransactionId, 38);
                cmd.AddInputParameter("P_ERRORCATEGORY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, error.Category, 100);
                // P_ERRORID receives the generated header key. Every item in ErrorItems later
                // needs that key.
                cmd.AddOutputParameter("P_ERRORID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, 38);

                cmd.ExecuteNonQuery();
                // If this check throws, error.Id is left unchanged and no item is sent, because
                // the loop comes after this point.
                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
                // error.Id must be set before the loop runs, because each item copies it into
                // ErrorId before its own insert.
                error.Id = cmd.GetParameterValue<Int64>("P_ERRORID");
                // Items are registered one call at a time, in list order. If one call fails, the
                // exception leaves the loop and the items after it are not registered.
                foreach (ErrorItem item in error.ErrorItems)
                {
                    // Each item needs the parent key, and that key only exists after the header
                    // insert above.
                    item.ErrorId = error.Id;
                    // Each call opens a second command on its own connection string while this
                    // outer command is still inside its using block, one call per item. For
                    // example, three items mean four procedure calls in total for one error.
                    RegisterTransactionErrorDetail(item);
                }
            }
        }

        /// <summary>
        /// Payments
        /// </summary>
        public IEnumerable<Transaction> GetPayments(string userExternalId, string saleTransactionId = null, string clientNsu = null, string cardIdinstantbuy = null, string saleClientKey = null)
        {
            // This empty list is never returned. It is replaced by the result of GetData before
            // the method returns, or the method throws first.
            IList<Transaction> transactions = new List<Transaction>();
            // PRC_TRANSACTIONS_GET is also called by GetTransactionByOrderKey. This method passes
            // 20006 to AddVersionParameters, while that one passes 17001.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_TRANSACTIONS_GET", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(20006);
                cmd.AddDefaultParameters();
                // Each optional filter that is null is sent as DBNull.Value, so a call that passes
                // only userExternalId sends NULL for the sale transaction id, client NSU, card id
                // and sale client key.
                cmd.AddInputParameter("P_USERUID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (userExternalId != null ? userExternalId : (object)DBNull.Value), 38);
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (saleTransactionId != null ? saleTransactionId : (object)DBNull.Value), 128);
                cmd.AddInputParameter("P_CLIENTNSU", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (clientNsu != null ? clientNsu : (object)DBNull.Value), 128);
                // P_ORDERKEY is always given a plain null here, with no size. Only
                // GetTransactionByOrderKey fills this parameter with a value.
                cmd.AddInputParameter("P_ORDERKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, null);
                cmd.AddInputParameter("P_CARDIDINSTANTBUY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (cardIdinstantbuy != null ? cardIdinstantbuy : (object)DBNull.Value), 128);
                cmd.AddInputParameter("P_SALECLIENTKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (saleClientKey != null ? saleClientKey : (object)DBNull.Value), 128);
                // The rows come back through this ref cursor. No ExecuteNonQuery precedes GetData
                // in this method, and P_RESULT is read right after GetData returns.
                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);

                // Rows are materialised before P_RESULT is checked. On a non-zero result they are
                // discarded by the throw.
                transactions = cmd.GetData<Transaction>();

                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
            // The list is returned as IEnumerable<Transaction>. When the procedure reports success
            // but finds no match, the list is empty.
            return transactions;
        }

        /// <summary>
        /// Returns the first transaction matching the order key, or null when none matches.
        /// </summary>
        public Transaction GetTransactionByOrderKey(string pOrderKey)
        {
            // This follows the same path as GetPayments, except that the order key is the only
            // real filter.
            IList<Transaction> transactions = new List<Transaction>();
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_TRANSACTIONS_GET", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                // P_USERUID is given a plain null, while the other unused filters below are given
                // DBNull.Value.
                cmd.AddInputParameter("P_USERUID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, null, 38);
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 128);
                cmd.AddInputParameter("P_CLIENTNSU", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 128);
                // The order key is passed as given, with no null check and no size argument.
                cmd.AddInputParameter("P_ORDERKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, pOrderKey);
                cmd.AddInputParameter("P_CARDIDINSTANTBUY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 128);
                cmd.AddInputParameter("P_SALECLIENTKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 128);
                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);

                // All matching rows are read into the list. The result code is checked only after
                // that.
                transactions = cmd.GetData<Transaction>();

                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
            // If several rows share the order key, only the first one returned by the cursor is
            // used.
            return transactions.FirstOrDefault();
        }


        /// <summary>
        /// Method to addorupdate Anti-Fraud from a AntiFraudAnalysi entity.
        /// </summary>
        /// <param name="saleTransactionId">sale transaction the analysis belongs to.</param>
        /// <param name="antiFraudAnalysis">antiFraudAnalysis object to be inserted/updated.</param>
        public void AddOrUpdateAntiFraud(string saleTransactionId, AntiFraudAnalysis antiFraudAnalysis)
        {
            // Despite the method name, only PRC_ANTIFRAUD_ADD is called. Whether an existing
            // analysis is updated depends entirely on that procedure.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_ANTIFRAUD_ADD", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                // saleTransactionId and every antiFraudAnalysis field are bound without null
                // mapping. Null strings therefore go to AddInputParameter as null references.
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, saleTransactionId, 128);
                // StatusId is bound as Int32 and sent even when it is zero.
                cmd.AddInputParameter("P_FRAUDSTATUSID", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, antiFraudAnalysis.StatusId, 38);
                cmd.AddInputParameter("P_SERVICECODE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, antiFraudAnalysis.ServiceCode, 255);
                cmd.AddInputParameter("P_SERVICENAME", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, antiFraudAnalysis.ServiceName, 255);
                cmd.AddInputParameter("P_RETURNCODE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, antiFraudAnalysis.ReturnCode, 255);
                cmd.AddInputParameter("P_RETURNMESSAGE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, antiFraudAnalysis.ReturnMessage, 255);
                // The score is bound as a decimal so that fractional scores are kept.
                cmd.AddInputParameter("P_SCORE", Oracle.ManagedDataAccess.Client.OracleDbType.Decimal, antiFraudAnalysis.Score, 38);
                // P_FRAUDANALYSISID returns the key of the stored analysis, and it is read only
                // after a zero result.
                cmd.AddOutputParameter("P_FRAUDANALYSISID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, 38);

                cmd.ExecuteNonQuery();
                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
                // The key is written back onto the passed object, so a caller can use
                // antiFraudAnalysis.Id right after the call.
                antiFraudAnalysis.Id = cmd.GetParameterValue<Int64>("P_FRAUDANALYSISID");
            }
        }

        /// <summary>
        /// Method to UpdateTransaction from a transaction entity.
        /// </summary>
        /// <param name="transaction">transaction object to be updated.</param>
        public void UpdateTransaction(Transaction transaction)
        {

            // The full set of editable fields is sent together with the sale transaction id. No
            // Id, UserId or ClientOrderId is bound, so the procedure cannot use those to find the
            // row.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_TRANSACTIONS_UPD", CommandType.StoredProcedure))
            {
                // UpdateStatus calls the same PRC_TRANSACTIONS_UPD with the same version number,
                // 22001, and the same parameter names, so both methods must stay in line with that
                // procedure's signature.
                cmd.AddVersionParameters(22001);
                cmd.AddDefaultParameters();
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, transaction.SaleTransactionId, 128);
                cmd.AddInputParameter("P_TRANSACTIONKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.TransactionKey != null ? transaction.TransactionKey : (Object)DBNull.Value), 128);
                cmd.AddInputParameter("P_AQUIRERMESSAGE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.AquirerMessage != null ? transaction.AquirerMessage : (Object)DBNull.Value), 400);
                cmd.AddInputParameter("P_AQUIRERNAME", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.AquirerName != null ? transaction.AquirerName : (Object)DBNull.Value), 100);
                cmd.AddInputParameter("P_AQUIRERRETURNCODE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.AquirerReturnCode != null ? transaction.AquirerReturnCode : (Object)DBNull.Value), 128);
                cmd.AddInputParameter("P_AFFILIATIONCODE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.AffiliationCode != null ? transaction.AffiliationCode : (Object)DBNull.Value), 128);
                // AmmountInCents is sent without null mapping here, whereas UpdateStatus sends
                // DBNull.Value for the same parameter.
                cmd.AddInputParameter("P_AMMOUNTINCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, transaction.AmmountInCents, 38);
                cmd.AddInputParameter("P_AUTHORIZATIONCODE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.AuthorizationCode != null ? transaction.AuthorizationCode : (Object)DBNull.Value), 128);
                cmd.AddInputParameter("P_AUTHAMMOUNTINCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, (transaction.AuthorizedAmmountInCents != null ? transaction.AuthorizedAmmountInCents : (Object)DBNull.Value), 38);
                cmd.AddInputParameter("P_CAPTRDAMMOUNTINCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, (transaction.CapturedAmmountInCents != null ? transaction.CapturedAmmountInCents : (Object)DBNull.Value), 38);
                cmd.AddInputParameter("P_CAPTUREDDATE", Oracle.ManagedDataAccess.Client.OracleDbType.Date, (transaction.CapturedDate != null ? transaction.CapturedDate : (Object)DBNull.Value));
                // The card brand goes out as NULL when it is null. That value also decides whether
                // P_ISEXPIRED carries 0/1 or NULL on the next call.
                cmd.AddInputParameter("P_CREDITCARDBRAND", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.CreditCardBrand != null ? transaction.CreditCardBrand : (Object)DBNull.Value), 80);
                // This follows the same rule as the insert: with no card brand, the expiry flag is
                // sent as NULL.
                cmd.AddInputParameter("P_ISEXPIRED", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, (transaction.CreditCardBrand != null ? (transaction.IsExpired ? 1 : 0) : (Object)DBNull.Value), 1);
                cmd.AddInputParameter("P_MASKEDCREDITCARD", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.MaskedCreditCardNumber != null ? transaction.MaskedCreditCardNumber : (Object)DBNull.Value), 25);
                cmd.AddInputParameter("P_OPERATIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, transaction.OperationId, 38);
                cmd.AddInputParameter("P_TRANSACTIONSTATUSID", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, transaction.TransactionStatusId, 38);
                cmd.AddInputParameter("P_PAYMENTMETHODNAME", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.PaymentMethodName != null ? transaction.PaymentMethodName : (Object)DBNull.Value), 255);
                cmd.AddInputParameter("P_SUCCESS", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, (transaction.Success ? 1 : 0), 1);
                cmd.AddInputParameter("P_TRANSACTIONIDENTIF", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.TransactionIdentifier != null ? transaction.TransactionIdentifier : (Object)DBNull.Value), 255);
                cmd.AddInputParameter("P_AQUIRERTRANSKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.TransactionAquirerKey != null ? transaction.TransactionAquirerKey : (object)DBNull.Value), 128);
                cmd.AddInputParameter("P_TRANSACTIONREFERENCE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.TransactionReference != null ? transaction.TransactionReference : (object)DBNull.Value), 128);
                // CtfNsu is passed as is, without DBNull mapping, just as in RegisterTransaction.
                cmd.AddInputParameter("P_CTFNSU", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, transaction.CtfNsu, 128);
                cmd.AddInputParameter("P_REFUNDEDCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, (transaction.RefundedCents != null ? transaction.RefundedCents : (object)DBNull.Value), 38);
                // Unlike the insert, OrderStatusId is sent exactly as it is. For example, 0 stays
                // 0 here, while RegisterTransaction would send 1.
                cmd.AddInputParameter("P_ORDERSTATUSID", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, transaction.OrderStatusId, 38);
                // Every update sent from this class passes 1 for P_ISLOCKED.
                cmd.AddInputParameter("P_ISLOCKED", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, 1, 1);
                // Nothing is read back except the result code, so the passed transaction object is
                // not changed by this method.
                cmd.ExecuteNonQuery();
                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
        }

        /// <summary>
        /// Method to UpdateStatus from a transaction entity.
        /// </summary>
        /// <param name="transaction">transaction object to be updated.</param>
        public void UpdateStatus(Transaction transaction)
        {

            // This uses the same procedure as UpdateTransaction but sends DBNull.Value for most
            // fields. Only the sale transaction id, transaction key, captured date, transaction
            // status, success flag, transaction identifier, order status and the lock value carry
            // data. How the procedure treats those NULLs decides whether stored values are kept or
            // cleared.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_TRANSACTIONS_UPD", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(22001);
                cmd.AddDefaultParameters();
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, transaction.SaleTransactionId, 128);
                cmd.AddInputParameter("P_TRANSACTIONKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.TransactionKey != null ? transaction.TransactionKey : (Object)DBNull.Value), 128);
                cmd.AddInputParameter("P_AQUIRERMESSAGE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 400);
                cmd.AddInputParameter("P_AQUIRERNAME", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 100);
                cmd.AddInputParameter("P_AQUIRERRETURNCODE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 128);
                cmd.AddInputParameter("P_AFFILIATIONCODE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 128);
                // The amount is always sent as NULL here, whatever value the transaction object
                // holds.
                cmd.AddInputParameter("P_AMMOUNTINCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, DBNull.Value, 38);
                cmd.AddInputParameter("P_AUTHORIZATIONCODE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 128);
                cmd.AddInputParameter("P_AUTHAMMOUNTINCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, DBNull.Value, 38);
                cmd.AddInputParameter("P_CAPTRDAMMOUNTINCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, DBNull.Value, 38);
                // The cast to object lets a null CapturedDate fall back to DBNull.Value.
                cmd.AddInputParameter("P_CAPTUREDDATE", Oracle.ManagedDataAccess.Client.OracleDbType.Date, ((object)transaction.CapturedDate ?? DBNull.Value));
                cmd.AddInputParameter("P_CREDITCARDBRAND", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 80);
                cmd.AddInputParameter("P_ISEXPIRED", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, DBNull.Value, 1);
                cmd.AddInputParameter("P_MASKEDCREDITCARD", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 25);
                cmd.AddInputParameter("P_OPERATIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, DBNull.Value, 38);
                // TransactionStatusId is sent as is. Together with Success and OrderStatusId, it
                // is the status data this method exists to send.
                cmd.AddInputParameter("P_TRANSACTIONSTATUSID", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, transaction.TransactionStatusId, 38);
                cmd.AddInputParameter("P_PAYMENTMETHODNAME", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 255);
                // Success is always sent as 0 or 1 and never as NULL, so a default false on the
                // entity is written as 0.
                cmd.AddInputParameter("P_SUCCESS", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, (transaction.Success ? 1 : 0), 1);
                cmd.AddInputParameter("P_TRANSACTIONIDENTIF", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (transaction.TransactionIdentifier != null ? transaction.TransactionIdentifier : (Object)DBNull.Value), 255);
                cmd.AddInputParameter("P_AQUIRERTRANSKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 128);
                cmd.AddInputParameter("P_TRANSACTIONREFERENCE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 128);
                cmd.AddInputParameter("P_CTFNSU", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, DBNull.Value, 128);
                cmd.AddInputParameter("P_REFUNDEDCENTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, DBNull.Value, 38);
                // OrderStatusId is sent as is, with none of the zero-to-1 replacement that the
                // insert uses.
                cmd.AddInputParameter("P_ORDERSTATUSID", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, transaction.OrderStatusId, 38);
                // The same fixed 1 for P_ISLOCKED is sent as in UpdateTransaction.
                cmd.AddInputParameter("P_ISLOCKED", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, 1, 1);
                cmd.ExecuteNonQuery();
                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
        }

        /// <summary>
        /// Updates the payment status by transaction id.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="pIsPaid"></param>
        /// <returns></returns>
        public bool UpdatePaymentStatusByTransactionId(string transactionId, bool pIsPaid)
        {
            // The method returns true only when P_RESULT is 0. Any other result code throws, so a
            // caller never receives false from this method.
            bool result;
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_UPDATESTATUSBYTRID", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(21001);
                cmd.AddDefaultParameters();
                // The transaction id is bound as a Varchar2 string of up to 128 characters, not as
                // a number.
                cmd.AddInputParameter("P_TRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, transactionId, 128);
                // The paid flag is bound as Int16 and sent as 1 or 0. For example, pIsPaid set to
                // false sends 0.
                cmd.AddInputParameter("P_ISPAID", Oracle.ManagedDataAccess.Client.OracleDbType.Int16, (pIsPaid ? 1 : 0), 1);

                // The status change runs here, before the result code that decides between
                // returning true and throwing is read.
                cmd.ExecuteNonQuery();
                int errorCode = cmd.GetParameterValue<int>("P_RESULT");
                if (errorCode != 0)
                {
                    result = false;
                    // The exception leaves the method before the return, so the false assigned
                    // just above is never seen by the caller.
                    throw new DataAccessException(errorCode, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }

                result = true;
            }
            return result;
        }

        /// <summary>
        /// Gets the payments of an order key.
        /// </summary>
        /// <param name="orderKey"></param>
        /// <returns></returns>
        public IList<Transaction> GetPaymentByTransactionInformation(string orderKey)
        {
            // Unlike GetTransactionByOrderKey, this calls PRC_TRANSACTIONS_GETBYORDERKEY and
            // returns every matching row, not just the first.
            IList<Transaction> result;
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_TRANSACTIONS_GETBYORDERKEY", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                // The order key is bound with a size of 38, while RegisterTransaction uses 128 for
                // P_ORDERKEY.
                cmd.AddInputParameter("P_ORDERKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, orderKey, 38);

                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);

                // The list may be empty when the procedure succeeds with no match. It is returned
                // as IList, so callers can index into it.
                result = cmd.GetData<Transaction>();

                int vResult = cmd.GetParameterValue<int>("P_RESULT");
                if (vResult != 0)
                {
                    throw new DataAccessException(vResult, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first transaction found for the id, or null when the cursor is empty.
        /// </summary>
        public Transaction GetPaymentByTransactionId(string transactionId)
        {
            // This starts as null, so an empty cursor returns null instead of throwing.
            Transaction result = null;
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_GETPAYMENTBYTRANSACTION", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(21001);
                cmd.AddDefaultParameters();
                cmd.AddInputParameter("P_TRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, transactionId, 128);

                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);

                // Only the first row is kept. If the procedure returns two rows for one id, the
                // second one is dropped silently.
                result = cmd.GetData<Transaction>().FirstOrDefault();

                int vResult = cmd.GetParameterValue<int>("P_RESULT");
                if (vResult != 0)
                {
                    throw new DataAccessException(vResult, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the user id of a client NSU.
        /// </summary>
        /// <param name="saleClientId"></param>
        /// <param name="clientNsu"></param>
        /// <returns></returns>
        public string GetUSerIdByClientNsu(string saleClientId, string clientNsu)
        {
            // Unlike most reads in this class, the user id comes back through a Varchar2 output
            // parameter rather than a cursor.
            string result;
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_USERS_GETBYCLIENTNSU", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                // The value passed as saleClientId is bound to the P_SALECLIENTKEY parameter.
                cmd.AddInputParameter("P_SALECLIENTKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, saleClientId, 128);
                cmd.AddInputParameter("P_CLIENTNSU", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, clientNsu, 128);
                cmd.AddOutputParameter("P_USERUID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, 128);

                // ExecuteNonQuery has to run before P_RESULT and P_USERUID can be read.
                cmd.ExecuteNonQuery();
                int vResult = cmd.GetParameterValue<int>("P_RESULT");
                if (vResult != 0)
                {
                    throw new DataAccessException(vResult, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
                // P_USERUID is read only after a zero result. On failure the exception leaves
                // result unassigned and unreturned.
                result = cmd.GetParameterValue<string>("P_USERUID");
            }
            return result;
        }

        /// <summary>
        /// TransactionExists
        /// </summary>
        /// <param name="clientOrderId"></param>
        /// <param name="saleClientId"></param>
        /// <returns></returns>
        public bool TransactionExists(string clientOrderId, long saleClientId)
        {
            // The return statement sits inside the using block, and the command is still disposed
            // when the method returns.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_TRANSACTIONS_EXISTS", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                // The long client id is bound as Int32, so it has to fit in that range.
                cmd.AddInputParameter("P_SALECLIENTID", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, saleClientId, 38);
                cmd.AddInputParameter("P_CLIENTORDERID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, clientOrderId, 128);
                // P_EXISTS is an Int32 output parameter. Only a value of 1 or more makes the
                // method return true, so 0 or a negative value returns false.
                cmd.AddOutputParameter("P_EXISTS", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, 38);

                cmd.ExecuteNonQuery();
                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
                // Any count of 1 or more counts as existing. For example, 2 duplicates still give
                // true.
                return (cmd.GetParameterValue<int>("P_EXISTS") >= 1);
            }
        }

        /// <summary>
        /// Get Admin Payments
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="commaDelimitedSelectedOperations"></param>
        /// <param name="commaDelimitedSelectedTransactionStatus"></param>
        /// <param name="commaDelimitedSelectedOrderStatus"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <param name="totalCount"></param>
        /// <param name="saleTransactionId"></param>
        /// <param name="userExternalId"></param>
        /// <param name="saleClientKey"></param>
        /// <returns></returns>
        public IEnumerable<CompleteTransaction> GetAdminPayments(DateTime startDate, DateTime endDate, string commaDelimitedSelectedOperations, string commaDelimitedSelectedTransactionStatus, string commaDelimitedSelectedOrderStatus, int pageSize, int pageNumber, out int totalCount, string saleTransactionId = null, string userExternalId = null, string saleClientKey = null)
        {
            IList<CompleteTransaction> result;
            // Admin search with paging. Rows come back through the cursor, and the total match
            // count comes back through P_TOTAL_COUNT.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_ADMIN_TRANSACTIONS_GET", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                // Here P_CURSOR is added before the inputs, while GetPayments adds it after them.
                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);
                // Both dates are bound as Date values with a size of 20 and are always sent, so
                // the date range is never left open.
                cmd.AddInputParameter("P_DATESTART", Oracle.ManagedDataAccess.Client.OracleDbType.Date, startDate, 20);
                cmd.AddInputParameter("P_DATEEND", Oracle.ManagedDataAccess.Client.OracleDbType.Date, endDate, 20);
                // A null list means no filter on that column. Otherwise the values are passed as
                // one comma-delimited string, for example "1,3,5".
                cmd.AddInputParameter("P_OPERATIONS", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (commaDelimitedSelectedOperations != null ? commaDelimitedSelectedOperations: (object)DBNull.Value), 2000);
                cmd.AddInputParameter("P_TRANSACTIONSTATUS", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (commaDelimitedSelectedTransactionStatus != null ? commaDelimitedSelectedTransactionStatus : (object)DBNull.Value), 2000);
                cmd.AddInputParameter("P_ORDERSTATUS", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (commaDelimitedSelectedOrderStatus != null ? commaDelimitedSelectedOrderStatus : (object)DBNull.Value), 2000);
                // The three key filters follow the same rule as the lists: null means the filter
                // is sent as NULL.
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (saleTransactionId != null ? saleTransactionId : (object)DBNull.Value), 128);
                cmd.AddInputParameter("P_USERUID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (userExternalId != null ? userExternalId : (object)DBNull.Value), 128);
                cmd.AddInputParameter("P_SALECLIENTKEY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (saleClientKey != null ? saleClientKey : (object)DBNull.Value), 128);
                // pageSize and pageNumber go to the procedure unchecked. Zero or negative values
                // are sent as they are, and paging is left to the procedure.
                cmd.AddInputParameter("P_PAGE_SIZE", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, pageSize, 38);
                cmd.AddInputParameter("P_PAGE_NUMBER", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, pageNumber, 38);
                // P_TOTAL_COUNT is filled by the procedure and is read back after the cursor,
                // through the out parameter totalCount.
                cmd.AddOutputParameter("P_TOTAL_COUNT", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, 38);

                // The rows of the requested page are read before any parameter is checked.
                result = cmd.GetData<CompleteTransaction>();

                 // totalCount is read before the result check because an out parameter must be
                 // assigned on every path that returns normally.
                 totalCount = cmd.GetParameterValue<Int32>("P_TOTAL_COUNT");
                int vResult = cmd.GetParameterValue<int>("P_RESULT");
                if (vResult != 0)
                {
                    throw new DataAccessException(vResult, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
            // The IList is returned as IEnumerable<CompleteTransaction>. totalCount is already set
            // by this point.
            return result;

        }



        /// <summary>
        /// Get Payment Histories
        /// </summary>
        /// <param name="saleTransactionId"></param>
        /// <returns></returns>
        public IEnumerable<CompleteTransaction> GetPaymentHistories(string saleTransactionId)
        {
            IList<CompleteTransaction> result;
            // This reads CompleteTransaction rows for one sale transaction id from the history
            // procedure, with no paging and no count.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_ADMIN_TRANSACTIONHISTS_GET", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);
                // The sale transaction id is bound directly, with no DBNull mapping.
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, saleTransactionId, 128);

                // Every history row is read into the list in the order the cursor returns them.
                result = cmd.GetData<CompleteTransaction>();

                int vResult = cmd.GetParameterValue<int>("P_RESULT");
                if (vResult != 0)
                {
                    throw new DataAccessException(vResult, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
            return result;

        }

        /// <summary>
        /// GetTransactionError
        /// </summary>
        /// <param name="saleTransactionId"></param>
        /// <param name="saleClientId"></param>
        /// <param name="clientOrderId"></param>
        /// <returns></returns>
        public Error GetTransactionError(string saleTransactionId = null, string saleClientId = null, string clientOrderId = null)
        {
            // The Error is created before the query runs, and every item is added to its
            // ErrorItems list in cursor order.
            Error error = new Error();
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_ADMIN_TRANSERRORS_GET", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);
                // All three filters are optional. Each null is sent as DBNull.Value, so calling
                // with no arguments sends three NULLs.
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (saleTransactionId != null ? saleTransactionId : (object)DBNull.Value), 128);
                cmd.AddInputParameter("P_SALECLIENTID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (saleClientId != null ? saleClientId : (object)DBNull.Value), 128);
                cmd.AddInputParameter("P_CLIENTORDERID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (clientOrderId != null ? clientOrderId : (object)DBNull.Value), 128);

                // This is the only method that reads the cursor by hand through ExecuteReader
                // instead of GetData. That is how one header and many items can be built from flat
                // rows.
                using (IDataReader reader = cmd.ExecuteReader())
                {
                    // The result code is checked before any row is read. When it is non-zero the
                    // reader is closed first and the error is thrown after.
                    int result = cmd.GetParameterValue<int>("P_RESULT");
                    if (result != 0)
                    {
                        // The reader is closed and disposed here, and the using statement disposes
                        // it again on the way out.
                        reader.Close();
                        reader.Dispose();

                        throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                    }
                    // With no rows, the returned Error keeps its default header values and has no
                    // items.
                    while (reader.Read())
                    {
                        // The header fields are overwritten on every row, so the last row's values
                        // are the ones kept.
                        error.Id = Convert.ToInt64(reader["ERRORID"]);
                        // TransactionId and Category are overwritten on each row. For example, if
                        // the rows carry ERRORID 5 and then 6, the result has Id 6, but ErrorItems
                        // still holds the items of both rows.
                        error.TransactionId = Convert.ToInt64(reader["TRANSACTIONID"]);
                        error.Category = reader["ERRORCATEGORY"].ToString();

                        ErrorItem item = new ErrorItem();
                        // ERRORITEMID is converted with Convert.ToInt64, which throws on a NULL
                        // column value.
                        item.Id = Convert.ToInt64(reader["ERRORITEMID"]);
                        item.Description = reader["DESCRIPTION"].ToString();
                        // ERRORCODE is read as Int32, even though RegisterTransactionErrorDetail
                        // binds it as Int64. A stored code outside the Int32 range would throw
                        // here.
                        item.ErrorCode = Convert.ToInt32(reader["ERRORCODE"]);
                        // ToString on a NULL column value gives an empty string, not null, for
                        // ERRORFIELD, DESCRIPTION and SEVERITY.
                        item.ErrorField = reader["ERRORFIELD"].ToString();
                        item.Severity = reader["SEVERITY"].ToString();
                        // Convert.ToDateTime throws if REGDATE is NULL. The same applies to the
                        // numeric conversions above.
                        item.RegistrationDate = Convert.ToDateTime(reader["REGDATE"]);

                        // One item is added per row, so the number of rows equals
                        // ErrorItems.Count.
                        error.ErrorItems.Add(item);
                    }
                    // After this explicit close, the using block's Dispose runs as well.
                    reader.Close();
                    reader.Dispose();
                }

                // The error is returned from inside the outer using block, and the command is
                // disposed on the way out.
                return error;
            }
        }

        /// <summary>
        /// GetTransactionAnalyses
        /// </summary>
        /// <param name="saleTransactionId"></param>
        /// <returns></returns>
        public IEnumerable<AntiFraudAnalysis> GetTransactionAnalyses(string saleTransactionId)
        {
            IList<AntiFraudAnalysis> antiFraudAnalysis;
            // This method lists the stored analyses for a sale transaction, the same kind that
            // AddOrUpdateAntiFraud writes.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_ADMIN_FRAUDANALYSIS_GET", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);
                // The sale transaction id is bound directly, without the DBNull mapping used in
                // other reads.
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, saleTransactionId, 128);

                // The list may be empty. It is returned as IEnumerable after the result check
                // passes.
                antiFraudAnalysis = cmd.GetData<AntiFraudAnalysis>();

                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
            return antiFraudAnalysis;
        }

        /// <summary>
        /// Obter uma transacao pelo saleTransactionId
        /// </summary>
        /// <param name="saleTransactionId"></param>
        /// <returns></returns>
        public Transaction GetPayment(string saleTransactionId)
        {
            IList<Transaction> transactions;
            // This is plain SQL text rather than a stored procedure, so no version or default
            // parameters are added and no P_RESULT is checked. The id is bound to
            // :P_SALETRANSACTIONID instead of being pasted into the text.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "SELECT * FROM CPS_TRANSACTIONS WHERE SALETRANSACTIONID = :P_SALETRANSACTIONID", CommandType.Text))
            {
                // A null id is sent as NULL. In SQL, the comparison "= NULL" matches no row, so
                // the method then returns null.
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, (saleTransactionId != null ? saleTransactionId : (object)DBNull.Value), 128);
                // GetData reads every row of CPS_TRANSACTIONS with that id, with all columns
                // selected by *.
                transactions = cmd.GetData<Transaction>();
            }
            // SingleOrDefault returns null when nothing matches and throws
            // InvalidOperationException if more than one row shares the sale transaction id.
            return transactions.SingleOrDefault();
        }

        /// <summary>
        /// Inserts one error item under the ErrorId already set on it and writes back the generated
        /// item key.
        /// </summary>
        private void RegisterTransactionErrorDetail(ErrorItem errorItem)
        {
            // Each item gets its own command, which is created and disposed within this call.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_ERRORITEMS_ADD", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(17001);
                cmd.AddDefaultParameters();
                // ErrorId must already hold the header key. RegisterTransactionError sets it just
                // before calling this method.
                cmd.AddInputParameter("P_ERRORID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, errorItem.ErrorId, 38);
                cmd.AddInputParameter("P_DESCRIPTION", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, errorItem.Description, 255);
                // ErrorCode is bound as Int64 here, while GetTransactionError reads it back as
                // Int32.
                cmd.AddInputParameter("P_ERRORCODE", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, errorItem.ErrorCode, 38);
                cmd.AddInputParameter("P_ERRORFIELD", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, errorItem.ErrorField, 200);
                cmd.AddInputParameter("P_SEVERITY", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, errorItem.Severity, 100);
                // P_ERRORITEMID carries back the generated item key.
                cmd.AddOutputParameter("P_ERRORITEMID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, 38);

                cmd.ExecuteNonQuery();
                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
                // Id is set only after a zero result, so a failed item keeps its previous Id.
                errorItem.Id = cmd.GetParameterValue<Int64>("P_ERRORITEMID");
            }
        }

        /// <summary>
        /// Returns the SaleTransactionId of the transaction found for the id. A matching row is
        /// required, because the result is dereferenced without a null check.
        /// </summary>
        public  object GetExternalReference(string transactionId)
        {
            Transaction result = null;
            // This reads rows through the cursor but keeps only the SaleTransactionId of the first
            // one.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_GET_EXTERNALREFERENCE", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(21001);
                cmd.AddDefaultParameters();
                // The transaction id is bound as a Varchar2 string with a size of 128.
                cmd.AddInputParameter("P_TRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, transactionId, 128);

                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);

                // FirstOrDefault yields null for an empty cursor, and that null reaches the return
                // below.
                result = cmd.GetData<Transaction>().FirstOrDefault();

                int vResult = cmd.GetParameterValue<int>("P_RESULT");
                if (vResult != 0)
                {
                    throw new DataAccessException(vResult, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
            return result.SaleTransactionId;
        }

        /// <summary>
        /// UpdatePaymentStatusByReferenceId
        /// </summary>
        /// <param name="referenceId"></param>
        /// <param name="pIsPaid"></param>
        /// <returns></returns>
        public bool UpdatePaymentStatusByReferenceId(string referenceId, bool pIsPaid)
        {
            bool result;
            // This mirrors UpdatePaymentStatusByTransactionId but finds the row by sale
            // transaction id through PRC_UPDATESTATUSBYREF. It returns true on success and throws
            // otherwise.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_UPDATESTATUSBYREF", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(21001);
                cmd.AddDefaultParameters();
                // referenceId is sent as P_SALETRANSACTIONID, bound as Varchar2 with a size of
                // 128.
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, referenceId, 128);
                // The paid flag is sent as Int16: 1 for true and 0 for false.
                cmd.AddInputParameter("P_ISPAID", Oracle.ManagedDataAccess.Client.OracleDbType.Int16, (pIsPaid ? 1 : 0), 1);

                cmd.ExecuteNonQuery();
                int errorCode = cmd.GetParameterValue<int>("P_RESULT");
                if (errorCode != 0)
                {
                    result = false;
                    throw new DataAccessException(errorCode, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }

                // This line is reached only when errorCode is 0, so the method never returns
                // false.
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Returns the internal Id of the transaction found for the external reference, boxed as
        /// object. A matching row is required, because the result is dereferenced without a null
        /// check.
        /// </summary>
        public object GetTransactionByReference(string pExternalReference)
        {
            Transaction result = null;
            // This is the reverse of GetExternalReference: the external reference goes in, and the
            // internal Id comes out.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_GET_TRANSACTIONIDBYREF", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(21001);
                cmd.AddDefaultParameters();
                cmd.AddInputParameter("P_SALETRANSACTIONID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, pExternalReference, 128);

                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);

                // Only the first row is used. If no row matches, result stays null.
                result = cmd.GetData<Transaction>().FirstOrDefault();

                int vResult = cmd.GetParameterValue<int>("P_RESULT");
                if (vResult != 0)
                {
                    throw new DataAccessException(vResult, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
            return result.Id;
        }

        /// <summary>
        /// Generate Report
        /// </summary>
        /// <param name="InitDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="saleClientId"></param>
        /// <returns></returns>
        public IEnumerable<Transaction> GenerateReport(string InitDate, string EndDate, long saleClientId)
        {
            IList<Transaction> transactions = new List<Transaction>();
            // The report rows come from PRC_GENERATETRANSACTION_REPORTS, filtered by a date range
            // and a sale client.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_GENERATETRANSACTION_REPORTS", CommandType.StoredProcedure))
            {
                // 21000 is passed here, while the neighbouring methods pass 21001.
                cmd.AddVersionParameters(21000);
                cmd.AddDefaultParameters();
                // The dates are bound as Varchar2 strings, not as Date values, so their text is
                // passed to the procedure unchanged and without a size.
                cmd.AddInputParameter("P_INITDATE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, InitDate);
                cmd.AddInputParameter("P_ENDDATE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, EndDate);
                // Unlike TransactionExists, this method binds the sale client id as Int64, so the
                // full long range is passed.
                cmd.AddInputParameter("P_SALECLIENTID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, saleClientId);
                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);

                // This replaces the initial empty list. On success, the returned list is the one
                // GetData produced.
                transactions = cmd.GetData<Transaction>();

                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
            return transactions;
        }
        #endregion

        #region Logs

        /// <summary>
        /// Stores a request log and returns the generated log key.
        /// </summary>
        public Int64 SaveLogs(string pFullMessage, int pRequirerType, long pConsumerId, long pApplicantId)
        {
            long result;
            // This inserts one log row and returns its generated key, read only after a zero
            // result.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_SAVELOGS", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(22001);
                cmd.AddDefaultParameters();
                // The message is bound with no size argument and no null mapping, as are the other
                // log inputs.
                cmd.AddInputParameter("P_FULLMESSAGE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, pFullMessage);
                cmd.AddInputParameter("P_REQUIRERTYPE", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, pRequirerType);
                cmd.AddInputParameter("P_CONSUMERID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, pConsumerId);
                cmd.AddInputParameter("P_APCID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, pApplicantId);
                // The registration time is the application server's local clock, not the database
                // clock.
                cmd.AddInputParameter("P_REG_DATE", Oracle.ManagedDataAccess.Client.OracleDbType.Date, DateTime.Now);
                // P_LOGID is added without a size, unlike most other Int64 outputs in this class,
                // which pass 38.
                cmd.AddOutputParameter("P_LOGID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64);

                cmd.ExecuteNonQuery();
                int retorno = cmd.GetParameterValue<int>("P_RESULT");
                if (retorno != 0)
                {
                    throw new DataAccessException(retorno, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
                // The key is read only after a zero result, so a failed insert throws and never
                // returns a key.
                result = cmd.GetParameterValue<Int64>("P_LOGID");
            }
            return result;
        }

        /// <summary>
        /// Updates a request log. Unlike the other writes in this class, a non-zero result code is
        /// returned as false rather than thrown.
        /// </summary>
        public bool UpdLogs(string pFullMessage, int pRequirerType, long pAcquirerId, long pApplicantId)
        {
            // This updates a log through PRC_UPDLOGS. No key is sent to pick the row other than
            // the values bound below.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_UPDLOGS", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(22001);
                cmd.AddDefaultParameters();
                cmd.AddInputParameter("P_FULLMESSAGE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, pFullMessage);
                cmd.AddInputParameter("P_REQUIRERTYPE", Oracle.ManagedDataAccess.Client.OracleDbType.Int32, pRequirerType);
                // This method sends P_AQRID from pAcquirerId, whereas SaveLogs sends P_CONSUMERID.
                // The two procedures take different parameter sets.
                cmd.AddInputParameter("P_AQRID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, pAcquirerId);
                cmd.AddInputParameter("P_APCID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, pApplicantId);
                // An exception raised by ExecuteNonQuery itself still propagates. Only a non-zero
                // P_RESULT becomes false.
                cmd.ExecuteNonQuery();
                int retorno = cmd.GetParameterValue<int>("P_RESULT");

                // P_RESULT_MSG is not read, so the reason for a false result is lost to the
                // caller.
                if (retorno != 0) { return false; }

                return true;
            }
        }


        
        #endregion

        #region Tratamento de erro
        /// <summary>
        /// Records a payment whose capture failed, together with the API error response, so that it
        /// can be listed and looked up later.
        /// </summary>
        public void InsNotCapturedTransaction(string pRequestId, string pApiErrorResponse, long pPaymentInfoId, long pUserId, long pAmount)
        {
            // This inserts a not-captured record through INS_NOTCAPTUREDTRAN. No key is read back,
            // so the request id is the handle that GetPaymentErrorData later uses.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "INS_NOTCAPTUREDTRAN", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(22001);
                cmd.AddDefaultParameters();
                // The request id is bound without null mapping or a size argument.
                cmd.AddInputParameter("P_REQUESTID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, pRequestId);
                // The registration time comes from the application server's local clock.
                cmd.AddInputParameter("P_REGDATE", Oracle.ManagedDataAccess.Client.OracleDbType.Date, DateTime.Now);
                cmd.AddInputParameter("P_PAYMENTINFOID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, pPaymentInfoId);
                // The raw API error response is stored as Varchar2, with no size argument.
                cmd.AddInputParameter("P_APIERRORRESPONSE", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, pApiErrorResponse);
                cmd.AddInputParameter("P_USERID", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, pUserId);
                // The amount is bound as Int64, and it is always sent.
                cmd.AddInputParameter("P_AMOUNT", Oracle.ManagedDataAccess.Client.OracleDbType.Int64, pAmount);

                cmd.ExecuteNonQuery();
                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }

            }
        }

        /// <summary>
        /// Updates the not-captured record of the given payment info.
        /// </summary>
        public void UpdNotCapturedTransaction(long pPaymentInfoId)
        {
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "UPD_NOTCAPTUREDTRAN", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(22001);
                cmd.AddDefaultParameters();
                // The long pPaymentInfoId is bound here as Varchar2, while
                // InsNotCapturedTransaction binds the same value as Int64.
                cmd.AddInputParameter("P_PAYMENTINFOID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, pPaymentInfoId);

                cmd.ExecuteNonQuery();
                // Nothing other than the result code is read, and a non-zero value throws.
                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }

            }
        }

        /// <summary>
        /// Lists every not-captured payment as an array. The array is empty when there are none.
        /// </summary>
        public Array ViewNotCapturedTransaction()
        {
            // This list is replaced by the result of GetData. Because the variable is typed as
            // List, GetData must return a List here.
            List<RequestItems> requestItems = new List<RequestItems>();
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "GET_NOTCAPTUREDTRAN", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(22001);
                cmd.AddDefaultParameters();
                // This is the only parameter added after the defaults. The procedure takes no
                // filter, so it lists every not-captured record.
                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);

                // Here ExecuteNonQuery runs before GetData, unlike every other cursor read in this
                // class, which calls GetData alone.
                cmd.ExecuteNonQuery();
                requestItems = cmd.GetData<RequestItems>();

                int result = cmd.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
            // The list is copied into a RequestItems[] and returned as System.Array, so a caller
            // must cast it to get typed elements.
            return requestItems.ToArray();
        }
        /// <summary>
        /// Returns the first not-captured record for the request id, or null when there is none.
        /// </summary>
        public RequestItems GetPaymentErrorData(string RequestId)
        {
            RequestItems result;
            // This reads the stored data for one request id, the same id that
            // InsNotCapturedTransaction wrote.
            using (BaseCommand cmd = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "GET_NOTCAPTUREDTRANDATA", CommandType.StoredProcedure))
            {
                cmd.AddVersionParameters(22001);
                cmd.AddDefaultParameters();
                // The request id is bound without null mapping or a size argument.
                cmd.AddInputParameter("P_REQUESTID", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, RequestId);
                cmd.AddOutputParameter("P_CURSOR", Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);

                // Only the first row is kept. With no row, result is null, and null is returned
                // after the result check.
                result = cmd.GetData<RequestItems>().FirstOrDefault();

                int vResult = cmd.GetParameterValue<int>("P_RESULT");
                if (vResult != 0)
                {
                    throw new DataAccessException(vResult, cmd.GetParameterValue("P_RESULT_MSG").ToString());
                }

            }
            return result;
    #endregion
        }
    }
}
