/*
 * Receiver address nested under AdditionalInfo.shipments in a PixPaymentRequest.
 */
namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages
{
    public class Shipments
    {
        public Receiver_Address receiver_address { get; set; }
    }
    public class Receiver_Address
    {
        public string zip_code { get; set; }
        public string street_name { get; set; }
        public string street_number { get; set; }
    }

}
