/*
 * Describes a stored transaction: sale and client order ids, OrderKey, CtfNsu, amount in whole
 * cents, brand, masked card number, acquirer message, status id, success flag and registration
 * date.
 */
using System;

namespace Norvorio.Payment.WebServices.Models
{
    public class TransactionModel
    {
        public string SaleTransactionId { get; set; }

        public string ClientOrderId { get; set; }

        public string OrderKey { get; set; }

        public string CtfNsu { get; set; }

        public int AmmountInCents { get; set; }

        public string CreditCardBrand { get; set; }

        public string MaskedCreditCardNumber { get; set; }

        public string AquirerMessage { get; set; }

        public int TransactionStatusId { get; set; }

        public bool Success { get; set; }

        public DateTime RegistrationDate { get; set; }
    }
}
