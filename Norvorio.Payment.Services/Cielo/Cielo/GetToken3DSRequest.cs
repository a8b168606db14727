/*
 * Request fields for the 3DS token call; GetToken3DS itself takes an already serialized string.
 */
namespace Norvorio.Payment.Services.Cielo.Cielo
{
    public class GetToken3DSRequest
    {
        public string EstablishmentCode { get; set; }
        public string MerchantName { get; set; }
        public string MCC { get; set; }
    }
}
