namespace Norvorio.Payment.Services.MercadoPago.MercadoPago
{
    /// <summary>
    /// Transaction status, cast to the char stored in STATUS.
    /// </summary>
    public enum TransactionPaymentStatus
    {
        Authorized = 'A'
    }
}
