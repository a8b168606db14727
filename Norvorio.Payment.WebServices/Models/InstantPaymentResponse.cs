/*
 * Carries a payment result: client and sale ids, OrderKey, CtfNsu, status and payment mode codes
 * as ints, the registration date, and InstantBuyKeyChanged typed as a string, not a bool.
 */
using System;

namespace Norvorio.Payment.WebServices.Models
{
    public class InstantPaymentResponse
    {
        public string ClientOrderId { get; set; }

        public string SaleTransactionId { get; set; }

        public int TransactionStatusId { get; set; }

        public DateTime RegistrationDate { get; set; }

        public string OrderKey { get; set; }

        public string CtfNsu { get; set; }

        public string UserExternalId { get; set; }

        public string InstantBuyKey { get; set; }

        public string InstantBuyKeyChanged { get; set; }

        public int PaymentModeCode { get; set; }
    }
}
