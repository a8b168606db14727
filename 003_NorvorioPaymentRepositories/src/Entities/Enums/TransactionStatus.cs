namespace Norvorio.Payment.Repositories.Entities
{
    /// <summary>
    /// Stored TRANSACTIONSTATUSID. The code fixes 1 authorized, 6 captured, 8 cancelled and 12
    /// chargeback; the others follow Cielo's Status numbers where free (Cielo's Pending is 12), as
    /// CieloService also compares Authorized (1) and PendingAuthorization (2, Cielo's
    /// PaymentConfirmed) with Cielo's own Status.
    /// </summary>
    public enum TransactionStatus
    {
        AwaitingPayment = 0,
        Authorized = 1,
        PaymentApproved = 1,
        PendingAuthorization = 2,
        Denied = 3,
        Pending = 4,
        PaymentConfirmed = 6,
        Canceled = 8,
        Voided = 8,
        Refunded = 11,
        Aborted = 13,
        Scheduled = 20
    }
}
