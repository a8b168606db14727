/*
 * Body ApiClient.RequestCheckout posts to checkout/preferences: an external reference, a
 * notification URL and PixOrderItem entries.
 */
using Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages;
using System.Collections.Generic;

namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages.QrCode
{
    public class CheckoutRequest
    {
        public string external_reference { get; set; }
        public string notification_url { get; set; }
        public List<PixOrderItem> items { get; set; }
    }
}
