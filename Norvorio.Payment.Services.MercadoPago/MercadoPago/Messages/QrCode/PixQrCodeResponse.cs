/*
 * Reply of ApiClient.RequestQrCode: a Paging block and one ResultItem per matching point of sale,
 * each with a nested Qr. Ids, paging counts and dates are nullable, so absent fields stay null.
 */
using System;
using System.Collections.Generic;

namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages.QrCode
{
    public class Qr
    {
        public string image { get; set; }
        public string template_document { get; set; }
        public string template_image { get; set; }
    }

    public class ResultItem
    {
        /// <summary>
        /// Not nullable, so a missing user_id reads as 0.
        /// </summary>
        public long user_id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// A plain bool, so a missing value reads as false.
        /// </summary>
        public Boolean fixed_amount { get; set; }
        public string store_id { get; set; }
        public string external_id { get; set; }
        public long? id { get; set; }
        public Qr qr { get; set; }
        public DateTime? date_created { get; set; }
        public DateTime? date_last_updated { get; set; }
        public string external_store_id { get; set; }
        public string qr_code { get; set; }
    }

    public class PixQrCodeResponse
    {
        public Paging paging { get; set; }
        public List<ResultItem> results { get; set; }
    }

    public class Paging
    {
        public long? total { get; set; }
        public long? offset { get; set; }
        public long? limit { get; set; }
    }
}
