/*
 * Tests the user and address routes as stone-client, checking both the answers and the USERS and
 * ADDRESSES rows. NewUser and NewAddress create records through the API and return their
 * externalId, which later routes take as their path id. StoneTests reuses both to set up a payer.
 * Bodies come from UserBody and AddressBody, whose parameters let a test change only the field it
 * cares about. The tests cover lookups, updates, soft deactivation, per-client access, 404 for
 * unknown ids, 401 without a client key, and how data-access failures map to 400 or 500.
 */
using System;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Norvorio.Payment.Tests.Jobs.Users
{
    /// <summary>Users and addresses jobs (issue 8) against the started service, client stone-client.</summary>
    public class UsersTests
    {
        const string Client = "stone-client";

        /// <summary>
        /// Every user gets the same fiscal document, so the lookup by document can match any user
        /// made by these tests.
        /// </summary>
        static object UserBody(string name = "Maria Silva") =>
            new { fullName = name, email = "maria@example.com", birthDate = "1990-05-10", fiscalDocument = "52998224725", gender = "F", ddd = 11, phoneNumber = 912345678 };

        static object AddressBody(string street = "Rua A", string zipCode = "01001000", string addressType = "C", string state = "SP") =>
            new { street, houseNumber = 10, district = "Centro", city = "São Paulo", state, country = "Brasil", zipCode, addressType };

        /// <summary>
        /// Fails the caller unless creation answers 201. The returned externalId is the USERUID
        /// column that the tests query.
        /// </summary>
        internal static string NewUser()
        {
            var (status, body) = Api.Send(HttpMethod.Post, "api/users", Client, UserBody());
            Assert.Equal(HttpStatusCode.Created, status);
            return (string)body["externalId"];
        }

        /// <summary>
        /// Checks that the address type is echoed back as sent, defaulting to "C".
        /// </summary>
        internal static string NewAddress(string userId, string addressType = "C")
        {
            var (status, body) = Api.Send(HttpMethod.Post, $"api/users/{userId}/addresses", Client, AddressBody(addressType: addressType));
            Assert.Equal(HttpStatusCode.Created, status);
            Assert.Equal(addressType, (string)body["addressType"]);
            return (string)body["externalId"];
        }

        [Fact]
        public void Register_user_stores_it_under_the_client()
        {
            var id = NewUser();

            // CONCAT joins STATUS and SALECLIENTID, so "A1" means active and owned by sales client
            // 1, the one stone-client maps to here.
            Assert.Equal("A1", Convert.ToString(Api.Scalar("SELECT CONCAT(STATUS, SALECLIENTID) FROM USERS WHERE USERUID = @p0", id)));
        }

        [Fact]
        public void Look_up_users_by_list_id_and_document()
        {
            var id = NewUser();

            // The list and the lookup by id pass no client key and still succeed, while the
            // document lookup sends one.
            var list = Api.Send(HttpMethod.Get, "api/users", null);
            var byId = Api.Send(HttpMethod.Get, "api/users/" + id, null);
            var byDocument = Api.Send(HttpMethod.Get, "api/users/documents/52998224725", Client);

            Assert.Contains(list.body, u => (string)u["externalId"] == id);
            Assert.Equal("Maria Silva", (string)byId.body["fullName"]);
            Assert.Equal("52998224725", (string)byDocument.body["fiscalDocument"]);
        }

        [Fact]
        public void Update_user()
        {
            var id = NewUser();

            var (status, _) = Api.Send(HttpMethod.Put, "api/users/" + id, Client, UserBody("Maria Souza"));

            // Updates answer 202, and the new name is visible at once through GET.
            Assert.Equal(HttpStatusCode.Accepted, status);
            Assert.Equal("Maria Souza", (string)Api.Send(HttpMethod.Get, "api/users/" + id, Client).body["fullName"]);
        }

        [Fact]
        public void Deactivate_user()
        {
            var id = NewUser();

            Assert.Equal(HttpStatusCode.Accepted, Api.Send(HttpMethod.Delete, "api/users/" + id, Client).status);

            // Deactivation is soft: GET then answers 404, while the row stays with STATUS 'I'.
            Assert.Equal(HttpStatusCode.NotFound, Api.Send(HttpMethod.Get, "api/users/" + id, Client).status);
            Assert.Equal("I", Api.Scalar("SELECT STATUS FROM USERS WHERE USERUID = @p0", id));
        }

        [Fact]
        public void Deactivate_user_needs_the_key_of_its_own_client()
        {
            var id = NewUser();

            // No key gives 401, and another client's key gives 404 as if the user did not exist.
            // Neither changes the row.
            Assert.Equal(HttpStatusCode.Unauthorized, Api.Send(HttpMethod.Delete, "api/users/" + id, null).status);
            Assert.Equal(HttpStatusCode.NotFound, Api.Send(HttpMethod.Delete, "api/users/" + id, "cielo-client").status);
            Assert.Equal("A", Api.Scalar("SELECT STATUS FROM USERS WHERE USERUID = @p0", id));
        }

        [Fact]
        public void Add_address_and_look_it_up_with_its_type()
        {
            var userId = NewUser();
            var id = NewAddress(userId);

            var list = Api.Send(HttpMethod.Get, $"api/users/{userId}/addresses", Client).body;
            var byId = Api.Send(HttpMethod.Get, $"api/users/{userId}/addresses/{id}", Client).body;
            var byZipCode = Api.Send(HttpMethod.Get, $"api/users/{userId}/addresses/zipCode/01001000", Client).body;

            // A fresh user has exactly the one address just added.
            Assert.Equal("C", (string)Assert.Single(list)["addressType"]);
            Assert.Equal("C", (string)byId["addressType"]);
            Assert.Equal(id, (string)byZipCode["externalId"]);
            Assert.Equal("C", (string)byZipCode["addressType"]);
        }

        [Fact]
        public void Update_address_of_the_route_with_its_type()
        {
            var userId = NewUser();
            var id = NewAddress(userId);

            // The type is sent in lower case and read back as "R", so it is upper-cased before
            // being stored or answered.
            var (status, _) = Api.Send(HttpMethod.Put, $"api/users/{userId}/addresses/{id}", Client, AddressBody("Rua B", "20000000", "r"));

            Assert.Equal(HttpStatusCode.Accepted, status);
            var address = Api.Send(HttpMethod.Get, $"api/users/{userId}/addresses/{id}", Client).body;
            Assert.Equal("Rua B", (string)address["street"]);
            Assert.Equal("R", (string)address["addressType"]);
        }

        [Fact]
        public void Deactivate_address()
        {
            var userId = NewUser();
            var id = NewAddress(userId, "R");

            Assert.Equal(HttpStatusCode.Accepted, Api.Send(HttpMethod.Delete, $"api/users/{userId}/addresses/{id}", Client).status);

            Assert.Equal(HttpStatusCode.NotFound, Api.Send(HttpMethod.Get, $"api/users/{userId}/addresses/{id}", Client).status);
            Assert.Equal("I", Api.Scalar("SELECT STATUS FROM ADDRESSES WHERE ADDRESSUID = @p0", id));
        }

        [Theory]
        [InlineData("GET", "api/users/{u}")]
        [InlineData("PUT", "api/users/{u}")]
        [InlineData("DELETE", "api/users/{u}")]
        [InlineData("GET", "api/users/{u}/addresses")]
        [InlineData("GET", "api/users/{u}/addresses/no-such-address")]
        [InlineData("GET", "api/users/{u}/addresses/zipCode/99999999")]
        [InlineData("DELETE", "api/users/{u}/addresses/no-such-address")]
        public void Unknown_id_answers_404(string method, string path)
        {
            // Only PUT carries a body, and the {u} placeholder becomes an id no user has.
            var (status, _) = Api.Send(new HttpMethod(method), path.Replace("{u}", "no-such-user"), Client, method == "PUT" ? UserBody() : null);

            Assert.Equal(HttpStatusCode.NotFound, status);
        }

        [Theory]
        [InlineData("GET", "api/users/documents/52998224725")]
        [InlineData("POST", "api/users")]
        [InlineData("PUT", "api/users/no-such-user")]
        public void Client_header_is_required(string method, string path)
        {
            // A PUT to an unknown user still answers 401, so the client check comes before any
            // lookup.
            var (status, _) = Api.Send(new HttpMethod(method), path, null, method == "GET" ? null : UserBody());

            Assert.Equal(HttpStatusCode.Unauthorized, status);
        }

        [Theory]
        [InlineData("POST", "no-such-user", null, "SP", HttpStatusCode.BadRequest, "User not found")]          // refused: P_RESULT 1
        [InlineData("PUT", null, "no-such-address", "SP", HttpStatusCode.BadRequest, "Address not found")]   // refused: P_RESULT 1
        [InlineData("POST", null, null, "SPX", HttpStatusCode.InternalServerError, null)]                  // database error: P_RESULT -1
        public void Data_access_failure_answers_400_when_refused_and_500_on_a_database_error(string method, string user, string address, string state, HttpStatusCode expected, string message)
        {
            // A null user means a real one is created, so the failure must come from the address
            // id or from the state value. "SPX" is the value that makes the database fail.
            var path = $"api/users/{user ?? NewUser()}/addresses" + (address == null ? "" : "/" + address);

            var (status, body) = Api.Send(new HttpMethod(method), path, Client, AddressBody(state: state));

            Assert.Equal(expected, status);
            // The 500 answer is not checked for a message.
            if (message != null)
                Assert.Equal(message, (string)body["message"]);
        }
    }
}
