/*
 * Drives the MercadoPago endpoints as mercadopago-client: a Pix or checkout is created over HTTP,
 * then paid through the gateway's control route, which makes the gateway send its notification to
 * the service. Rows are read back through PaymentRepository, and the gateway's own copy is read
 * over HTTP to compare the reference, amount and payer. getconfirmation answers from the stored
 * success flag, while getpaymentconfirmation asks the gateway and stores the payment paid once it
 * is approved. The last test builds MercadoPagoService from Moq repositories and calls it without
 * HTTP to check what reaches the log service.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using Moq;
using Newtonsoft.Json.Linq;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Repositories;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Repositories.Interfaces;
using Norvorio.Payment.Services.Entities;
using Norvorio.Payment.Services.MercadoPago;
using Xunit;

namespace Norvorio.Payment.Tests.Jobs.MercadoPago
{
    /// <summary>
    /// The MercadoPago controller's jobs called over HTTP on the started service as mercadopago-client,
    /// through the gateway stand-in, whose control call pays a Pix and sends MercadoPago's notification.
    /// </summary>
    public class MercadoPagoTests
    {
        /// <summary>
        /// Every request is a POST under api/mercadopago/ sent as mercadopago-client.
        /// </summary>
        static (HttpStatusCode status, JToken body) Send(string path, object body) => Api.Send(HttpMethod.Post, "api/mercadopago/" + path, "mercadopago-client", body);

        /// <summary>
        /// Without an argument each order gets a new Guid as its order id; the amount of 1050 cents
        /// is what the tests below check against.
        /// </summary>
        static object Order(string clientOrderId = null) => new
        {
            ClientOrderId = clientOrderId ?? Guid.NewGuid().ToString("N"), ValueInCents = 1050,
            Payer = new { Name = "Ana Souza", Email = "ana@example.com", Identification = new { Type = "CPF", Number = "52998224725" } }
        };

        /// <summary>
        /// Creates a Pix for a fresh order and returns its transactionId as a string.
        /// </summary>
        static string Pix() => (string)Send("pix", Order()).body["transactionId"];

        /// <summary>
        /// Reads the database directly, so the tests see what was stored and not what the API
        /// answers.
        /// </summary>
        static Repositories.Entities.Transaction Stored(string id) => new PaymentRepository().GetPaymentByTransactionId(id);

        /// <summary>Pays the MercadoPago payment (or checkout preference) at the stand-in, which then notifies the service.</summary>
        static JToken Pay(string mercadoPagoId) => Api.Send(HttpMethod.Post, "control/mercadopago/" + mercadoPagoId + "/pay", null, null, Api.Gateway).body;

        /// <summary>
        /// The body is returned as text; the tests compare it with the quoted JSON, e.g.
        /// "\"pending\"", or with "null".
        /// </summary>
        static (HttpStatusCode, string) Confirmation(string id)
        {
            var (status, body) = Send("pix/getpaymentconfirmation", new { id });
            return (status, (string)body);
        }

        [Fact]
        public void Pix_answers_the_qr_code_and_stores_it_unpaid()
        {
            var clientOrderId = Guid.NewGuid().ToString("N");

            var (status, body) = Send("pix", Order(clientOrderId));

            Assert.Equal(HttpStatusCode.Created, status);
            Assert.StartsWith("000201", (string)body["qrCode"]);
            Assert.NotEmpty((string)body["qrCodeImage"]);
            var stored = Stored((string)body["transactionId"]);
            // Status 'A' with success false is a stored but unpaid Pix; PaymentModeCode 3 is the
            // Pix mode here.
            Assert.Equal(('A', false, 1050L), (stored.Status, stored.Success, stored.AmmountInCents));
            Assert.Equal((3, clientOrderId), (stored.PaymentModeCode, stored.ClientOrderId));
            // The payment the gateway holds: the stored reference, the amount in reais and the payer sent.
            var payment = Api.Send(HttpMethod.Get, "v1/payments/" + stored.RequestKey, null, null, Api.Gateway, "Authorization", "Bearer " + ConfigurationManager.AppSettings["mpConsultKey"]).body;
            Assert.Equal((string)payment["external_reference"], stored.SaleTransactionId);
            Assert.Equal((string)payment["point_of_interaction"]["transaction_data"]["qr_code"], (string)body["qrCode"]);
            // The 1050 cents sent reach the gateway as 10.5 in reais.
            Assert.Equal(10.5, (double)payment["transaction_amount"]);
            Assert.Equal("Ana Souza", (string)payment["payer"]["first_name"]);
            Assert.Equal("52998224725", (string)payment["payer"]["identification"]["number"]);
        }

        [Fact]
        public void Notification_stores_the_paid_pix_and_notifies_the_client()
        {
            var id = Pix();

            // Paying at the gateway triggers the notification, so success is already stored when
            // Pay returns.
            var paid = Pay(Stored(id).RequestKey);

            // The gateway reports the status the service answered to its notification.
            Assert.Equal(200, (int)paid["notification_status"]);
            Assert.True(Stored(id).Success);
            var received = Api.Send(HttpMethod.Get, "control/client", null, null, Api.Gateway).body;
            // control/client lists what the client's callback received; the service must have
            // forwarded this transaction as paid.
            Assert.Contains(received, r => (string)r["body"]["TransactionId"] == id && (string)r["body"]["PaymentStatus"] == "paid");
        }

        [Fact]
        public void Local_confirmation_is_unpaid_until_the_pix_is_paid()
        {
            var id = Pix();
            // Before payment the local confirmation answers 500; after the gateway notification it
            // answers 200.
            Assert.Equal(HttpStatusCode.InternalServerError, Send("pix/getconfirmation", new { id }).status);

            Pay(Stored(id).RequestKey);

            Assert.Equal(HttpStatusCode.OK, Send("pix/getconfirmation", new { id }).status);
        }

        [Fact]
        public void Local_confirmation_of_an_unknown_transaction_is_not_found()
        {
            // An id with no stored transaction answers 404 rather than 500.
            Assert.Equal(HttpStatusCode.NotFound, Send("pix/getconfirmation", new { id = "0" }).status);
        }

        [Fact]
        public void Gateway_confirmation_stores_the_pix_paid_once_approved()
        {
            var id = Pix();
            Assert.Equal((HttpStatusCode.OK, "\"pending\""), Confirmation(id));

            Pay(Stored(id).RequestKey);
            // The notification already stored it paid: undo that, as if it had been lost.
            Api.Row("UPDATE CPS_TRANSACTIONS SET SUCCESS = 0 WHERE TRANSACTIONID = @p0", id);

            // The gateway reports approved, and the confirmation stores the payment paid again.
            Assert.Equal((HttpStatusCode.OK, "\"approved\""), Confirmation(id));
            Assert.True(Stored(id).Success);
        }

        [Fact]
        public void Checkout_answers_the_link_whose_payment_is_stored_paid()
        {
            var (status, body) = Send("mpcheckout", new { ClientOrderId = Guid.NewGuid().ToString("N"), ValueInCents = 2500 });

            Assert.Equal(HttpStatusCode.Created, status);
            var link = (string)body["init_Point"];
            // The link points at the gateway's checkout page, and no payment is stored paid before
            // it is used.
            Assert.StartsWith(Api.Gateway + "checkout/", link);
            var id = (string)body["transactionId"];
            Assert.False(Stored(id).Success);
            // The preference id is the text after "pref_id=", eight characters long, e.g.
            // "...?pref_id=abc" gives "abc".
            Pay(link.Substring(link.IndexOf("pref_id=") + 8));
            Assert.True(Stored(id).Success);
        }

        [Fact]
        public void Report_lists_the_clients_transactions_of_the_period()
        {
            // Parsed to a number because the report answers transactionId as a number.
            var id = long.Parse(Pix());
            var today = DateTime.Now.ToString("yyyy-MM-dd");

            var (status, body) = Send("getreport", new { InitDate = today, EndDate = today });

            Assert.Equal(HttpStatusCode.Created, status);
            // The Pix is listed unpaid with its 1050 cents because nothing paid it.
            Assert.Contains(body, r => (long)r["transactionId"] == id && (int)r["amountInCents"] == 1050 && !(bool)r["success"]);
        }

        [Theory]
        [InlineData("pix")]
        [InlineData("mpcheckout")]
        public void An_order_id_already_stored_for_the_client_is_refused(string path)
        {
            var clientOrderId = Guid.NewGuid().ToString("N");
            // A Pix first stores the order id; the second request, whether Pix or checkout, then
            // reuses it and is refused with 400.
            Assert.Equal(HttpStatusCode.Created, Send("pix", Order(clientOrderId)).status);

            Assert.Equal(HttpStatusCode.BadRequest, Send(path, Order(clientOrderId)).status);
        }

        [Fact]
        public void Gateway_confirmation_of_an_unpaid_checkout_answers_no_status()
        {
            var id = (string)Send("mpcheckout", new { ClientOrderId = Guid.NewGuid().ToString("N"), ValueInCents = 2500 }).body["transactionId"];

            // An unpaid checkout answers 200 with a JSON null status.
            Assert.Equal((HttpStatusCode.OK, "null"), Confirmation(id));
        }

        [Fact]
        public void Pix_include_runs_without_a_log_service_and_logs_no_access_token()
        {
            var configurations = new Mock<ISaleConfigurationRepository>();
            // Only the configuration is set up; the token appears nowhere else, so any log
            // carrying it would have to come from this configuration.
            configurations.Setup(c => c.GetConfiguration("mercadopago-client")).Returns(new SalesConfiguration { SaleClientId = 5, AccessToken = "TEST-mercadopago-access-token" });
            var service = new MercadoPagoService(new Mock<IPaymentRepository>().Object, new Mock<IPaymentInformationRepository>().Object, new Mock<IUserRepository>().Object,
                new Mock<IAddressRepository>().Object, configurations.Object, new Mock<ISaleClientRepository>().Object);
            var pix = new PaymentTransaction { ClientOrderId = Guid.NewGuid().ToString("N"), ValueInCents = 1050, Name = "Ana Souza", Email = "ana@example.com", DocType = "CPF", CPF = "52998224725" };
            var logService = new Mock<ILogService>();

            // A null log service must not stop the Pix from being created.
            Assert.StartsWith("000201", service.Include(pix, null, "mercadopago-client").QrCode);
            service.Include(pix, null, "mercadopago-client", logService.Object);

            // Each log batched during the second call is checked: neither its message nor its
            // details may contain the access token.
            logService.Verify(l => l.AddToBatch(It.Is<Log>(g => (g.InformativeMessage + g.Details).Contains("TEST-mercadopago-access-token"))), Times.Never());
        }
    }
}
