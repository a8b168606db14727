using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Norvorio.Payment.Logs.Repositories;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.Exceptions;
using Norvorio.Payment.Services.MercadoPago;
using Xunit;

namespace Norvorio.Payment.Tests.MercadoPago
{
    /// <summary>
    /// MercadoPagoService against the gateway stand-in (App.config mpApiUrl, mpConsultKey) and the
    /// database, as the seeded mercadopago client.
    /// </summary>
    public class MercadoPagoServiceTests
    {
        const string Client = "mercadopago-client";
        static readonly string Gateway = ConfigurationManager.AppSettings["gatewayUrl"];

        static MercadoPagoService Service() => new MercadoPagoService(new PaymentRepository(), new PaymentInformationRepository(),
            new UserRepository(), new AddressRepository(), new SaleConfigurationRepository(), new SaleClientRepository());

        static ILogService Log() => new DatabaseLogger(new LogRepository());

        static PaymentTransaction Order() => new PaymentTransaction
        {
            ClientOrderId = Guid.NewGuid().ToString("N"), ValueInCents = 1050,
            Name = "Ana Souza", Email = "ana@example.com", DocType = "CPF", CPF = "52998224725"
        };

        static JObject Gateway_(HttpMethod method, string path)
        {
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(method, Gateway + path))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ConfigurationManager.AppSettings["mpConsultKey"]);
                return JObject.Parse(client.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void Pix_StoresAnUnpaidTransactionWithTheGatewaysPaymentAndSendsThePayer()
        {
            var order = Order();
            var transaction = Service().Include(order, null, Client, Log());

            var stored = new PaymentRepository().GetPaymentByTransactionId(transaction.Id.ToString());
            var payment = Gateway_(HttpMethod.Get, "v1/payments/" + stored.RequestKey);
            Assert.Equal('A', stored.Status);
            Assert.False(stored.Success);
            Assert.Equal(3, stored.PaymentModeCode);
            Assert.Equal(order.ClientOrderId, stored.ClientOrderId);
            Assert.Equal(1050, stored.AmmountInCents);
            Assert.Equal((string)payment["external_reference"], stored.SaleTransactionId);
            Assert.Equal((string)payment["point_of_interaction"]["transaction_data"]["qr_code"], transaction.QrCode);
            Assert.Equal(10.5, (double)payment["transaction_amount"]);
            Assert.Equal("Ana Souza", (string)payment["payer"]["first_name"]);
            Assert.Equal("52998224725", (string)payment["payer"]["identification"]["number"]);
        }

        [Fact]
        public void Confirmation_ReportsTheGatewaysStatusOfTheStoredTransaction()
        {
            var service = Service();
            var transaction = service.Include(Order(), null, Client, Log());
            var id = transaction.Id.ToString();
            Assert.Equal("pending", service.GetPaymentConfirmationFromMP(id, Client));

            Gateway_(HttpMethod.Post, "control/mercadopago/" + transaction.RequestKey + "/pay");

            Assert.Equal("approved", service.GetPaymentConfirmationFromMP(id, Client));
            var withStatus = service.GetPaymentWithStatus(transaction.RequestKey, Log(), Client);
            Assert.Equal(id, withStatus.transactionId);
            Assert.Equal("approved", withStatus.status);
        }

        [Fact]
        public void Checkout_StoresTheGatewaysLinkKeyedByItsOwnReference()
        {
            var transaction = Service().Register(Order(), Client, Log());

            var stored = new PaymentRepository().GetPaymentByTransactionId(transaction.Id.ToString());
            Assert.StartsWith(Gateway, transaction.InitPoint);
            Assert.Equal(stored.SaleTransactionId, stored.RequestKey);
            Assert.Equal('A', stored.Status);
            Assert.False(stored.Success);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnOrderIdAlreadyStoredForTheClientIsRefused(bool checkout)
        {
            var service = Service();
            var order = Order();
            service.Include(order, null, Client, Log());

            Assert.Throws<TransactionAlreadyExistsException>(() =>
            {
                if (checkout) service.Register(order, Client, Log()); else service.Include(order, null, Client, Log());
            });
        }
    }
}
