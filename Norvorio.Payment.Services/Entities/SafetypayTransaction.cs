/*
 * Holds order id, amount in cents and result fields for IPaymentService.IncludeSafetypay.
 */
namespace Norvorio.Payment.Services.Entities
{
    public class SafetypayTransaction
    {
        public string ClientOrderId { get; set; }

        public int ValueInCents { get; set; }

        public bool Succeeded { get; set; }

        public string TransactionId { get; set; }

        public string InstantBuyKey { get; set; }
    }
}
