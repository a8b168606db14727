/*
 * Exercises PicPayService as the seeded client picpay-client. One test checks the pure mapping
 * from PicPay status strings to the stored status character. The other creates a charge with
 * GetLinkAndQR, marks it paid through the gateway's control route, then cancels it. Each test
 * builds its own service on database-backed repositories, so the database and the client's gateway
 * must be reachable, and the helpers share no state between calls.
 */
using System;
using System.Net.Http;
using Norvorio.Payment.Logs.Repositories;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.PicPay;
using Xunit;

namespace Norvorio.Payment.Tests.PicPay
{
    /// <summary>
    /// PicPayService against the gateway stand-in (the client's AquirerUrl) and the database, as the
    /// seeded picpay client.
    /// </summary>
    public class PicPayServiceTests
    {
        const string Client = "picpay-client";

        static PicPayService Service() => new PicPayService(new PaymentRepository(), new PaymentInformationRepository(), new SaleConfigurationRepository());

        /// <summary>
        /// Each call uses a new GUID as the order id, so runs never collide on an order. The charge
        /// is 2590 cents, and the logger writes through a real LogRepository.
        /// </summary>
        static Norvorio.Payment.Repositories.Entities.Transaction Create(PicPayService service) =>
            service.GetLinkAndQR(new PaymentTransaction { ClientOrderId = Guid.NewGuid().ToString("N"), ValueInCents = 2590, CPF = "52998224725" },
                Client, new DatabaseLogger(new LogRepository()));

        /// <summary>
        /// Asks the gateway, through its control route, to mark the charge with this reference id
        /// as paid, which the cancel test needs before cancelling.
        /// </summary>
        static void Pay(string referenceId) => Api.Send(HttpMethod.Post, "control/picpay/" + referenceId + "/pay", null, null, Api.Gateway);

        /// <summary>
        /// Only paid and completed give 'A'; refunded stands for any other status and gives 'I'.
        /// </summary>
        [Theory]
        [InlineData("paid", 'A')]
        [InlineData("completed", 'A')]
        [InlineData("refunded", 'I')]
        public void OnlyPaidOrCompletedCountsAsPaid(string picPayStatus, char expected)
        {
            Assert.Equal(expected, PicPayService.GetStatusFromPicPay(picPayStatus));
        }

        [Fact]
        public void Cancel_IsTrueOnlyWhenPicPayCancels()
        {
            var service = Service();
            var transaction = Create(service);
            Pay(transaction.SaleTransactionId);

            // The paid charge cancels once. A second cancel of the same id returns false, and an
            // id of 0 matches no transaction, so it is also false.
            Assert.True(service.CancelPaymentById(transaction.Id.ToString(), Client, 0));
            Assert.False(service.CancelPaymentById(transaction.Id.ToString(), Client, 0));
            Assert.False(service.CancelPaymentById("0", Client, 0));
        }
    }
}
