/*
 * Declares an empty model class; it has no members to bind.
 */
namespace Norvorio.Payment.WebServices.Models.MercadoPago
{
    public class Account
    {
    }
}
