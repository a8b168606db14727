/*
 * Deserialization shape for an order reply, keeping the API's snake_case names and reusing
 * PixOrderItem for its items.
 */
using System;
using System.Collections.Generic;

namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages
{
    /// <summary>
    /// collector_id is a long, so account ids above 2,147,483,647 deserialize.
    /// </summary>
    public class PixOrderResponse
    {
        public string id { get; set; }
        public List<PixOrderItem> items { get; set; }
        public long collector_id { get; set; }
        public double total_amount { get; set; }
        public double amount { get; set; }
        public string external_reference { get; set; }
        public string operation_type { get; set; }
        public string marketplace { get; set; }
        public double marketplace_fee { get; set; }
        public string notification_url { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so an absent or null expiration date reads as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime expiration_date_to { get; set; }
        public bool expires { get; set; }
        public string additional_info { get; set; }
        public string site_id { get; set; }
        public string client_id { get; set; }
    }
}
