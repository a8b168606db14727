/*
 * Carries only the OrderKey a cancellation names, which validation requires.
 */
using System.ComponentModel.DataAnnotations;

namespace Norvorio.Payment.WebServices.Models
{
    public class CancelPaymentModel
    {
        [Required]
        public string OrderKey { get; set; }
    }
}
