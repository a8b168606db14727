/*
 * Drives the MundiPagg instant-buy routes under api/mundipagg/instant/ over HTTP as
 * mundipagg-client, then checks both the JSON answers and the rows left in the database. Most
 * tests start with Sale, which posts a full payment with a card the gateway accepts. Its answer
 * supplies the instantBuyKey and saleTransactionId that later lookup, charge and cancel calls are
 * built from. Each order comes from Api.NewOrder, so tests sharing one database do not clash on a
 * client order id. One test writes a status straight into CPS_TRANSACTIONS before listing, instead
 * of reaching it through a route.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Norvorio.Payment.Tests.Jobs.MundiPagg
{
    /// <summary>Jobs of api/mundipagg/instant (client mundipagg-client) through MundiPaggService and the MundiAPI.PCL stand-in.</summary>
    public class MundiPaggTests
    {
        const string Client = "mundipagg-client";
        /// <summary>
        /// The trailing slash matters: suffixes such as "full" or a key are appended directly, and
        /// the saved-card charge posts to the bare path.
        /// </summary>
        const string Path = "api/mundipagg/instant/";

        /// <summary>
        /// Fails the calling test unless the full payment answers 201, so callers can read
        /// instantBuyKey and saleTransactionId from the body without checking the status
        /// themselves.
        /// </summary>
        static JToken Sale(string clientOrderId)
        {
            var (status, body) = Api.Send(HttpMethod.Post, Path + "full", Client, Api.FullPayment(clientOrderId, "4111111111111111"));
            Assert.Equal(HttpStatusCode.Created, status);
            return body;
        }

        [Fact]
        public void Full_sale_answers_201_when_captured_and_saves_the_card()
        {
            var order = Api.NewOrder("MUNDI");

            var sale = Sale(order);

            // 6 is the status a captured sale carries here, and the stored row must agree with the
            // answer.
            Assert.Equal(6, (int)sale["transactionStatusId"]);
            var stored = Api.Stored(order);
            Assert.Equal(6, (int)stored["TRANSACTIONSTATUSID"]);
            // The answered key must match the one written on the transaction row and must also
            // have its own INSTANTBUY row.
            Assert.Equal((string)sale["instantBuyKey"], (string)stored["CARDIDINSTANTBUY"]);
            Assert.NotNull(Api.Row("SELECT * FROM INSTANTBUY WHERE INSTANTBUYKEY = @p0", (string)sale["instantBuyKey"]));
        }

        [Fact]
        public void Safetypay_sale_is_stored_pending()
        {
            var order = Api.NewOrder("MUNDI");
            // Only the user and address sections of a full payment are reused, so the card number
            // passed here never reaches the request.
            var full = JObject.FromObject(Api.FullPayment(order, "0"));

            var (status, body) = Api.Send(HttpMethod.Post, Path + "safetypay", Client, new { user = full["user"], address = full["address"], clientOrderId = order, valueInCents = 4200 });

            Assert.Equal(HttpStatusCode.Created, status);
            // A SafetyPay sale is answered with status 4 rather than 6, and is stored with its
            // method name, its amount and the order key from the answer.
            Assert.Equal(4, (int)body["transactionStatusId"]);
            var stored = Api.Stored(order);
            Assert.Equal("safetypay", (string)stored["PAYMENTMETHODNAME"]);
            Assert.Equal(4200L, (long)stored["AMMOUNTINCENTS"]);
            Assert.Equal((string)body["orderKey"], (string)stored["ORDERKEY"]);
        }

        [Fact]
        public void Saved_card_is_charged_by_its_instant_buy_key()
        {
            // The key comes from an earlier captured sale, and the new charge sends only the key,
            // the order and the amount, with no card data.
            var key = (string)Sale(Api.NewOrder("MUNDI"))["instantBuyKey"];
            var order = Api.NewOrder("MUNDI");

            var (status, body) = Api.Send(HttpMethod.Post, Path, Client, new { instantKey = key, clientOrderId = order, valueInCents = 2500 });

            Assert.Equal(HttpStatusCode.Created, status);
            Assert.Equal(6, (int)body["transactionStatusId"]);
            Assert.Equal(2500L, (long)Api.Stored(order)["AMMOUNTINCENTS"]);
        }

        [Fact]
        public void Sale_is_looked_up_by_key_transaction_id_and_client_order()
        {
            var order = Api.NewOrder("MUNDI");
            var sale = Sale(order);
            string key = (string)sale["instantBuyKey"], id = (string)sale["saleTransactionId"];

            // Three lookups of the same sale: listing by key returns an array, while lookup by
            // transaction id and by client order each return a single payment.
            var byKey = Api.Send(HttpMethod.Get, Path + key, Client);
            var byId = Api.Send(HttpMethod.Get, Path + key + "/payments/" + id, Client);
            var byOrder = Api.Send(HttpMethod.Get, Path + key + "/payments/clientOrder/" + order, Client);

            Assert.Contains(byKey.body, p => (string)p["saleTransactionId"] == id);
            Assert.Equal(order, (string)byId.body["clientOrderId"]);
            Assert.Equal(id, (string)byOrder.body["saleTransactionId"]);
        }

        [Fact]
        public void Listing_by_key_leaves_out_the_users_payments_of_other_sales_clients()
        {
            var key = (string)Sale(Api.NewOrder("MUNDI"))["instantBuyKey"];
            // Finds the user behind the saved card, so that a second payment can be made for that
            // same user under stone-client.
            var userId = (string)Api.Scalar("SELECT U.USERUID FROM INSTANTBUY I JOIN USERS U ON U.USERID = I.USERID WHERE I.INSTANTBUYKEY = @p0", key);
            var other = Api.NewOrder("STONE");
            Assert.Equal(HttpStatusCode.Created, Api.Send(HttpMethod.Post, $"api/users/{userId}/payments", "stone-client", new { clientOrderId = other, valueInCents = 1500, cardNumber = "4111111111111111", validThru = "2030-12-01", securityCode = "123", holderName = "MARIA TESTE", creditCardBrand = "Visa" }).status);

            var (status, body) = Api.Send(HttpMethod.Get, Path + key, Client);

            Assert.Equal(HttpStatusCode.OK, status);
            // The listing is filtered by the calling sales client, so the user's Stone payment is
            // absent even though it belongs to the same user.
            Assert.DoesNotContain(body, p => (string)p["clientOrderId"] == other);
        }

        [Fact]
        public void Chargebacks_of_the_period_are_listed()
        {
            var id = (string)Sale(Api.NewOrder("MUNDI"))["saleTransactionId"];
            // Sets the sale to chargeback status 12 directly, and the listing for a period of just
            // today, in the dd-MM-yyyy form the route takes, must then return it.
            Api.Row("UPDATE CPS_TRANSACTIONS SET TRANSACTIONSTATUSID = 12 WHERE SALETRANSACTIONID = @p0", id);
            var today = DateTime.Today.ToString("dd-MM-yyyy");

            var (status, body) = Api.Send(HttpMethod.Get, Path + "chargeback/start/" + today + "/end/" + today, Client);

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains(body, p => (string)p["saleTransactionId"] == id && (int)p["transactionStatusId"] == 12);
        }

        [Fact]
        public void Cancel_answers_200_with_status_8()
        {
            var order = Api.NewOrder("MUNDI");
            var sale = Sale(order);

            // Cancel addresses the payment by key and transaction id, and status 8 is both
            // answered and stored.
            var (status, body) = Api.Send(HttpMethod.Delete, Path + sale["instantBuyKey"] + "/payments/" + sale["saleTransactionId"], Client);

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(8, (int)body["transactionStatusId"]);
            Assert.Equal(8, (int)Api.Stored(order)["TRANSACTIONSTATUSID"]);
        }

        [Fact]
        public void Refused_card_answers_400_with_the_acquirers_message_and_its_unpaid_charge_cannot_be_cancelled()
        {
            var key = (string)Sale(Api.NewOrder("MUNDI"))["instantBuyKey"];
            var order = Api.NewOrder("MUNDI");

            // This number differs from the accepted one only in its last digit and is refused. The
            // cancel below pairs the earlier sale's key with the refused sale's stored transaction
            // id.
            var (status, body) = Api.Send(HttpMethod.Post, Path + "full", Client, Api.FullPayment(order, "4111111111111112"));
            var stored = Api.Stored(order);
            var cancel = Api.Send(HttpMethod.Delete, Path + key + "/payments/" + stored["SALETRANSACTIONID"], Client);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith("Cartão inválido", (string)body["message"]);
            // The refused sale is still stored, with status 3, and cancelling it is refused with
            // 400 because it was never paid.
            Assert.Equal(3, (int)stored["TRANSACTIONSTATUSID"]);
            Assert.Equal(HttpStatusCode.BadRequest, cancel.status);
        }

        [Fact]
        public void Webhook_is_received()
        {
            var hook = new { id = "hook_1", type = "charge.paid", data = new { id = "ch_1", status = "paid" } };
            // The webhook authenticates with HTTP Basic over "client:secret", Base64-encoded from
            // UTF-8 bytes, and is sent as the header name and value that follow the body.
            var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Client + ":mundipagg-secret"));

            Assert.Equal(HttpStatusCode.OK, Api.Send(HttpMethod.Post, "api/notifications/mundipagg", Client, hook, null, "Authorization", basic).status);
        }
    }
}
