/*
 * Binds a Safetypay order: user, address and ClientOrderId are required, ValueInCents is whole
 * cents, and TransactionId and Succeeded carry no validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvorio.Payment.WebServices.Models
{
    public class SafetypayModel
    {
        [Required]
        public UserModel User { get; set; }

        [Required]
        public AddressModel Address { get; set; }

        [Required]
        public string ClientOrderId { get; set; }

        public int ValueInCents { get; set; }

        public string TransactionId { get; set; }

        public bool Succeeded { get; set; }
    }
}
