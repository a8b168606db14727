/*
 * Reply of ApiClient.RequestCheckout, of which only init_point is kept.
 */
namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages.QrCode
{
    public class CheckoutResponse
    {
        public string init_point { get; set; }
    }
}
