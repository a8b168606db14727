/*
 * Holds a PicPay order: ClientOrderId is required; ValueInCents and CPF are optional.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvorio.Payment.WebServices.Models
{
    public class PicPayModel
    {
        [Required]
        public string ClientOrderId { get; set; }

        public int ValueInCents { get; set; }

        public string CPF { get; set; }
    }
}
