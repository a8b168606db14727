/*
 * One report row: a numeric transaction id, its date, amount in cents and success.
 */
using System;

namespace Norvorio.Payment.WebServices.Models
{
    public class TransactionReportModel
    {
        public long TransactionId { get; set; }

        public DateTime RegistrationDate { get; set; }

        public int AmountInCents { get; set; }

        public bool Success { get; set; }
    }
}
