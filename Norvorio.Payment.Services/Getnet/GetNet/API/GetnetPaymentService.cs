/*
 * Wraps three Getnet POST endpoints with RestSharp: client-credentials token, card token and
 * credit payment. The caller passes the access token from GetAuthToken as the bearer token of the
 * other two calls, so that call comes first. Every answer goes through Send, which always returns
 * an object of the requested type carrying the HTTP status, a success flag and, on failure, an
 * error code and message.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norvorio.Payment.Services.Getnet.GetNet.API.Request;
using QUATEZO.Framework.Payments.GetNet.API.Model;
using RestSharp;

namespace Norvorio.Payment.Services.Getnet.GetNet.API
{
    /// <summary>
    /// Getnet's REST API over HTTP. An answer other than 2xx comes back with Success false, ErrorCode
    /// the error's name (e.g. NOT_APPROVED) and ErrorMessage its message.
    /// </summary>
    public class GetnetPaymentService : IGetnetPaymentService
    {
        /// <summary>
        /// Dates read from Getnet's JSON are converted to UTC.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc };
        private readonly string _oAuthUrl;
        private readonly string _cardTokenUrl;
        /// <summary>
        /// The token and card-token URLs are used whole, while apiUrl is a base that gets the
        /// payment path appended.
        /// </summary>
        private readonly string _apiUrl;

        public GetnetPaymentService(string oAuthUrl, string cardTokenUrl, string apiUrl)
        {
            _oAuthUrl = oAuthUrl;
            _cardTokenUrl = cardTokenUrl;
            _apiUrl = apiUrl;
        }

        public AuthTokenResponse GetAuthToken(AuthTokenRequest authTokenRequest)
        {
            // POST oAuthUrl (the whole token URL, .../auth/oauth/v2/token): Basic client_id:client_secret,
            // form body scope=oob&grant_type=client_credentials.
            var request = new RestRequest(Method.POST);
            // Client id and secret are joined with a colon, encoded as UTF-8 and then Base64, as
            // HTTP Basic auth expects.
            request.AddHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(authTokenRequest.GetnetClienteId + ":" + authTokenRequest.GetnetClienteSecret)));
            request.AddParameter("application/x-www-form-urlencoded", "scope=oob&grant_type=client_credentials", ParameterType.RequestBody);
            return Send<AuthTokenResponse>(_oAuthUrl, request);
        }

        public CardTokenResponse GetCardToken(CardTokenRequest request)
        {
            // POST cardTokenUrl (the whole URL, .../v1/tokens/card): JSON card_number, customer_id.
            return Send<CardTokenResponse>(_cardTokenUrl, JsonRequest(request, request.AccessToken, request.SellerId));
        }

        public CreditPaymentResponse PayWithCredit(CreditPaymentRequest creditPaymentRequest, string acesstoken, string getnetSellerId)
        {
            // POST apiUrl + /v1/payments/credit: JSON CreditPaymentRequest.
            return Send<CreditPaymentResponse>(_apiUrl.TrimEnd('/') + "/v1/payments/credit", JsonRequest(creditPaymentRequest, acesstoken, getnetSellerId));
        }

        private static RestRequest JsonRequest(object body, string accessToken, string sellerId)
        {
            var request = new RestRequest(Method.POST);
            request.AddHeader("Authorization", "Bearer " + accessToken);
            // With no seller id the header is still sent, empty.
            request.AddHeader("seller_id", sellerId ?? string.Empty);
            request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
            return request;
        }

        private static T Send<T>(string url, RestRequest request) where T : AbstractResponse, new()
        {
            // A new RestClient is made for each call, with the full endpoint URL as its base.
            var response = new RestClient(url).Execute(request);
            var content = response.Content ?? string.Empty;
            // Only a body starting with "{" after leading whitespace is parsed, so an empty or
            // HTML error page does not throw. Such a body, or a JSON null, yields a new T with
            // default fields.
            var isJson = content.TrimStart().StartsWith("{");
            var result = (isJson ? JsonConvert.DeserializeObject<T>(content, Settings) : null) ?? new T();
            result.StatusCode = (int)response.StatusCode;
            // IsSuccessful is true only for a completed request with a 2xx status.
            result.Success = response.IsSuccessful;
            if (!result.Success)
            {
                var error = isJson ? JObject.Parse(content) : new JObject();
                // The code comes from "name" (API errors) or "error" (OAuth errors), otherwise the
                // status name; a 401 with an empty body gives "Unauthorized". The message falls
                // back from "message" to "error_description", then to the transport error, then to
                // the status description.
                result.ErrorCode = (string)(error["name"] ?? error["error"]) ?? response.StatusCode.ToString();
                result.ErrorMessage = (string)(error["message"] ?? error["error_description"]) ?? response.ErrorMessage ?? response.StatusDescription;
            }
            return result;
        }
    }
}
