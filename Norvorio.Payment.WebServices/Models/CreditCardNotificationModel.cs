/*
 * Binds the card part nested in NotificationModel.CreditCardTransaction. Amounts are whole cents,
 * so 1050 means 10.50, and the previous and current statuses come as plain strings side by side in
 * one message.
 */
using System;

namespace Norvorio.Payment.WebServices.Models
{
    public class CreditCardNotificationModel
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

        public string PreviousCreditCardTransactionStatus { get; set; }

        public string CreditCardTransactionStatus { get; set; }
    }
}
