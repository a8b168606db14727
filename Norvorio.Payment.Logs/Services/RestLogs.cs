/*
 * Joins an ObjectModel's header and body into a single "Header: … | Body: …" string. A new
 * PaymentRepository is created on each call to save or update the log row. Any exception becomes 0
 * or false instead of being thrown. A separate helper masks part of a card number.
 */
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Repositories;
using System;

namespace Norvorio.Payment.Logs.Services
{
    public class RestLogs
    {
        public long saveLog(ObjectModel pRequestObj, int pRequirerType, long pConsumerId, long pApcId)
        {
            try
            {
                string msgRequest = "Header: " + pRequestObj.Header + " | Body: " + pRequestObj.Body;
                var paymentRepository = new PaymentRepository();

                return paymentRepository.SaveLogs(msgRequest, pRequirerType, pConsumerId, pApcId);
            }
            catch (Exception)
            { return 0; }
        }

        public Boolean updLog(ObjectModel pRequestObj, int pRequirerType, long pAqrId, long pApcId)
        {
            try
            {
                string msgRequest = "Header: " + pRequestObj.Header + " | Body: " + pRequestObj.Body;
                var paymentRepository = new PaymentRepository();

                return paymentRepository.UpdLogs(msgRequest, pRequirerType, pAqrId, pApcId);
            }
            catch (Exception)
            { return false; }
        }

        public class RequirerType
        {
            public const int Applicant = 1;
            public const int Acquirer = 2;
        }

        public string MaskCreditCardNumber(string creditCardNumber)
        {
            string result = string.Empty;

            for (int x = 0; x < creditCardNumber.Length; x++)
            {
                // Indices 7 through 10 become asterisks, so "4111111111111111" gives
                // "4111111****11111". Inputs shorter than eight characters come back unchanged.
                result += x > 6 && x <= 10 ? "*" : creditCardNumber[x].ToString();
            }

            return result;
        }

    }

}
