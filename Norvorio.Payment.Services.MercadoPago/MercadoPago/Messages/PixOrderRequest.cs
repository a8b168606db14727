/*
 * Item and order shapes whose snake_case property names are the JSON field names. PixOrderItem is
 * also used by CheckoutRequest and PixOrderResponse.
 */
using System.Collections.Generic;

namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages
{
    public class PixOrderItem
    {
        public string title { get; set; }
        public string id { get; set; }
        public string currency_id { get; set; }
        /// <summary>
        /// Nullable, so an absent category stays null rather than becoming 0.
        /// </summary>
        public long? category_id { get; set; }
        public double unit_price { get; set; }
        public int quantity { get; set; }
        public string picture_url { get; set; }
        public string description { get; set; }
        public string unit_measure { get; set; }
        public double total_amount { get; set; }
    }

    public class PixOrderRequest
    {
        public string external_reference { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string notification_url { get; set; }
        public double total_amount { get; set; }
        public List<PixOrderItem> items { get; set; }
    }
}
