using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Text;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Norvorio.Payment.Tests.Jobs.Users
{
    /// <summary>Users and addresses jobs (issue 8) against the started service, client stone-client.</summary>
    public class UsersTests
    {
        static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(ConfigurationManager.AppSettings["serviceUrl"]), Timeout = TimeSpan.FromSeconds(60) };

        internal static (HttpStatusCode status, JToken body) Send(HttpMethod method, string path, object body = null, string client = "stone-client")
        {
            var request = new HttpRequestMessage(method, path);
            if (client != null)
                request.Headers.Add("Norvorio-Payment-Client", client);
            if (body != null)
                request.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var response = Http.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            return (response.StatusCode, text.StartsWith("{") || text.StartsWith("[") ? JToken.Parse(text) : (JToken)text);
        }

        internal static object Scalar(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        static object UserBody(string name = "Maria Silva") =>
            new { fullName = name, email = "maria@example.com", birthDate = "1990-05-10", fiscalDocument = "52998224725", gender = "F", ddd = 11, phoneNumber = 912345678 };

        static object AddressBody(string street = "Rua A", string zipCode = "01001000", string addressType = "C", string state = "SP") =>
            new { street, houseNumber = 10, district = "Centro", city = "São Paulo", state, country = "Brasil", zipCode, addressType };

        internal static string NewUser()
        {
            var (status, body) = Send(HttpMethod.Post, "api/users", UserBody());
            Assert.Equal(HttpStatusCode.Created, status);
            return (string)body["externalId"];
        }

        internal static string NewAddress(string userId, string addressType = "C")
        {
            var (status, body) = Send(HttpMethod.Post, $"api/users/{userId}/addresses", AddressBody(addressType: addressType));
            Assert.Equal(HttpStatusCode.Created, status);
            Assert.Equal(addressType, (string)body["addressType"]);
            return (string)body["externalId"];
        }

        [Fact]
        public void Register_user_stores_it_under_the_client()
        {
            var id = NewUser();

            Assert.Equal("A1", Convert.ToString(Scalar("SELECT CONCAT(STATUS, SALECLIENTID) FROM USERS WHERE USERUID = @p0", id)));
        }

        [Fact]
        public void Look_up_users_by_list_id_and_document()
        {
            var id = NewUser();

            var list = Send(HttpMethod.Get, "api/users", client: null);
            var byId = Send(HttpMethod.Get, "api/users/" + id, client: null);
            var byDocument = Send(HttpMethod.Get, "api/users/documents/52998224725");

            Assert.Contains(list.body, u => (string)u["externalId"] == id);
            Assert.Equal("Maria Silva", (string)byId.body["fullName"]);
            Assert.Equal("52998224725", (string)byDocument.body["fiscalDocument"]);
        }

        [Fact]
        public void Update_user()
        {
            var id = NewUser();

            var (status, _) = Send(HttpMethod.Put, "api/users/" + id, UserBody("Maria Souza"));

            Assert.Equal(HttpStatusCode.Accepted, status);
            Assert.Equal("Maria Souza", (string)Send(HttpMethod.Get, "api/users/" + id).body["fullName"]);
        }

        [Fact]
        public void Deactivate_user()
        {
            var id = NewUser();

            Assert.Equal(HttpStatusCode.Accepted, Send(HttpMethod.Delete, "api/users/" + id).status);

            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "api/users/" + id).status);
            Assert.Equal("I", Scalar("SELECT STATUS FROM USERS WHERE USERUID = @p0", id));
        }

        [Fact]
        public void Add_address_and_look_it_up_with_its_type()
        {
            var userId = NewUser();
            var id = NewAddress(userId);

            var list = Send(HttpMethod.Get, $"api/users/{userId}/addresses").body;
            var byId = Send(HttpMethod.Get, $"api/users/{userId}/addresses/{id}").body;
            var byZipCode = Send(HttpMethod.Get, $"api/users/{userId}/addresses/zipCode/01001000").body;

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

            var (status, _) = Send(HttpMethod.Put, $"api/users/{userId}/addresses/{id}", AddressBody("Rua B", "20000000", "r"));

            Assert.Equal(HttpStatusCode.Accepted, status);
            var address = Send(HttpMethod.Get, $"api/users/{userId}/addresses/{id}").body;
            Assert.Equal("Rua B", (string)address["street"]);
            Assert.Equal("R", (string)address["addressType"]);
        }

        [Fact]
        public void Deactivate_address()
        {
            var userId = NewUser();
            var id = NewAddress(userId, "R");

            Assert.Equal(HttpStatusCode.Accepted, Send(HttpMethod.Delete, $"api/users/{userId}/addresses/{id}").status);

            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, $"api/users/{userId}/addresses/{id}").status);
            Assert.Equal("I", Scalar("SELECT STATUS FROM ADDRESSES WHERE ADDRESSUID = @p0", id));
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
            var (status, _) = Send(new HttpMethod(method), path.Replace("{u}", "no-such-user"), method == "PUT" ? UserBody() : null);

            Assert.Equal(HttpStatusCode.NotFound, status);
        }

        [Theory]
        [InlineData("GET", "api/users/documents/52998224725")]
        [InlineData("POST", "api/users")]
        [InlineData("PUT", "api/users/no-such-user")]
        public void Client_header_is_required(string method, string path)
        {
            var (status, _) = Send(new HttpMethod(method), path, method == "GET" ? null : UserBody(), client: null);

            Assert.Equal(HttpStatusCode.Unauthorized, status);
        }

        [Theory]
        [InlineData("POST", "no-such-user", null, "SP", HttpStatusCode.BadRequest, "User not found")]          // refused: P_RESULT 1
        [InlineData("PUT", null, "no-such-address", "SP", HttpStatusCode.BadRequest, "Address not found")]   // refused: P_RESULT 1
        [InlineData("POST", null, null, "SPX", HttpStatusCode.InternalServerError, null)]                  // database error: P_RESULT -1
        public void Data_access_failure_answers_400_when_refused_and_500_on_a_database_error(string method, string user, string address, string state, HttpStatusCode expected, string message)
        {
            var path = $"api/users/{user ?? NewUser()}/addresses" + (address == null ? "" : "/" + address);

            var (status, body) = Send(new HttpMethod(method), path, AddressBody(state: state));

            Assert.Equal(expected, status);
            if (message != null)
                Assert.Equal(message, (string)body["message"]);
        }
    }
}
