/*
 * Binds an order notification: merchant key, order reference and key, amounts in whole cents, the
 * order status as a string, and the nested card transaction.
 */
namespace Norvorio.Payment.WebServices.Models
{
    public class NotificationModel
    {
        public string MerchantKey { get; set; }

        public string OrderReference { get; set; }

        public string OrderKey { get; set; }

        public int AmountInCents { get; set; }

        public int AmountPaidInCents { get; set; }

        public string OrderStatus { get; set; }

        public CreditCardNotificationModel CreditCardTransaction { get; set; }
    }
}
