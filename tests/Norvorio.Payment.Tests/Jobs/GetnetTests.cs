/*
 * Calls the getnet-client endpoints over HTTP on the running service and checks the stored rows,
 * plus one direct check of GetnetService's status mapping that makes no HTTP call. Sale returns
 * the status and body without asserting them, so refusal tests can inspect the failure, and it
 * takes the client key so the token test can use a second client. A refused card still answers 201
 * and is stored unsuccessful with the status its error maps to. The token test builds a getnet
 * client whose OAuth secret is NULL and expects a 500 with no row stored.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Norvorio.Payment.Services;
using Norvorio.Payment.Services.Getnet.GetNet.API.Request;
using Xunit;

namespace Norvorio.Payment.Tests.Jobs.Getnet
{
    /// <summary>Jobs of api/getnet/instant (client getnet-client) through GetnetService and the gateway stand-in.</summary>
    public class GetnetTests
    {
        const string Client = "getnet-client";

        static (HttpStatusCode status, Newtonsoft.Json.Linq.JToken body) Sale(string client, string clientOrderId, string cardNumber = "4111111111111111") =>
            Api.Send(HttpMethod.Post, "api/getnet/instant/full", client, Api.FullPayment(clientOrderId, cardNumber));

        [Fact]
        public void Full_sale_is_paid_and_stored_captured()
        {
            var order = Api.NewOrder("GETNET");

            // Each sale uses a fresh order id from Api.NewOrder, so stored rows never mix between
            // tests.
            var (status, body) = Sale(Client, order);

            Assert.Equal(HttpStatusCode.Created, status);
            Assert.Equal(6, (int)body["transactionStatusId"]);
            var stored = Api.Stored(order);
            Assert.Equal(1, (int)stored["SUCCESS"]);
            Assert.Equal(1500L, (long)stored["AMMOUNTINCENTS"]);
            Assert.Equal("GETNET", (string)stored["AQUIRERNAME"]);
            // The NSU answered to the client is the same one stored on the row.
            Assert.Equal((string)body["ctfNsu"], (string)stored["CTFNSU"]);
        }

        [Fact]
        public void Payment_is_looked_up_by_its_transaction_id()
        {
            var order = Api.NewOrder("GETNET");
            var id = (string)Sale(Client, order).body["saleTransactionId"];

            var (status, body) = Api.Send(HttpMethod.Get, "api/getnet/instant/payments/" + id, Client);

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(order, (string)body["clientOrderId"]);
            Assert.Equal(6, (int)body["transactionStatusId"]);
        }

        [Fact]
        public void Refused_card_is_stored_with_the_status_its_error_code_maps_to()
        {
            var order = Api.NewOrder("GETNET");

            var (status, body) = Sale(Client, order, "4111111111111112");   // PAYMENTS-014

            Assert.Equal(HttpStatusCode.Created, status);
            // The refusal answers 201, yet both the answer and the row carry status 2, with
            // success 0 and the gateway's message stored.
            Assert.Equal(2, (int)body["transactionStatusId"]);
            var stored = Api.Stored(order);
            Assert.Equal(0, (int)stored["SUCCESS"]);
            Assert.Equal(2, (int)stored["TRANSACTIONSTATUSID"]);
            Assert.Equal("Cartao invalido", (string)stored["AQUIRERMESSAGE"]);
        }

        [Theory]
        [InlineData("NOT_APPROVED", "PAYMENTS-014", 2)]      // invalid number: no own status, the name's
        [InlineData("NOT_APPROVED", "PAYMENTS-033", 1009)]   // expired (ValidThru in the past never reaches the gateway)
        [InlineData("BAD_REQUEST", null, 9999)]
        public void Error_codes_map_to_the_stored_status(string name, string errorCode, int statusId)
        {
            // Success false with the error name; a detail is added only when an error code is
            // given, so the last case has none.
            var response = new CreditPaymentResponse { Success = false, ErrorCode = name, Details = new List<PaymentDetail>() };
            if (errorCode != null)
                response.Details.Add(new PaymentDetail { ErrorCode = errorCode });

            // The mapping uses none of the six constructor dependencies, so all are null; a detail
            // code with its own status (PAYMENTS-033, 1009) wins, PAYMENTS-014 falls back to
            // NOT_APPROVED's 2, and BAD_REQUEST without details gives 9999.
            Assert.Equal(statusId, new GetnetService(null, null, null, null, null, null).GetTransactionStatusId(response));
        }

        [Fact]
        public void Refused_token_request_fails_the_sale_and_stores_nothing()
        {
            // A sale client of mode getnet whose OAuth client secret is missing, so the gateway refuses the token.
            Api.Row("INSERT IGNORE INTO SALECLIENTS (SALECLIENTID, CONFIGURATIONID, DESCRIPTION, SALECLIENTKEY) VALUES (1101, 1101, 'Getnet without OAuth secret', @p0)", "getnet-refused-client");
            // REPLACE copies getnet-client's configuration row into id 1101 on every run, with
            // ACLIENTSECRET set to NULL and the new client key.
            Api.Row("REPLACE INTO CONFIGURATIONS (CONFIGURATIONID, CLIENTID, CLIENTSECRET, MERCHANTKEY, ACLIENTID, ACLIENTSECRET, DESCRIPTION, AQUIRERURL, OAUTHURL, CARDTOKENURL, SALECLIENTID, CSMID) " +
                "SELECT 1101, @p0, CLIENTSECRET, MERCHANTKEY, ACLIENTID, NULL, DESCRIPTION, AQUIRERURL, OAUTHURL, CARDTOKENURL, 1101, CSMID FROM CONFIGURATIONS WHERE CLIENTID = @p1", "getnet-refused-client", Client);
            var order = Api.NewOrder("GETNET");

            var (status, body) = Sale("getnet-refused-client", order);

            // The token failure surfaces as a 500 whose exceptionMessage is the service's own
            // text, and the sale is never stored.
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("Falha na solicitação do AuthToken", (string)body["exceptionMessage"]);
            Assert.Null(Api.Stored(order));
        }
    }
}
