/*
 * Exercises the PicPay payment routes over HTTP as picpay-client, and reads the results back
 * through PaymentRepository rather than through an HTTP lookup. Payments are created with a fresh
 * GUID order and 1990 cents. A payment is paid only through the gateway's control route at
 * Api.Gateway, which then notifies the service, so tests that need a paid payment call Pay before
 * the step under test.
 */
using System;
using System.Net;
using System.Net.Http;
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
        /// <summary>
        /// Every PicPay job is a POST under api/picpay/ with the picpay-client key, and answers the
        /// status and the parsed body.
        /// </summary>
        static (HttpStatusCode status, JToken body) Send(string path, object body) => Api.Send(HttpMethod.Post, "api/picpay/" + path, "picpay-client", body);

        static JToken Create(string path = "getpaymenturl") =>
            Send(path, new { ClientOrderId = Guid.NewGuid().ToString("N"), ValueInCents = 1990, CPF = "52998224725" }).body;

        /// <summary>
        /// Looks up by the transaction id the service answered. SaleTransactionId on the stored row
        /// is the gateway's reference, which Pay and the refund check use.
        /// </summary>
        static Repositories.Entities.Transaction Stored(string id) => new PaymentRepository().GetPaymentByTransactionId(id);

        /// <summary>Pays the payment at the stand-in, which then posts PicPay's notification to the service.</summary>
        static JToken Pay(string id) => Api.Send(HttpMethod.Post, "control/picpay/" + Stored(id).SaleTransactionId + "/pay", null, null, Api.Gateway).body;

        [Fact]
        public void Payment_url_is_answered_and_stored_unpaid()
        {
            // This request sends no CPF, unlike Create, and still gets a payment URL.
            var (status, body) = Send("getpaymenturl", new { ClientOrderId = Guid.NewGuid().ToString("N"), ValueInCents = 1990 });

            Assert.Equal(HttpStatusCode.Created, status);
            Assert.StartsWith(Api.Gateway + "picpay/checkout/", (string)body["init_Point"]);
            var stored = Stored((string)body["transactionId"]);
            // A new payment is stored active ('A') and unpaid, with the requested amount.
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
            // Before payment, the status route answers 404 instead of a status.
            Assert.Equal(HttpStatusCode.NotFound, Send("getpaymentstatus", new { TransactionId = id }).status);

            Pay(id);
            // The notification already stored it paid: undo that, as if it had been lost.
            Api.Row("UPDATE CPS_TRANSACTIONS SET SUCCESS = 0 WHERE TRANSACTIONID = @p0", id);

            // With SUCCESS reset, a true value afterwards can only come from the status call
            // itself writing the paid state.
            Assert.Equal(HttpStatusCode.OK, Send("getpaymentstatus", new { TransactionId = id }).status);
            Assert.True(Stored(id).Success);
        }

        [Fact]
        public void Notification_stores_the_payment_paid()
        {
            var id = (string)Create("getpaymentqrcode")["transactionId"];

            // The control route answers with the status the service gave to PicPay's notification,
            // which must be 200.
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
            // Cancelling a paid payment marks it inactive ('I'), unpaid and locked.
            Assert.Equal(('I', false, true), (stored.Status, stored.Success, stored.IsLocked));
            // Queries the gateway directly, with its token header, to confirm the refund reached
            // it.
            Assert.Equal("refunded", (string)Api.Send(HttpMethod.Get, "picpay/payments/" + reference + "/status", null, null, Api.Gateway, "x-picpay-token", "picpay-token").body["status"]);
        }

        [Theory]
        [InlineData(true, HttpStatusCode.Accepted)]    // already cancelled, so locked
        [InlineData(false, HttpStatusCode.NotFound)]   // no such transaction
        public void Cancel_of_a_locked_or_unknown_transaction_does_nothing(bool locked, HttpStatusCode expected)
        {
            // "0" serves as an id no transaction has. In the locked case it is replaced by a fresh
            // payment that is cancelled once, and the answer to that first cancel is not checked.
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
