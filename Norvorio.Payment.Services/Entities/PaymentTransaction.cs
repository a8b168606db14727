/*
 * Holds in one mutable object the inputs of a card or link payment and its result fields, such as
 * Succeeded, TransactionId, InstantBuyKey and PaymentUrl. Inputs include terminal, order id, card
 * data, 3-D Secure values and buyer details. IPaymentService overloads take and return it.
 */
using System;

namespace Norvorio.Payment.Services.Entities
{
    public class PaymentTransaction
    {
        public string TerminalId { get; set; }

        public string ClientOrderId { get; set; }

        /// <summary>
        /// Whole cents in an int, so the largest value is 2,147,483,647 cents.
        /// </summary>
        public int ValueInCents { get; set; }

        /// <summary>
        /// Stored as a long, so any leading zero of a card number is lost; MaskCreditCardNumber
        /// works on this type.
        /// </summary>
        public long CardNumber { get; set; }

        public DateTime ValidThru { get; set; }

        public string SecurityCode { get; set; }

        public string HolderName { get; set; }

        public string CreditCardBrand { get; set; }
        
        /// <summary>
        /// Cavv, Xid and Eci are the 3-D Secure values that one Include overload takes as separate
        /// arguments.
        /// </summary>
        public string Cavv { get; set; }

        public string Xid { get; set; }

        public int Eci { get; set; }

        public bool Succeeded { get; set; }

        public string TransactionId { get; set; }

        public string InstantBuyKey { get; set; }

        public string CardType { get; set; }

        public long ExternalUserId { get; set; }

        public string Store { get; set; }

        public string PaymentUrl { get; set; }

        public string CPF { get; set; }
        
        public string Init_point { get; set; }
        public string ExpirationDate { get; set; }

        public string Name { get; set; }
        public string Email { get; set; }
        public string DocType { get; set; }
        public long ApcId { get; set; }
        public string CreditCardEncrypted { get; set; }
    }
}
