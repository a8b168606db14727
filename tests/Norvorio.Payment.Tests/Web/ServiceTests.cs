/*
 * Sends HTTP requests to the running service through Api.Send with a client key per request, and
 * reads the status code and JSON body it returns. The tests cover the Swagger document, that the
 * card check goes to each client's gateway, also under parallel requests, and the model validation
 * of users and addresses. The validation requests leave a required field out, so every answer is a
 * 400 listing errors and nothing is stored. SwitchOffBirthDateRule writes a database row before
 * the user cases so that one client key skips the birth date rule.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Norvorio.Payment.Tests.Web
{
    /// <summary>Calls the started service (App.config serviceUrl: nginx in front of fastcgi-mono-server4).</summary>
    public class ServiceTests
    {
        // A client key whose BIRTH_DATE rule is switched off in CLIENTVALIDATIONS (set here); stone-client has no row, so the rule applies.
        const string NoBirthDateClient = "web-tests-no-birth-date";

        [Fact]
        public void Swagger_document_lists_the_api_with_verbs_and_parameters()
        {
            // The Swagger document is fetched with a client key like any other call.
            var (status, doc) = Api.Send(HttpMethod.Get, "swagger/docs/v1", "stone-client");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("2.0", (string)doc["swagger"]);
            Assert.NotNull(doc["paths"]["/api/users"]["get"]);
            var put = doc["paths"]["/api/users/{id}"]["put"];
            // The user PUT must describe both binding sources: id from the route and userModel
            // from the body.
            Assert.Contains(put["parameters"], p => (string)p["name"] == "id" && (string)p["in"] == "path");
            Assert.Contains(put["parameters"], p => (string)p["name"] == "userModel" && (string)p["in"] == "body");
            Assert.NotNull(doc["paths"]["/api/cielo/instant/checkcreditcard"]["post"]);
        }

        [Fact]
        public void Each_request_is_served_by_the_gateway_of_its_client()
        {
            var card = new { CardNumber = 4111111111111111, HolderName = "MARIA TESTE", ExpirationDate = "12/2030", SecurityCode = "123", CreditCardBrand = "Visa" };

            var cielo = Api.Send(HttpMethod.Post, "api/cielo/instant/checkcreditcard", "cielo-client", card);
            var getnet = Api.Send(HttpMethod.Post, "api/cielo/instant/checkcreditcard", "getnet-client", card);

            // cielo-client: CieloService asks the Cielo zero-auth for the card; getnet-client: GetnetService does not validate cards.
            Assert.Equal(HttpStatusCode.Created, cielo.status);
            Assert.Equal("00", (string)cielo.body["returnCode"]);
            Assert.Equal(HttpStatusCode.BadRequest, getnet.status);
            Assert.DoesNotContain("returnCode", getnet.body.ToString());
        }

        [Fact]
        public void Concurrent_requests_are_each_served_by_the_gateway_of_their_client()
        {
            var card = new { CardNumber = 4111111111111111, HolderName = "MARIA TESTE", ExpirationDate = "12/2030", SecurityCode = "123", CreditCardBrand = "Visa" };

            // Forty requests alternate between the two clients, ten at a time. Each status is
            // paired with the client that sent it, so a request served by the other client's
            // gateway shows up as the wrong status.
            var answers = Enumerable.Range(0, 40).Select(i => i % 2 == 0 ? "cielo-client" : "getnet-client").AsParallel().WithDegreeOfParallelism(10)
                .Select(client => (client, Api.Send(HttpMethod.Post, "api/cielo/instant/checkcreditcard", client, card).status)).ToList();

            Assert.All(answers, a => Assert.Equal(a.client == "cielo-client" ? HttpStatusCode.Created : HttpStatusCode.BadRequest, a.status));
        }

        static JObject User(string field, object value)
        {
            // FullName is left out, so no case is valid and nothing is stored.
            var user = JObject.FromObject(new { email = "maria@example.com", birthDate = "1990-05-10", fiscalDocument = "52998224725", gender = "F", ddd = 11, phoneNumber = 912345678 });
            // Every other given field holds a valid value, so only the field under test can add an
            // error besides FullName.
            user[field] = JToken.FromObject(value);
            return user;
        }

        /// <summary>
        /// Each rejected case sits beside an accepted one across the rule's limit, such as 17 and
        /// 18 years, a wrong and a right check digit, or seven and eight phone digits.
        /// </summary>
        [Theory]
        [InlineData("fiscalDocument", "52998224724", "stone-client", true)]   // wrong check digit
        [InlineData("fiscalDocument", "5299822472", "stone-client", true)]    // ten digits
        [InlineData("fiscalDocument", "52998224725", "stone-client", false)]
        [InlineData("birthDate", -17, "stone-client", true)]                  // seventeen years old
        [InlineData("birthDate", -17, NoBirthDateClient, false)]              // rule switched off for the client
        [InlineData("birthDate", -18, "stone-client", false)]
        [InlineData("gender", "X", "stone-client", true)]
        [InlineData("gender", "m", "stone-client", false)]
        [InlineData("phoneNumber", 1234567, "stone-client", true)]
        [InlineData("phoneNumber", 12345678, "stone-client", false)]
        public void User_model_rules(string field, object value, string client, bool rejected)
        {
            // Runs before every case. Repeating it only sets the same row's IGNOREEVAL to 1 again.
            SwitchOffBirthDateRule();
            // Birth dates are given as year offsets from today and formatted as yyyy-MM-dd, so -17
            // is exactly seventeen years before today.
            if (field == "birthDate")
                value = DateTime.Today.AddYears((int)value).ToString("yyyy-MM-dd");

            var (status, answer) = Api.Send(HttpMethod.Post, "api/users", client, User(field, value));
            var body = answer.ToString();

            // Every case is a 400 because FullName is missing. The field's own error, such as
            // userModel.BirthDate built from birthDate with its first letter upper-cased, appears
            // only when the value is refused.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("userModel.FullName", body);
            Assert.Equal(rejected, body.Contains("userModel." + char.ToUpper(field[0]) + field.Substring(1)));
        }

        [Theory]
        [InlineData("X", true)]
        [InlineData("r", false)]
        public void Address_type_is_C_or_R(string addressType, bool rejected)
        {
            // Street is left out, so nothing is stored.
            var address = new { district = "Centro", city = "São Paulo", state = "SP", country = "Brasil", zipCode = "01001000", addressType };

            // The path names a user that does not exist; the test reads only the validation errors
            // of the 400.
            var (status, answer) = Api.Send(HttpMethod.Post, "api/users/no-such-user/addresses", "stone-client", address);
            var body = answer.ToString();

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("addressModel.Street", body);
            // X is refused while lower-case r passes, so the allowed letters are matched without
            // regard to case.
            Assert.Equal(rejected, body.Contains("addressModel.AddressType"));
        }

        static void SwitchOffBirthDateRule()
        {
            // The upsert keeps one row per key: a first run inserts the BIRTH_DATE rule as ignored
            // for NoBirthDateClient, and later runs set IGNOREEVAL back to 1.
            Api.Row("INSERT INTO CLIENTVALIDATIONS (SALECLIENTKEY, VALIDATIONNAME, IGNOREEVAL) VALUES (@p0, 'BIRTH_DATE', 1) ON DUPLICATE KEY UPDATE IGNOREEVAL = 1", NoBirthDateClient);
        }
    }
}
