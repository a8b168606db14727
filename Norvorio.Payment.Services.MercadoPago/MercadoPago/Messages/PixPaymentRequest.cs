/*
 * Request body for ApiClient.RequestOrder, serialized with these snake_case names as JSON field
 * names. PixPaymentRequest nests a Payer and an AdditionalInfo, which in turn holds Items, another
 * Payer and Shipments with a receiver address. Unset reference properties are written as JSON
 * null, because the default serializer settings keep nulls.
 */
using System.Collections.Generic;

namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages
{
    public class AdditionalInfo
    {
        public List<Items> items { get; set; }
        public Payer payer { get; set; }
        public Shipments shipments { get; set; }
    }

    public class Identification
    {
        public string type { get; set; }
        public string number { get; set; }
    }

    public class Items
    {
        public string id { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string picture_url { get; set; }
        public string category_id { get; set; }
        public int quantity { get; set; }
        public double unit_price { get; set; }
    }

    public class PixPaymentRequest
    {
        public double transaction_amount { get; set; }
        public string payment_method_id { get; set; }
        public string external_reference { get; set; }
        public string notification_url { get; set; }
        public string description { get; set; }
        public Payer payer { get; set; }
        public AdditionalInfo additional_info { get; set; }
    }
}
