/*
 * An order-level notification: merchant and order keys, expected and paid cents, order status and
 * the nested card transaction; Update and UpdateStatus take it.
 */
namespace Norvorio.Payment.Services.Entities
{
    public class TransactionNotification
    {
        public string MerchantKey { get; set; }
        public string OrderReference { get; set; }
        public string OrderKey { get; set; }
        public int AmountInCents { get; set; }
        public int AmountPaidInCents { get; set; }
        public string OrderStatus { get; set; }
        public CreditCardTransactionNotification CreditCardTransaction { get; set; }
    }
}
