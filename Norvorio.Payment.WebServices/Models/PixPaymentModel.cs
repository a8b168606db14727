/*
 * Binds a Pix payment: ClientOrderId is required and ValueInCents is whole cents. Payer itself is
 * not marked Required, while the Identification inside it is, holding the document type and number
 * as strings.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvorio.Payment.WebServices.Models
{
    public class PixPaymentModel
    {
        [Required]
        public string ClientOrderId { get; set; }

        public int ValueInCents { get; set; }

        public PayerModel Payer { get; set; }
    }

    public class PayerModel
    {
        public string Name { get; set; }

        public string Email { get; set; }

        [Required]
        public IdentificationModel Identification { get; set; }
    }

    public class IdentificationModel
    {
        public string Type { get; set; }

        public string Number { get; set; }
    }
}
