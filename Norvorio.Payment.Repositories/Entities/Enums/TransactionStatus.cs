namespace Norvorio.Payment.Repositories.Entities
{
    /// <summary>
    /// Stored TRANSACTIONSTATUSID. The code fixes 1 authorized, 6 captured and 8 cancelled; 12 is
    /// chargeback, which the listings ask for and a chargedback notification stores. The others
    /// follow Cielo's Status numbers where free (Cielo's Pending is 12), as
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
        Chargeback = 12,
        Aborted = 13,
        Scheduled = 20
    }
}
