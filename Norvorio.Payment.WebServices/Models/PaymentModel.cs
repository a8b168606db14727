/*
 * Binds card payment data: CardNumber is required, ValidThru and SecurityCode are checked by their
 * own attributes, and ValueInCents is whole cents. It also has result fields Succeeded, QrCode,
 * QrCodeImage and Init_Point, which no attribute validates.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Norvorio.Payment.WebServices.Attributes;

namespace Norvorio.Payment.WebServices.Models
{
    public class PaymentModel
    {
        public string TransactionId { get; set; }

        public string ClientOrderId { get; set; }

        public int ValueInCents { get; set; }

        [Required]
        public string CardNumber { get; set; }

        [CreditCardDate]
        public DateTime ValidThru { get; set; }

        [CreditCardSecurityCode]
        public string SecurityCode { get; set; }

        public string HolderName { get; set; }

        public string CreditCardBrand { get; set; }

        public string CardType { get; set; }

        public string InstantBuyKey { get; set; }

        public bool Succeeded { get; set; }

        public string QrCode { get; set; }

        public string QrCodeImage { get; set; }

        public string Init_Point { get; set; }
    }
}
