/*
 * Groups user, address and card payment sections; Required rejects a request missing any of the
 * three.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvorio.Payment.WebServices.Models
{
    public class FullPaymentModel
    {
        [Required]
        public UserModel User { get; set; }

        [Required]
        public AddressModel Address { get; set; }

        [Required]
        public PaymentModel PaymentInformation { get; set; }
    }
}
