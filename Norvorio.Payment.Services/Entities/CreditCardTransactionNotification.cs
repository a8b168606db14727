/*
 * Carries one card transaction's state change from a payment notification, nested in
 * TransactionNotification as CreditCardTransaction. Amounts are whole cents held in int, and the
 * previous and current statuses are kept as plain strings.
 */
using System;

namespace Norvorio.Payment.Services.Entities
{
    public class CreditCardTransactionNotification
    {
        public DateTime StatusChangedDate { get; set; }
        public string TransactionKey { get; set; }
        public string TransactionReference { get; set; }
        public string TransactionIdentifier { get; set; }
        public string UniqueSequentialNumber { get; set; }
        public int AmountInCents { get; set; }
        public string Acquirer { get; set; }
        public string CreditCardBrand { get; set; }
        public int AuthorizedAmountInCents { get; set; }
        public int CapturedAmountInCents { get; set; }
        public string AuthorizationCode { get; set; }
        /// <summary>
        /// Sits beside CreditCardTransactionStatus so both ends of the status change travel
        /// together.
        /// </summary>
        public string PreviousCreditCardTransactionStatus { get; set; }
        public string CreditCardTransactionStatus { get; set; }
    }
}
