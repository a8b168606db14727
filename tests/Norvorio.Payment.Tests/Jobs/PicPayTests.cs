using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Text;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Norvorio.Payment.Repositories;
using Xunit;

namespace Norvorio.Payment.Tests.Jobs.PicPay
{
    /// <summary>
    /// The PicPay controller's jobs called over HTTP on the started service as picpay-client, through
    /// the gateway stand-in, whose control call pays a payment and posts PicPay's notification.
    /// </summary>
    public class PicPayTests
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        static readonly string Service = ConfigurationManager.AppSettings["serviceUrl"], Gateway = ConfigurationManager.AppSettings["gatewayUrl"];

        static (HttpStatusCode status, JObject body) Send(string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Service + "api/picpay/" + path)
            { Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json") };
            request.Headers.Add("Norvorio-Payment-Client", "picpay-client");
            var response = Http.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            return (response.StatusCode, text.StartsWith("{") ? JObject.Parse(text) : null);
        }

        static JObject Create(string path = "getpaymenturl") =>
            Send(path, new { ClientOrderId = Guid.NewGuid().ToString("N"), ValueInCents = 1990, CPF = "52998224725" }).body;

        static Repositories.Entities.Transaction Stored(string id) => new PaymentRepository().GetPaymentByTransactionId(id);

        /// <summary>Pays the payment at the stand-in, which then posts PicPay's notification to the service.</summary>
        static JObject Pay(string id) =>
            JObject.Parse(Http.PostAsync(Gateway + "control/picpay/" + Stored(id).SaleTransactionId + "/pay", new StringContent("")).Result.Content.ReadAsStringAsync().Result);

        [Fact]
        public void Payment_url_is_answered_and_stored_unpaid()
        {
            var (status, body) = Send("getpaymenturl", new { ClientOrderId = Guid.NewGuid().ToString("N"), ValueInCents = 1990 });

            Assert.Equal(HttpStatusCode.Created, status);
            Assert.StartsWith(Gateway + "picpay/checkout/", (string)body["init_Point"]);
            var stored = Stored((string)body["transactionId"]);
            Assert.Equal(('A', false, 1990L), (stored.Status, stored.Success, stored.AmmountInCents));
        }

        [Fact]
        public void Qr_code_is_answered()
        {
            var (status, body) = Send("getpaymentqrcode", new { ClientOrderId = Guid.NewGuid().ToString("N"), ValueInCents = 1990 });

            Assert.Equal(HttpStatusCode.Created, status);
            Assert.StartsWith("data:image/png;base64,", (string)body["qrCodeImage"]);
        }

        [Fact]
        public void Status_is_not_found_until_paid_then_stored_paid()
        {
            var id = (string)Create()["transactionId"];
            Assert.Equal(HttpStatusCode.NotFound, Send("getpaymentstatus", new { TransactionId = id }).status);

            Pay(id);
            // The notification already stored it paid: undo that, as if it had been lost.
            using (var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString))
            using (var command = new MySqlCommand("UPDATE CPS_TRANSACTIONS SET SUCCESS = 0 WHERE TRANSACTIONID = @id", connection))
            {
                command.Parameters.AddWithValue("@id", id);
                connection.Open();
                command.ExecuteNonQuery();
            }

            Assert.Equal(HttpStatusCode.OK, Send("getpaymentstatus", new { TransactionId = id }).status);
            Assert.True(Stored(id).Success);
        }

        [Fact]
        public void Notification_stores_the_payment_paid()
        {
            var id = (string)Create("getpaymentqrcode")["transactionId"];

            Assert.Equal(200, (int)Pay(id)["callback_status"]);

            Assert.True(Stored(id).Success);
        }

        [Fact]
        public void Cancel_cancels_at_picpay_and_stores_it()
        {
            var id = (string)Create()["transactionId"];
            var reference = Stored(id).SaleTransactionId;
            Pay(id);

            Assert.Equal(HttpStatusCode.OK, Send("cancelpayment", new { TransactionId = id }).status);

            var stored = Stored(id);
            Assert.Equal(('I', false, true), (stored.Status, stored.Success, stored.IsLocked));
            var request = new HttpRequestMessage(HttpMethod.Get, Gateway + "picpay/payments/" + reference + "/status");
            request.Headers.Add("x-picpay-token", "picpay-token");
            Assert.Equal("refunded", (string)JObject.Parse(Http.SendAsync(request).Result.Content.ReadAsStringAsync().Result)["status"]);
        }

        [Theory]
        [InlineData(true, HttpStatusCode.Accepted)]    // already cancelled, so locked
        [InlineData(false, HttpStatusCode.NotFound)]   // no such transaction
        public void Cancel_of_a_locked_or_unknown_transaction_does_nothing(bool locked, HttpStatusCode expected)
        {
            var id = "0";
            if (locked)
            {
                id = (string)Create()["transactionId"];
                Send("cancelpayment", new { TransactionId = id });
            }

            Assert.Equal(expected, Send("cancelpayment", new { TransactionId = id }).status);
        }
    }
}
