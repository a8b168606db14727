/*
 * Pays with a saved card key: InstantKey and ClientOrderId are required, ValueInCents is whole
 * cents, and SecurityCode, Cavv, Xid and Eci are optional.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvorio.Payment.WebServices.Models
{
    public class InstantPaymentModel
    {
        [Required]
        public string InstantKey { get; set; }

        [Required]
        public string ClientOrderId { get; set; }

        public int ValueInCents { get; set; }

        public string SecurityCode { get; set; }

        public string Cavv { get; set; }

        public string Xid { get; set; }

        public int Eci { get; set; }
    }
}
