/*
 * Drives the cielo-client endpoints over HTTP on the running service, then checks the JSON answer
 * and the rows stored, read through Api.Stored and Api.Row. Each test makes its own order id with
 * Api.NewOrder, and Sale posts a full card payment and requires 201 Created. Saved-card tests
 * first run a full sale to obtain an instant buy key, then charge or cancel through that key. The
 * retry test writes directly to the gateway at Api.Gateway and to the NOTCAPTUREDTRAN table, to
 * set up a sale the service has not captured. Refusal paths are checked through the status code
 * and the message or return fields of the body.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Norvorio.Payment.Tests.Jobs.Cielo
{
    /// <summary>Jobs of api/cielo/instant (client cielo-client) through CieloService and the gateway stand-in.</summary>
    public class CieloTests
    {
        /// <summary>
        /// The sale client key sent with every request in this class.
        /// </summary>
        const string Client = "cielo-client";

        /// <summary>
        /// cardType is passed straight on to Api.FullPayment; only the debit test sets it.
        /// </summary>
        static JToken Sale(string clientOrderId, string cardNumber = "4111111111111111", string cardType = null)
        {
            var (status, body) = Api.Send(HttpMethod.Post, "api/cielo/instant/full", Client, Api.FullPayment(clientOrderId, cardNumber, cardType));
            Assert.Equal(HttpStatusCode.Created, status);
            return body;
        }

        [Fact]
        public void Full_sale_validates_captures_and_stores_the_sale_and_the_cards_instant_buy_key()
        {
            var order = Api.NewOrder("CIELO");

            var sale = Sale(order);

            // Status 6 appears both in the answer and in the stored row, and PM_CODE 1 marks a
            // credit card here, against 2 for the debit sale below.
            Assert.Equal(6, (int)sale["transactionStatusId"]);
            var stored = Api.Stored(order);
            Assert.Equal(1500L, (long)stored["AMMOUNTINCENTS"]);
            Assert.Equal(6, (int)stored["TRANSACTIONSTATUSID"]);
            Assert.Equal(1, (int)stored["PM_CODE"]);
            Assert.NotNull((string)stored["CTFNSU"]);
            // The key answered to the client is the one saved on the transaction, and it has its
            // own INSTANTBUY row.
            Assert.Equal((string)sale["instantBuyKey"], (string)stored["CARDIDINSTANTBUY"]);
            Assert.NotNull(Api.Row("SELECT * FROM INSTANTBUY WHERE INSTANTBUYKEY = @p0", (string)sale["instantBuyKey"]));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]   // the 3DS-authenticated form
        public void Saved_card_is_charged_by_its_instant_buy_key(bool authenticated)
        {
            // The first order only produces the saved card's key; the second order is the one
            // charged with it.
            var key = (string)Sale(Api.NewOrder("CIELO"))["instantBuyKey"];
            var order = Api.NewOrder("CIELO");
            // The two anonymous types differ, so one branch is cast to object to give the
            // conditional expression a common type; the authenticated form adds the cavv, xid and
            // eci fields.
            var payment = authenticated
                ? (object)new { instantKey = key, clientOrderId = order, valueInCents = 2500, securityCode = "123", cavv = "AAABB2gHA1B5EFNjWQcDAAAAAAB=", xid = "Uk5ZanBHcWw2RjRCbEN5dGtiMTB=", eci = 5 }
                : new { instantKey = key, clientOrderId = order, valueInCents = 2500, securityCode = "123" };

            var (status, body) = Api.Send(HttpMethod.Post, "api/cielo/instant", Client, payment);

            Assert.Equal(HttpStatusCode.Created, status);
            Assert.Equal(6, (int)body["transactionStatusId"]);
            Assert.Equal(2500L, (long)Api.Stored(order)["AMMOUNTINCENTS"]);
        }

        [Fact]
        public void Saved_card_sale_cancelled_by_its_instant_buy_key_is_stored_cancelled_once()
        {
            var key = (string)Sale(Api.NewOrder("CIELO"))["instantBuyKey"];
            var order = Api.NewOrder("CIELO");
            // The id of the sale charged by key, which forms the cancel path together with the
            // key.
            var id = (string)Api.Send(HttpMethod.Post, "api/cielo/instant", Client, new { instantKey = key, clientOrderId = order, valueInCents = 2500, securityCode = "123" }).body["saleTransactionId"];
            var path = $"api/instant/{key}/payments/{id}";

            Assert.Equal(HttpStatusCode.Accepted, Api.Send(HttpMethod.Delete, path, Client).status);
            Assert.Equal(8, (int)Api.Stored(order)["TRANSACTIONSTATUSID"]);
            // A repeated DELETE still answers 202 and leaves status 8, so cancelling twice stores
            // the cancellation only once.
            Assert.Equal(HttpStatusCode.Accepted, Api.Send(HttpMethod.Delete, path, Client).status);
            Assert.Equal(8, (int)Api.Stored(order)["TRANSACTIONSTATUSID"]);
        }

        [Fact]
        public void Payment_is_looked_up_by_its_transaction_id()
        {
            var order = Api.NewOrder("CIELO");
            var id = (string)Sale(order)["saleTransactionId"];

            var (status, body) = Api.Send(HttpMethod.Get, "api/cielo/instant/payments/" + id, Client);

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(order, (string)body["clientOrderId"]);
            Assert.Equal(6, (int)body["transactionStatusId"]);
        }

        [Fact]
        public void Payments_of_a_user_are_only_the_sale_clients_own()
        {
            var order = Api.NewOrder("CIELO");
            Sale(order);
            // The user's UID is read from the V_TRANSACTIONS view, since the sale answer does not
            // carry it.
            var user = (string)Api.Row("SELECT USERUID FROM V_TRANSACTIONS WHERE CLIENTORDERID = @p0", order)["USERUID"];
            var other = Api.NewOrder("STONE");
            // Gives the same user a payment made under stone-client, which the cielo-client
            // listing must leave out.
            Assert.Equal(HttpStatusCode.Created, Api.Send(HttpMethod.Post, $"api/users/{user}/payments", "stone-client", new { clientOrderId = other, valueInCents = 1500, cardNumber = "4111111111111111", validThru = "2030-12-01", securityCode = "123", holderName = "MARIA TESTE", creditCardBrand = "Visa" }).status);

            var (status, body) = Api.Send(HttpMethod.Get, $"api/users/{user}/payments", Client);

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains(order, body.Select(p => (string)p["clientOrderId"]));
            Assert.DoesNotContain(other, body.Select(p => (string)p["clientOrderId"]));
        }

        [Fact]
        public void Cancel_voids_the_sale_at_the_gateway_and_stores_it_cancelled()
        {
            var order = Api.NewOrder("CIELO");
            var sale = Sale(order);

            // Cancel addresses the sale by the orderKey from the sale answer, and the answer
            // brings back the same saleTransactionId.
            var (status, body) = Api.Send(HttpMethod.Post, "api/cielo/instant/cancel", Client, new { orderKey = (string)sale["orderKey"] });

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(8, (int)body["status"]);
            Assert.Equal((string)sale["saleTransactionId"], (string)body["saleTransactionId"]);
            Assert.Equal(8, (int)Api.Stored(order)["TRANSACTIONSTATUSID"]);
        }

        [Theory]
        [InlineData(true, "Transação já cancelada pelo cliente.")]
        [InlineData(false, "Transação não encontrada.")]
        public void Cancel_is_refused_for_an_already_cancelled_or_unknown_transaction(bool known, string message)
        {
            // A known key is sold and cancelled once, so the call below is its second cancel; an
            // unknown key is a new Guid that was never stored.
            var orderKey = known ? (string)Sale(Api.NewOrder("CIELO"))["orderKey"] : Guid.NewGuid().ToString();
            if (known)
                Assert.Equal(HttpStatusCode.OK, Api.Send(HttpMethod.Post, "api/cielo/instant/cancel", Client, new { orderKey }).status);

            var (status, body) = Api.Send(HttpMethod.Post, "api/cielo/instant/cancel", Client, new { orderKey });

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(message, (string)body["message"]);
        }

        [Fact]
        public void Token_3ds_is_the_gateways_token()
        {
            // The body describes the merchant for the 3DS token request; the test checks only that
            // a bearer token comes back.
            var (status, body) = Api.Send(HttpMethod.Post, "api/cielo/instant/gettoken3ds", Client, new { establishmentCode = "1006993069", merchantName = "Loja", mcc = "5912" });

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.False(string.IsNullOrEmpty((string)body["access_token"]));
            Assert.Equal("bearer", (string)body["token_type"]);
        }

        [Theory]
        [InlineData("4111111111111112", "12/2030", "14", "Cartao invalido")]
        [InlineData("4111111111111111", "12/2020", "54", "Cartao vencido")]
        public void Card_check_answers_the_zero_auth_refusal_of_an_invalid_card(string cardNumber, string expiration, string code, string message)
        {
            // CardNumber is sent as a JSON number, hence the long.Parse.
            var card = new { CardNumber = long.Parse(cardNumber), HolderName = "MARIA TESTE", ExpirationDate = expiration, SecurityCode = "123", CreditCardBrand = "Visa" };

            var (status, body) = Api.Send(HttpMethod.Post, "api/cielo/instant/checkcreditcard", Client, card);

            // A refused card still answers 201; the refusal shows only in returnCode and
            // returnMessage.
            Assert.Equal(HttpStatusCode.Created, status);
            Assert.Equal(code, (string)body["returnCode"]);
            Assert.Equal(message, (string)body["returnMessage"]);
        }

        [Theory]
        [InlineData("4111111111111112", "Cartao invalido")]   // refused by the zero auth
        [InlineData("4111111111111152", "Nao Autorizada")]    // valid card, sale denied: not captured
        public void Full_sale_of_a_refused_card_answers_400_with_the_gateways_message_and_stores_nothing(string cardNumber, string message)
        {
            var order = Api.NewOrder("CIELO");

            // The first card fails the zero auth and the second passes it but has its sale denied;
            // both answer 400 with the gateway's message, and no row is stored.
            var (status, body) = Api.Send(HttpMethod.Post, "api/cielo/instant/full", Client, Api.FullPayment(order, cardNumber));

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(message, (string)body["message"]);
            Assert.Null(Api.Stored(order));
        }

        [Fact]
        public void Debit_sale_is_not_captured_by_the_service_and_saves_no_card()
        {
            var order = Api.NewOrder("CIELO");

            // A debit card type changes the stored payment mode and leaves out both capture and
            // card saving.
            var sale = Sale(order, "5555555555554444", "DebitCard");

            var stored = Api.Stored(order);
            Assert.Equal(2, (int)stored["PM_CODE"]);
            Assert.Equal(6, (int)stored["TRANSACTIONSTATUSID"]);   // the gateway's own Status 2
            Assert.Null((string)stored["CTFNSU"]);                 // no capture proof of sale
            Assert.Null((string)sale["instantBuyKey"]);
        }

        [Fact]
        public void Retry_captures_the_queued_not_captured_sales()
        {
            // An authorised, not captured sale at the gateway, queued as the capture failure path would; the retry
            // goes through every pending row, so rows left by earlier runs (unknown to a restarted stand-in) are cleared first.
            Api.Row("UPDATE NOTCAPTUREDTRAN SET PENDING = @p0 WHERE PENDING = @p1", 0, 1);
            // The merchant credentials of cielo-client, sent as headers so the sale can be created
            // at the gateway without the service.
            var merchant = Api.Row("SELECT ACLIENTID, MERCHANTKEY FROM CONFIGURATIONS WHERE CLIENTID = @p0", Client);
            var sale = new { MerchantOrderId = Api.NewOrder("CIELO"), Payment = new { Type = "CreditCard", Amount = 900, CreditCard = new { CardNumber = "4111111111111111", ExpirationDate = "12/2030" } } };
            // A sale posted straight to the gateway is authorised but not captured; its PaymentId
            // is the request id the service will capture.
            var paymentId = (string)Api.Send(HttpMethod.Post, "cielo/1/sales/", Client, sale, Api.Gateway,
                "MerchantId", (string)merchant["ACLIENTID"], "MerchantKey", (string)merchant["MERCHANTKEY"]).body["Payment"]["PaymentId"];
            // A random payment info id above one billion, e.g. Next returning 5 gives 1000000005,
            // so that it can be picked out of the retry answer.
            var paymentInfoId = 1000000000L + new Random().Next(1, int.MaxValue);
            // Queues the sale as a capture failure would, with no PENDING value given.
            Api.Row("INSERT INTO NOTCAPTUREDTRAN (REQUESTID, REGDATE, PAYMENTINFOID, APIERRORRESPONSE, USERID, AMOUNT) VALUES (@p0, NOW(), @p1, 'timeout', 0, 900)", paymentId, paymentInfoId);

            var (status, body) = Api.Send(HttpMethod.Post, "api/cielo/instant/retrytransactioncapture", Client);

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((int)body["capturedTransactions"] >= 1);
            Assert.Contains(paymentInfoId, body["paymentInfoIds"].Select(i => (long)i));
            // After a successful capture the queued row is marked PENDING 0.
            Assert.Equal(0, (int)Api.Row("SELECT PENDING FROM NOTCAPTUREDTRAN WHERE REQUESTID = @p0", paymentId)["PENDING"]);
        }

        [Fact]
        public void Retry_capture_failure_answers_its_message_without_the_stack_trace()
        {
            // stone-client's service keeps no capture queue and throws.
            var (status, body) = Api.Send(HttpMethod.Post, "api/cielo/instant/retrytransactioncapture", "stone-client");

            Assert.Equal(HttpStatusCode.BadRequest, status);
            // The message is the default text of NotSupportedException, answered as a 400.
            Assert.Equal("Specified method is not supported.", (string)body["message"]);
        }
    }
}
