/*
 * Holds establishment code, merchant name and MCC as optional strings, with no validation.
 */
namespace Norvorio.Payment.WebServices.Models
{
    public class GetToken3DSModel
    {
        public string EstablishmentCode { get; set; }

        public string MerchantName { get; set; }

        public string MCC { get; set; }
    }
}
