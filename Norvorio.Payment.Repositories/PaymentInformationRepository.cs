/*
 * Reads and writes stored payment cards and instant-buy keys through Oracle stored procedures, one
 * procedure per public method. Each method opens its own BaseCommand with the PAYMENTSDB
 * connection string, adds the version and default parameters, binds its own inputs and outputs,
 * and runs the procedure. It then reads P_RESULT and throws DataAccessException carrying
 * P_RESULT_MSG when that value is not zero. No state is shared between calls. Include writes the
 * database Id back into the entity, and Update and the instant-buy methods send that Id as
 * P_PAYMENTINFOID.
 */
namespace Norvorio.Payment.Repositories
{	using System;
	using System.Collections.Generic;
	using System.Configuration;
	using System.Data;
	using Oracle.ManagedDataAccess.Client;
	using DataAccess;
	using Entities;
	using Interfaces;
	
	/// <summary>
	/// Holds no fields, so each call builds its own command and connection inside a using block and
	/// one instance can serve any number of calls.
	/// </summary>
	public class PaymentInformationRepository : IPaymentInformationRepository
	{
		/// <summary>
		/// This Stored Procedure return all user PaymentInfomations.
		/// </summary>
		/// <param name="userExternalId">User External Id (not null).</param>
        /// <param name="instantBuyKey">Instant Buy Key (nullable).</param>
		public IEnumerable<PaymentInfomation> GetPaymentInfomations(string userExternalId, string instantBuyKey = null)
		{
			// Declared outside the using block so the list can be returned after the command is
			// disposed. The status check runs before the return, so a failing call returns
			// nothing.
			IEnumerable<PaymentInfomation> returnValue;
		    // The PAYMENTSDB entry is looked up on every call. If configuration has no such entry,
		    // the indexer gives null and reading ConnectionString throws NullReferenceException
		    // before any database work.
		    using (BaseCommand command = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_PAYMENTINFOS_GET", CommandType.StoredProcedure))
		    {
		        command.AddVersionParameters(17001);
		        command.AddDefaultParameters();

		        // The rows come back through this ref cursor output rather than as a plain result
		        // set.
		        command.AddOutputParameter("P_CURSOR", OracleDbType.RefCursor);
		        command.AddInputParameter("P_USERUID", OracleDbType.Varchar2, userExternalId, 128);
                // A null key becomes DBNull.Value so the procedure gets SQL NULL. For example,
                // calling with only userExternalId sends NULL here. The cast to object is needed
                // because both branches of the conditional must have one type.
                command.AddInputParameter("P_INSTANTBUYKEY", OracleDbType.Varchar2, instantBuyKey == null ? DBNull.Value : (object)instantBuyKey, 128);
		        
                returnValue = command.GetData<PaymentInfomation>();

		        // P_RESULT is only meaningful after the procedure has run. Zero means success, and
		        // any other code is raised together with the text in P_RESULT_MSG.
		        int result = command.GetParameterValue<int>("P_RESULT");
		        if (result != 0)
		        {
		            throw new DataAccessException(result, command.GetParameterValue("P_RESULT_MSG").ToString());
		        }
		    }
		    return returnValue;
		}
		
		/// <summary>
		/// This Stored Procedure creates a new payment record on the table PAYMENTINFOS.		
		/// Update the entity Id after insert with the return parameter.
		/// </summary>
		/// <param name="userExternalId">User External Id (nullable).</param>
		/// <param name="paymentInfomation">Payment Infomation (not null).</param>
		public void Include(string userExternalId, PaymentInfomation paymentInfomation)
		{
		    using (var command = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_PAYMENTINFOS_ADD", CommandType.StoredProcedure))
		    {
		        command.AddVersionParameters(21004);
		        command.AddDefaultParameters();
                
		        command.AddInputParameter("P_USERUID", OracleDbType.Varchar2, userExternalId);
		        // The sizes 20, 255 and 100 are the Varchar2 lengths bound for these three fields.
		        // Update binds the same three fields with the same sizes.
		        command.AddInputParameter("P_MASKEDCARDNUMBER", OracleDbType.Varchar2, paymentInfomation.MaskedCreditCard, 20);
		        command.AddInputParameter("P_HOLDERNAME", OracleDbType.Varchar2, paymentInfomation.HolderName, 255);
		        command.AddInputParameter("P_CREDITCARDBRAND", OracleDbType.Varchar2, paymentInfomation.CreditCardBrand, 100);
                command.AddInputParameter("P_VALIDTHRU", OracleDbType.Date, paymentInfomation.ValidThru);
                // The boolean is sent as a number of size 1. For example, IsValid = true sends 1
                // and false sends 0.
                command.AddInputParameter("P_ISVALID", OracleDbType.Int32, paymentInfomation.IsValid ? 1 : 0, 1);
                command.AddInputParameter("P_VALIDATIONHASH", OracleDbType.Varchar2, paymentInfomation.EvaluationData);

                // The procedure fills these outputs with the new PAYMENTINFOS row id and the
                // user's id. Both are read only after the status check has passed.
                command.AddOutputParameter("P_PAYMENTINFOID", OracleDbType.Int64, 38);
		        command.AddOutputParameter("P_USERID", OracleDbType.Int64, 38);

		        // On insert only the card ciphertext comes from the entity, and a null value is
		        // sent as SQL NULL. The security code, key and cycle parameters below are always
		        // NULL here, while Update takes them from the entity.
		        command.AddInputParameter("P_CREDITCARDENCRYPTED", OracleDbType.Varchar2, paymentInfomation.CreditCardEncrypted == null ? DBNull.Value : (object)paymentInfomation.CreditCardEncrypted);
                command.AddInputParameter("P_SECURITYCODEENCRYPTED", OracleDbType.Varchar2, DBNull.Value);
		        command.AddInputParameter("P_ENCRYPTKEY", OracleDbType.Varchar2, DBNull.Value);
		        command.AddInputParameter("P_CYCLENUMBERS", OracleDbType.Int32, DBNull.Value);
                command.AddInputParameter("PM_CODE", OracleDbType.Int32, paymentInfomation.PMCode);
		        
                command.AddInputParameter("P_QRCODE_CONTENT", OracleDbType.Varchar2, paymentInfomation.QrCodeContent);
		      	command.AddInputParameter("P_QRCODE_IMG", OracleDbType.Varchar2, paymentInfomation.QrCodeImage);

                command.ExecuteNonQuery();

		        int result = command.GetParameterValue<int>("P_RESULT");
		        if (result != 0)
		        {
		            throw new DataAccessException(result, command.GetParameterValue("P_RESULT_MSG").ToString());
		        }

                // The entity changes only after a zero status. On failure it keeps its previous Id
                // and UserId, because the exception is thrown first.
                paymentInfomation.Id = command.GetParameterValue<long>("P_PAYMENTINFOID");
		        // When no external user id was given, P_USERID is not read and UserId keeps
		        // whatever value it already had.
		        if (userExternalId != null)
                    paymentInfomation.UserId = command.GetParameterValue<long>("P_USERID");
		    }
		}

        /// <summary>
        /// Add or update Instant Buy Key
        /// </summary>
        /// <param name="instantBuyKey">Instant Buy Key (not null).</param>
        /// <param name="user">User (not null).</param>
        /// <param name="address">Address (not null).</param>
        /// <param name="paymentInfomation">Payment Infomation (not null).</param>
        public void AddOrUpdateInstantBuyKey(string instantBuyKey, User user, Address address,
            PaymentInfomation paymentInfomation)
        {
            using (var command = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_INSTANTBUY_ADD", CommandType.StoredProcedure))
            {
                command.AddVersionParameters(19001);
                command.AddDefaultParameters();

                // These three ids tie the key to an existing user, address and payment record. For
                // the payment record this is the Id that Include set or GetPaymentInfomations
                // loaded.
                command.AddInputParameter("P_USERID", OracleDbType.Int64, user.Id, 38);
                command.AddInputParameter("P_ADDRESSID", OracleDbType.Int64, address.Id, 38);
                command.AddInputParameter("P_PAYMENTINFOID", OracleDbType.Int64, paymentInfomation.Id, 38);
                // The key uses the same Varchar2 size of 128 as the key filter in
                // GetPaymentInfomations and the key output in GetInstantBuyInformation.
                command.AddInputParameter("P_INSTANTBUYKEY", OracleDbType.Varchar2, instantBuyKey, 128);

                command.AddOutputParameter("P_INSTANTBUYID", OracleDbType.Int64, 38);

                // Nothing is returned to the caller. Success is known only because the status
                // check that follows does not throw.
                command.ExecuteNonQuery();

                int result = command.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, command.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
        }

        /// <summary>
        /// Get Instant Buy Key
        /// </summary>
        /// <param name="user">User (not null).</param>
        /// <param name="address">Address (not null).</param>
        /// <param name="paymentInformation">Payment Infomation (not null).</param>
        /// <returns>Instant Buy Key.</returns>
        public string GetInstantBuyInformation(User user, Address address, PaymentInfomation paymentInformation)
        {
            using (var command = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_INSTANTBUY_GET", CommandType.StoredProcedure))
            {
                command.AddVersionParameters(17001);
                command.AddDefaultParameters();

                // The lookup is by the three ids together, so the same user and card with a
                // different address can give a different key.
                command.AddInputParameter("P_USERID", OracleDbType.Int64, user.Id, 38);
                command.AddInputParameter("P_ADDRESSID", OracleDbType.Int64, address.Id, 38);
                command.AddInputParameter("P_PAYMENTINFOID", OracleDbType.Int64, paymentInformation.Id, 38);
                // The key is an output parameter rather than a cursor, so a single string is
                // expected back.
                command.AddOutputParameter("P_INSTANTBUYKEY", OracleDbType.Varchar2, 128);

                command.ExecuteNonQuery();

                int result = command.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, command.GetParameterValue("P_RESULT_MSG").ToString());
                }

                // The value is read inside the using block, before the command is disposed. The
                // string is whatever the procedure placed in P_INSTANTBUYKEY.
                return command.GetParameterValue<string>("P_INSTANTBUYKEY");
            }
        }

        /// <summary>
        /// Update payment.
        /// This Stored Procedure updates the payment record on the table PAYMENTINFOS.  
        /// </summary>
        /// <param name="paymentInformation">Payment Information (not null).</param>
        public void Update(PaymentInfomation paymentInformation)
        {
            using (var command = new BaseCommand(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString, "PRC_PAYMENTINFOS_UPD", CommandType.StoredProcedure))
            {
                command.AddVersionParameters(17001);
                command.AddDefaultParameters();

                // The fields match those that Include sends, so a record read, edited and passed
                // back keeps the same field limits.
                command.AddInputParameter("P_MASKEDCARDNUMBER", OracleDbType.Varchar2, paymentInformation.MaskedCreditCard, 20);
                command.AddInputParameter("P_HOLDERNAME", OracleDbType.Varchar2, paymentInformation.HolderName, 255);
                command.AddInputParameter("P_CREDITCARDBRAND", OracleDbType.Varchar2, paymentInformation.CreditCardBrand, 100);
                command.AddInputParameter("P_VALIDTHRU", OracleDbType.Date, paymentInformation.ValidThru);
                command.AddInputParameter("P_ISVALID", OracleDbType.Int32, paymentInformation.IsValid ? 1 : 0, 1);
                command.AddInputParameter("P_VALIDATIONHASH", OracleDbType.Varchar2, paymentInformation.EvaluationData);

                command.AddInputParameter("P_CREDITCARDENCRYPTED", OracleDbType.Varchar2, paymentInformation.CreditCardEncrypted == null ? DBNull.Value : (object)paymentInformation.CreditCardEncrypted);
                // Each null encrypted field becomes SQL NULL. For example, an entity with
                // SecurityCodeEncrypted = null sends NULL for P_SECURITYCODEENCRYPTED.
                command.AddInputParameter("P_SECURITYCODEENCRYPTED", OracleDbType.Varchar2, paymentInformation.SecurityCodeEncrypted == null ? DBNull.Value : (object)paymentInformation.SecurityCodeEncrypted);
                command.AddInputParameter("P_ENCRYPTKEY", OracleDbType.Varchar2, paymentInformation.EncryptKey == null ? DBNull.Value : (object)paymentInformation.EncryptKey);
                // CycleNumbers is passed as it is, with no null-to-DBNull conversion like the
                // encrypted fields above.
                command.AddInputParameter("P_CYCLENUMBERS", OracleDbType.Int32, paymentInformation.CycleNumbers);

                // No user id is sent, so the row is chosen only by this Id. It must be the value
                // set by Include or loaded from the database.
                command.AddInputParameter("P_PAYMENTINFOID", OracleDbType.Int64, paymentInformation.Id);

                command.ExecuteNonQuery();

                // A nonzero status throws, and because the method has no return value the
                // exception is the only sign of failure.
                int result = command.GetParameterValue<int>("P_RESULT");
                if (result != 0)
                {
                    throw new DataAccessException(result, command.GetParameterValue("P_RESULT_MSG").ToString());
                }
            }
        }

        /// <summary>
        /// Declared by the interface; nothing calls it.
        /// </summary>
        public void UpdateQRCode(string transactionId)
        {
            throw new NotImplementedException();
        }
    }
}
