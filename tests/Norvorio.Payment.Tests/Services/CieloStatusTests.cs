/*
 * Pins the mapping from Cielo payment status codes to stored status ids through
 * CreditCielo.GetTransactionStatusCielo. Not finished gives 0, authorized 1, both payment
 * confirmed and captured 6, denied 3, voided 8 and refunded 11. A voided transaction gives 0, not
 * 8 like a voided payment.
 */
using Norvorio.Payment.Services.Cielo.Cielo;
using Norvorio.Payment.Services.Cielo.Credit;
using Xunit;

namespace Norvorio.Payment.Tests.Services
{
    public class CieloStatusTests
    {
        [Theory]
        [InlineData(CieloReturn.PaymentStatus.NotFinished, 0)]
        [InlineData(CieloReturn.PaymentStatus.Authorized, 1)]
        [InlineData(CieloReturn.PaymentStatus.PaymentConfirmed, 6)]
        [InlineData(CieloReturn.PaymentStatus.Captured, 6)]
        [InlineData(CieloReturn.PaymentStatus.Denied, 3)]
        [InlineData(CieloReturn.PaymentStatus.Voided, 8)]
        [InlineData(CieloReturn.PaymentStatus.Refunded, 11)]
        [InlineData(CieloReturn.PaymentStatus.TransactionVoided, 0)]
        public void Cielo_payment_status_maps_to_the_stored_status(int cieloStatus, int statusId)
        {
            Assert.Equal(statusId, new CreditCielo().GetTransactionStatusCielo(cieloStatus));
        }
    }
}
