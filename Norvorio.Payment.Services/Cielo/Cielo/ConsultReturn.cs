/*
 * Response shape for a sale query: merchant order id, customer and payment.
 */
namespace Norvorio.Payment.Services.Cielo.Cielo
{
    public class ConsultReturn
    {
        public string MerchantOrderId { get; set; }
        public CustomerReturn Customer { get; set; }
        public PaymentReturn Payment { get; set; }
    }
}
