/*
 * Covers card payments made as stone-client through the default routes: per-user payments under
 * api/users/{id}/payments, saved-card sales under api/instant, notifications under
 * api/notifications, and error details. Charge makes a new user with an address and pays with a
 * given card. Full makes a full sale that also saves the card and returns its instantBuyKey, and
 * later calls reuse those ids. Stored reads a sale's status, success and lock flags as one
 * comma-separated string, so a single assert checks all three. NewUser and NewAddress come from
 * UsersTests.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Norvorio.Payment.Tests.Jobs.Users.UsersTests;

namespace Norvorio.Payment.Tests.Jobs.Stone
{
    /// <summary>
    /// Card payments through the default gateway (issue 9): stone-client, PaymentService and the in-process Stone SDK
    /// stand-in of the started service. A saved card (instant-buy key) is known to the stand-in until the service restarts.
    /// </summary>
    public class StoneTests
    {
        const string Client = "stone-client";

        /// <summary>
        /// A 16-character hex slice of a new GUID keeps each order unique across tests that share
        /// the database.
        /// </summary>
        static string Order() => "stone-" + Guid.NewGuid().ToString("N").Substring(0, 16);

        /// <summary>Stored TRANSACTIONSTATUSID,SUCCESS,ISLOCKED of a sale.</summary>
        static string Stored(string saleTransactionId) =>
            (string)Api.Scalar("SELECT CONCAT_WS(',', TRANSACTIONSTATUSID, SUCCESS, ISLOCKED) FROM CPS_TRANSACTIONS WHERE SALETRANSACTIONID = @p0", saleTransactionId);

        /// <summary>
        /// Every call makes its own user, so that user's payment list holds exactly this one sale.
        /// The answered transactionId is the sale id that Stored expects.
        /// </summary>
        static (string userId, string order, string transactionId) Charge(string cardNumber = "4111111111111111")
        {
            var userId = NewUser();
            NewAddress(userId);
            var order = Order();
            var (status, body) = Api.Send(HttpMethod.Post, $"api/users/{userId}/payments", Client, new { clientOrderId = order, valueInCents = 1500, cardNumber, validThru = "2030-12-01", securityCode = "123", holderName = "MARIA SILVA", creditCardBrand = "Visa" });
            Assert.Equal(HttpStatusCode.Created, status);
            return (userId, order, (string)body["transactionId"]);
        }

        /// <summary>
        /// The order is the only part a caller chooses, so the same body can be resent to reach the
        /// duplicate-order check.
        /// </summary>
        static object FullBody(string order) => new
        {
            user = new { fullName = "Carla Dias", email = "carla@example.com", birthDate = "1980-01-20", fiscalDocument = "39053344705", gender = "F", ddd = 11, phoneNumber = 987654321 },
            address = new { street = "Rua C", houseNumber = 5, district = "Centro", city = "Campinas", state = "SP", country = "Brasil", zipCode = "13010000", addressType = "C" },
            paymentInformation = new { clientOrderId = order, valueInCents = 2500, cardNumber = "5555555555554444", validThru = "2031-06-01", securityCode = "321", holderName = "CARLA DIAS", creditCardBrand = "Mastercard" }
        };

        static JToken Full(string order)
        {
            var (status, body) = Api.Send(HttpMethod.Post, "api/instant/full", Client, FullBody(order));
            Assert.Equal(HttpStatusCode.Created, status);
            return body;
        }

        /// <summary>
        /// A null credentials value sends no Authorization header at all; otherwise the
        /// client:secret pair is sent as HTTP Basic. No client key is passed, so the caller is
        /// identified only by the Basic credentials.
        /// </summary>
        static HttpStatusCode Notify(string credentials, object notification) => Api.Send(HttpMethod.Post, "api/notifications", null, notification, null,
            credentials == null ? new string[0] : new[] { "Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)) }).status;

        [Theory]
        [InlineData("4111111111111111", true, "6,1,0")]   // approved, then captured
        [InlineData("4111111111111112", false, "3,0,0")]  // declined (Luhn): stored as denied, no error rows
        public void Charge_a_card_stores_the_captured_or_declined_sale(string cardNumber, bool approved, string stored)
        {
            var (userId, _, transactionId) = Charge(cardNumber);

            // One row check shows the sale captured or denied, and the per-user lookup must agree
            // through its success flag.
            Assert.Equal(stored, Stored(transactionId));
            Assert.Equal(approved, (bool)Api.Send(HttpMethod.Get, $"api/users/{userId}/payments/{transactionId}", Client).body["success"]);
            // Even a declined card writes no ERRORS rows. The count is compared as a long, hence
            // 0L.
            Assert.Equal(0L, Api.Scalar("SELECT COUNT(*) FROM ERRORS E JOIN CPS_TRANSACTIONS T ON T.TRANSACTIONID = E.TRANSACTIONID WHERE T.SALETRANSACTIONID = @p0", transactionId));
        }

        [Fact]
        public void Look_up_payments_of_a_user_and_store_the_anti_fraud_answer()
        {
            (string userId, string order, string transactionId) sale;
            // Anti-fraud is switched on for stone-client only around this one charge. The finally
            // block switches it off again even if Charge fails, so other tests of this client
            // charge without it.
            Api.Scalar("UPDATE SALECLIENTS SET ENABLEANTIFRAUD = @p0 WHERE SALECLIENTKEY = @p1", 1, Client);
            try { sale = Charge(); }
            finally { Api.Scalar("UPDATE SALECLIENTS SET ENABLEANTIFRAUD = @p0 WHERE SALECLIENTKEY = @p1", 0, Client); }

            var list = Api.Send(HttpMethod.Get, $"api/users/{sale.userId}/payments", Client).body;
            var byId = Api.Send(HttpMethod.Get, $"api/users/{sale.userId}/payments/{sale.transactionId}", Client).body;
            // The user segment 0 is no user's id, so this lookup finds the sale by its client
            // order alone.
            var byOrder = Api.Send(HttpMethod.Get, $"api/users/0/payments/clientNsu/{sale.order}", Client).body;

            // Assert.Single holds because Charge made a fresh user.
            Assert.Equal(sale.transactionId, (string)Assert.Single(list)["saleTransactionId"]);
            Assert.Equal(6, (int)byId["transactionStatusId"]);
            // The anti-fraud answer is stored in FRAUDANALYSIS against the sale's internal
            // TRANSACTIONID.
            Assert.Equal("Aprovado", Api.Scalar("SELECT F.RETURNMESSAGE FROM FRAUDANALYSIS F JOIN CPS_TRANSACTIONS T ON T.TRANSACTIONID = F.TRANSACTIONID WHERE T.SALETRANSACTIONID = @p0", sale.transactionId));
            Assert.Equal(sale.transactionId, (string)byOrder["saleTransactionId"]);
        }

        [Fact]
        public void Cancel_payment_voids_it_and_locks_it()
        {
            var (userId, _, transactionId) = Charge();

            // Cancel answers 202 and leaves status 8 with SUCCESS still 1 and the sale locked.
            Assert.Equal(HttpStatusCode.Accepted, Api.Send(HttpMethod.Delete, $"api/users/{userId}/payments/{transactionId}", Client).status);

            Assert.Equal("8,1,1", Stored(transactionId));
        }

        [Fact]
        public void Full_sale_answers_the_instant_buy_key_and_refuses_the_same_order_again()
        {
            var order = Order();

            var sale = Full(order);
            // The same body and the same order a second time: the service refuses the duplicate
            // with 409.
            var again = Api.Send(HttpMethod.Post, "api/instant/full", Client, FullBody(order));

            Assert.True(Guid.TryParse((string)sale["instantBuyKey"], out _));
            Assert.Equal("6,1,0", Stored((string)sale["saleTransactionId"]));
            Assert.Equal(HttpStatusCode.Conflict, again.status);
        }

        [Fact]
        public void Charge_a_saved_card()
        {
            var key = (string)Full(Order())["instantBuyKey"];

            // Charging a saved card sends the key with the security code, a new order and an
            // amount, but no card number.
            var (status, body) = Api.Send(HttpMethod.Post, "api/instant", Client, new { instantKey = key, securityCode = "321", valueInCents = 990, clientOrderId = Order() });

            Assert.Equal(HttpStatusCode.Created, status);
            Assert.Equal("6,1,0", Stored((string)body["saleTransactionId"]));
        }

        [Fact]
        public void Look_up_by_instant_buy_key()
        {
            var order = Order();
            var sale = Full(order);
            string key = (string)sale["instantBuyKey"], transactionId = (string)sale["saleTransactionId"];

            var list = Api.Send(HttpMethod.Get, $"api/instant/{key}", Client).body;
            var byId = Api.Send(HttpMethod.Get, $"api/instant/{key}/payments/{transactionId}", Client).body;
            var byOrder = Api.Send(HttpMethod.Get, $"api/instant/{key}/payments/clientOrder/{order}", Client).body;

            Assert.Contains(list, t => (string)t["saleTransactionId"] == transactionId);
            Assert.Equal(order, (string)byId["clientOrderId"]);
            Assert.Equal(transactionId, (string)byOrder["saleTransactionId"]);
        }

        [Fact]
        public void Cancel_by_instant_buy_key_cancels_once_then_the_lock_answers()
        {
            var sale = Full(Order());
            var path = $"api/instant/{sale["instantBuyKey"]}/payments/{sale["saleTransactionId"]}";
            // Counts the sale's history rows, to show that the second cancel writes none.
            const string histories = "SELECT COUNT(*) FROM CPS_TRANSACTIONHISTS H JOIN CPS_TRANSACTIONS T ON T.TRANSACTIONID = H.TRANSACTIONID WHERE T.SALETRANSACTIONID = @p0";

            Assert.Equal(HttpStatusCode.Accepted, Api.Send(HttpMethod.Delete, path, Client).status);
            Assert.Equal("8,1,1", Stored((string)sale["saleTransactionId"]));
            var updates = Api.Scalar(histories, (string)sale["saleTransactionId"]);

            // The lock makes the repeated cancel answer 202 again without touching the sale.
            Assert.Equal(HttpStatusCode.Accepted, Api.Send(HttpMethod.Delete, path, Client).status);
            Assert.Equal(updates, Api.Scalar(histories, (string)sale["saleTransactionId"]));
        }

        [Fact]
        public void Chargebacks_of_a_period()
        {
            var sale = Full(Order());
            var transactionId = (string)sale["saleTransactionId"];
            // A Chargedback notification sent with the client's Basic secret moves the sale to
            // status 12, which the listing for today must then show.
            Notify("stone-client:stone-secret", new { orderKey = sale["orderKey"], amountInCents = 2500,
                creditCardTransaction = new { creditCardTransactionStatus = "Chargedback" } });
            var today = DateTime.Today.ToString("dd-MM-yyyy");

            var (status, body) = Api.Send(HttpMethod.Get, $"api/instant/chargeback/start/{today}/end/{today}", Client);

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains(body, t => (string)t["saleTransactionId"] == transactionId && (int)t["transactionStatusId"] == 12);
        }

        [Fact]
        public void Error_details_of_a_refused_sale()
        {
            // A saved card the Stone stand-in does not know: it refuses the sale (400) with its error rows.
            var key = (string)Full(Order())["instantBuyKey"];
            // The copy points at the same user, address and payment info under a new GUID, so the
            // database knows the key while the gateway does not.
            var unknownKey = Guid.NewGuid().ToString();
            Api.Scalar("INSERT INTO INSTANTBUY (INSTANTBUYKEY, USERID, ADDRESSID, PAYMENTINFOID) SELECT @p0, USERID, ADDRESSID, PAYMENTINFOID FROM INSTANTBUY WHERE INSTANTBUYKEY = @p1", unknownKey, key);
            var order = Order();

            var refused = Api.Send(HttpMethod.Post, "api/instant", Client, new { instantKey = unknownKey, securityCode = "321", valueInCents = 700, clientOrderId = order });
            // Error details are looked up by client order. They must report category RequestError
            // and one error item for the CreditCard field, matching the creditCard model-state
            // entry of the 400.
            var details = Api.Send(HttpMethod.Get, "api/paymentDetails/clientNsu/" + order, Client).body;

            Assert.Equal(HttpStatusCode.BadRequest, refused.status);
            Assert.NotNull(refused.body["modelState"]["creditCard"]);
            Assert.Equal("RequestError", (string)details["category"]);
            Assert.Equal("CreditCard", (string)Assert.Single(details["errorItems"])["errorField"]);
        }

        [Fact]
        public void Postback_stores_the_notified_status()
        {
            var sale = Full(Order());

            var status = Notify("stone-client:stone-secret", new { orderKey = sale["orderKey"], amountInCents = 2500,
                creditCardTransaction = new { creditCardTransactionStatus = "Refunded", authorizedAmountInCents = 2500, capturedAmountInCents = 2500 } });

            Assert.Equal(HttpStatusCode.OK, status);
            // A Refunded notification stores status 11 and locks the sale, while SUCCESS stays 1.
            Assert.Equal("11,1,1", Stored((string)sale["saleTransactionId"]));
        }

        [Theory]
        [InlineData("stone-client:wrong-secret", HttpStatusCode.Unauthorized)]
        [InlineData(null, HttpStatusCode.Unauthorized)]
        [InlineData("stone-client:stone-secret", HttpStatusCode.NotFound)]
        public void Postback_of_an_unknown_order_needs_the_client_secret(string credentials, HttpStatusCode expected)
        {
            // Credentials are checked before the order: a wrong or missing secret gets 401, and
            // only the right one reaches the lookup, which answers 404 for a random order key.
            Assert.Equal(expected, Notify(credentials, new { orderKey = Guid.NewGuid().ToString(), amountInCents = 100 }));
        }

        [Theory]
        [InlineData("GET", "api/users/no-such-user/payments/no-such-transaction")]
        [InlineData("GET", "api/users/0/payments/clientNsu/no-such-order")]
        [InlineData("GET", "api/instant/no-such-key/payments/no-such-transaction")]
        [InlineData("GET", "api/instant/no-such-key/payments/clientOrder/no-such-order")]
        [InlineData("DELETE", "api/instant/no-such-key/payments/no-such-transaction")]
        public void Unknown_transaction_answers_404(string method, string path)
        {
            // Each of these routes, whether a listing, a single lookup or a DELETE, answers 404
            // for ids that match nothing.
            Assert.Equal(HttpStatusCode.NotFound, Api.Send(new HttpMethod(method), path, Client).status);
        }
    }
}
