/*
 * Maps one sales configuration row: merchant and acquirer credentials, acquirer, OAuth and card
 * token URLs, a production flag and an access token. A SaleClient refers to it by CONFIGURATIONID,
 * and ISaleConfigurationRepository.GetConfiguration returns it.
 */
using Norvorio.Payment.DataAccess;
using System;

namespace Norvorio.Payment.Repositories.Entities
{
    public class SalesConfiguration
    {
        /// <summary>
        /// Holds the same CONFIGURATIONID value that SaleClient.ConfigurationId carries.
        /// </summary>
        [AutoMapField(FieldName = "CONFIGURATIONID")]
        public int Id { get; set; }
        [AutoMapField(FieldName = "CLIENTID")]
        public string ClientId { get; set; }
        [AutoMapField(FieldName = "MERCHANTKEY")]
        public string MerchantKey { get; set; }
        /// <summary>
        /// The ACLIENTID and ACLIENTSECRET columns map to the acquirer client id and secret
        /// properties.
        /// </summary>
        [AutoMapField(FieldName = "ACLIENTID")]
        public string AcquirerClientId { get; set; }
        [AutoMapField(FieldName = "ACLIENTSECRET")]
        public string AcquirerClientSecret { get; set; }
        [AutoMapField(FieldName = "DESCRIPTION")]
        public string Description { get; set; }
        [AutoMapField(FieldName = "ISPRODUCTION")]
        public bool IsProduction { get; set; }
        /// <summary>
        /// The column and property keep the spelling AQUIRER, so a rename must keep FieldName as it
        /// is.
        /// </summary>
        [AutoMapField(FieldName = "AQUIRERURL")]
        public string AquirerUrl { get; set; }
        [AutoMapField(FieldName = "OAUTHURL")]
        public string OAuthUrl { get; set; }
        [AutoMapField(FieldName = "CARDTOKENURL")]
        public string CardTokenUrl { get; set; }
        [AutoMapField(FieldName = "STATUS")]
        public char Status { get; set; }
        [AutoMapField(FieldName = "REGDATE")]
        public DateTime RegistrationDate { get; set; }
        [AutoMapField(FieldName = "SALECLIENTID")]
        public Int64 SaleClientId { get; set; }
        [AutoMapField(FieldName = "ACCESSTOKEN")]
        public string AccessToken { get; set; }
        /// <summary>
        /// The CSMID column maps to ConsumerId as a long.
        /// </summary>
        [AutoMapField(FieldName = "CSMID")]
        public long ConsumerId { get; set; }        
    }
}
