/*
 * Adds no members, so it binds and validates exactly like FullPaymentModel.
 */
namespace Norvorio.Payment.WebServices.Models
{
    public class GetnetFullPaymentModel : FullPaymentModel
    {
    }
}
