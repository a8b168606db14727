/*
 * Reply of ApiClient.RequestOrder: the payment id plus the qr_code and qr_code_base64 strings
 * nested under point_of_interaction.transaction_data.
 */
namespace Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages
{
    public class PixPaymentResponse
    {
        public long id { get; set; }
        public PointOfInteraction point_of_interaction { get; set; }        
    }

    public class PointOfInteraction
    {
        public TransactionData transaction_data { get; set; }
    }

    public class TransactionData
    {
        public string qr_code { get; set; }
        public string qr_code_base64 { get; set; }
    }
}
