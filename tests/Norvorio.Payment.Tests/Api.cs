using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using MySqlConnector;
using Newtonsoft.Json.Linq;

namespace Norvorio.Payment.Tests
{
    /// <summary>Calls of the started service (serviceUrl), of the gateway stand-in (gatewayUrl) and of PAYMENTSDB, shared by the tests.</summary>
    internal static class Api
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        public static readonly string Gateway = ConfigurationManager.AppSettings["gatewayUrl"];

        /// <summary>Calls the service (or url) with the client header (none when null) and further header name, value pairs; a body that is no JSON object or array comes back as its text.</summary>
        public static (HttpStatusCode status, JToken body) Send(HttpMethod method, string path, string client, object body = null, string url = null, params string[] headers)
        {
            var request = new HttpRequestMessage(method, (url ?? ConfigurationManager.AppSettings["serviceUrl"]) + path);
            if (client != null)
                request.Headers.Add("Norvorio-Payment-Client", client);
            for (var i = 0; i < headers.Length; i += 2)
                request.Headers.Add(headers[i], headers[i + 1]);
            if (body != null)
                request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var response = Http.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            return (response.StatusCode, text.StartsWith("{") || text.StartsWith("[") ? JToken.Parse(text) : new JValue(text));
        }

        /// <summary>The first row of a query (@p0, @p1... are the args), or null.</summary>
        public static JObject Row(string sql, params object[] args)
        {
            using (var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["PAYMENTSDB"].ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                for (var i = 0; i < args.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, args[i]);
                connection.Open();
                using (var reader = command.ExecuteReader())
                    return reader.Read() ? new JObject(Enumerable.Range(0, reader.FieldCount).Select(i => new JProperty(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i)))) : null;
            }
        }

        /// <summary>The first value of the first row of a query, or null.</summary>
        public static object Scalar(string sql, params object[] args) => (Row(sql, args)?.First?.First as JValue)?.Value;

        public static JObject Stored(string clientOrderId) => Row("SELECT * FROM CPS_TRANSACTIONS WHERE CLIENTORDERID = @p0", clientOrderId);

        public static string NewOrder(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public static object FullPayment(string clientOrderId, string cardNumber, string cardType = null) => new
        {
            user = new { fullName = "Maria Teste", email = "maria@example.com", birthDate = "1990-05-10", fiscalDocument = "52998224725", gender = "F", ddd = 11, phoneNumber = 912345678 },
            address = new { street = "Rua A", houseNumber = 10, district = "Centro", city = "Sao Paulo", state = "SP", country = "Brasil", zipCode = "01001000", addressType = "R" },
            paymentInformation = new { clientOrderId, valueInCents = 1500, cardNumber, validThru = "2030-12-01", securityCode = "123", holderName = "MARIA TESTE", creditCardBrand = "Visa", cardType }
        };
    }
}
