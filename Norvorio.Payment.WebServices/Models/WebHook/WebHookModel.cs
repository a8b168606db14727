/*
 * Envelope for an incoming webhook event: id, type, creation time, account and metadata, with the
 * event payload left untyped in data.
 */
using System;
using Norvorio.Payment.WebServices.Models.MercadoPago;

namespace Norvorio.Payment.WebServices.Models.WebHook
{
    public class WebHookModel
    {
        public string id { get; set; }
        public Account account { get; set; }
        public string type { get; set; }
        public DateTime created_at { get; set; }
        public Metadata metadata { get; set; }

        public object data { get; set; }
    }
}
