namespace Norvorio.Payment.Services.MercadoPago.MercadoPago
{
    /// <summary>
    /// Payment mode stored as the PM_CODE number; 1 and 2 are credit and debit (PaymentMode).
    /// </summary>
    public enum TransactionPaymentMode
    {
        PIX = 3
    }
}
