/*
 * An empty model class: it declares no members at all.
 */
namespace Norvorio.Payment.WebServices.Models.MercadoPago
{
    public class Metadata
    {
    }
}
