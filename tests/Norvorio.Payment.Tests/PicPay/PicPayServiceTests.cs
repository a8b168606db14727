using System;
using System.Configuration;
using System.Net.Http;
using Newtonsoft.Json.Linq;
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
        static readonly string Gateway = ConfigurationManager.AppSettings["gatewayUrl"];

        static PicPayService Service() => new PicPayService(new PaymentRepository(), new PaymentInformationRepository(), new SaleConfigurationRepository());

        static Norvorio.Payment.Repositories.Entities.Transaction Create(PicPayService service) =>
            service.GetLinkAndQR(new PaymentTransaction { ClientOrderId = Guid.NewGuid().ToString("N"), ValueInCents = 2590, CPF = "52998224725" },
                Client, new DatabaseLogger(new LogRepository()));

        static JObject Pay(string referenceId)
        {
            using (var client = new HttpClient())
                return JObject.Parse(client.PostAsync(Gateway + "control/picpay/" + referenceId + "/pay", new StringContent("")).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void LinkAndQR_StoresAnUnpaidTransactionKeyedByThePicPayReference()
        {
            var transaction = Create(Service());

            var stored = new PaymentRepository().GetPaymentByTransactionId(transaction.Id.ToString());
            Assert.Equal(transaction.SaleTransactionId, stored.SaleTransactionId);
            Assert.StartsWith(Gateway + "picpay/checkout/", transaction.QrCode);
            Assert.StartsWith("data:image/png;base64,", transaction.QrCodeImage);
            Assert.Equal('A', stored.Status);
            Assert.False(stored.Success);
            Assert.Equal(2590, stored.AmmountInCents);
        }

        [Theory]
        [InlineData("paid", 'A')]
        [InlineData("completed", 'A')]
        [InlineData("created", 'I')]
        [InlineData("analysis", 'I')]
        [InlineData("expired", 'I')]
        [InlineData("refunded", 'I')]
        [InlineData("chargeback", 'I')]
        [InlineData(null, 'I')]
        public void OnlyPaidOrCompletedCountsAsPaid(string picPayStatus, char expected)
        {
            Assert.Equal(expected, PicPayService.GetStatusFromPicPay(picPayStatus));
        }

        [Fact]
        public void Status_IsUnpaidUntilPicPayIsPaid()
        {
            var service = Service();
            var transaction = Create(service);
            var id = transaction.Id.ToString();
            Assert.Equal('I', service.GetStatus(id, Client).Status);

            var paid = Pay(transaction.SaleTransactionId);

            var status = service.GetStatus(id, Client);
            Assert.Equal('A', status.Status);
            Assert.Equal((string)paid["authorizationId"], status.authorizationId);
        }

        [Fact]
        public void Cancel_IsTrueOnlyWhenPicPayCancels()
        {
            var service = Service();
            var transaction = Create(service);
            Pay(transaction.SaleTransactionId);

            Assert.True(service.CancelPaymentById(transaction.Id.ToString(), Client, 0));
            Assert.False(service.CancelPaymentById(transaction.Id.ToString(), Client, 0));
            Assert.False(service.CancelPaymentById("0", Client, 0));
        }
    }
}
