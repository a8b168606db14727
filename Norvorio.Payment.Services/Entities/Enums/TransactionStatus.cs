namespace Norvorio.Payment.Services.Entities.Enums
{
    /// <summary>
    /// Stored TRANSACTIONSTATUSID values this service names.
    /// </summary>
    public enum TransactionStatus
    {
        Cancelado = 8
    }
}
