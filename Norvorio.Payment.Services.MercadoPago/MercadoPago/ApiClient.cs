/*
 * Wraps calls to the payment provider's REST API and to a notification endpoint. Each method
 * builds its own HttpClient, sends one blocking request and deserializes the JSON body into a type
 * from the Messages namespaces. The base URL comes from the mpApiUrl app setting. Order, QR-code
 * and checkout calls authenticate with the bearer token held in SalesConfiguration, while the two
 * payment lookups use the mpConsultKey setting. Exceptions raised inside each request block are
 * reported through the optional ILogService and reach the caller as a null result. SendMessage
 * posts a NotifyMessage to the clientUrl setting and traces its steps through LogWrite, which
 * appends to an hourly text file only when enableDebugLog is "1".
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
using Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages;
using Norvorio.Payment.Services.MercadoPago.MercadoPago.Messages.QrCode;
using System.Net.Http.Headers;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Logs.Services;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Entities.Enums;
using System.Net;
using System.IO;
using Norvorio.Payment.Logs.Repositories;

namespace Norvorio.Payment.Services.MercadoPago.MercadoPago
{
    /// <summary>
    /// Instances keep no HttpClient or connection between calls; the only state that outlives a
    /// call is the process-wide ServicePointManager protocol setting each method changes.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Source of the bearer token for RequestOrder, RequestQrCode and RequestCheckout; those
        /// methods read it before their try block, so a null value throws to the caller instead of
        /// being logged.
        /// </summary>
        private SalesConfiguration SalesConfiguration;
        /// <summary>
        /// May be null; every use goes through ?., so logging is skipped rather than failing.
        /// </summary>
        private ILogService LogService;

        /// <summary>
        /// Leaves both fields null, which still lets RequestPaymentInfo, RequestExternalId,
        /// SendMessage and the log helpers run, since they take credentials and URLs from app
        /// settings; the token-based methods throw a NullReferenceException on an instance built
        /// this way.
        /// </summary>
        public ApiClient() { }

        public ApiClient(SalesConfiguration pSalesConfiguration, ILogService logService)
        {
            SalesConfiguration = pSalesConfiguration;
            LogService = logService;
        }

        /// <summary>
        /// Posts the serialized request to v1/payments and returns the deserialized reply, whose
        /// point_of_interaction carries the QR code data; a null request or a caught exception
        /// yields null.
        /// </summary>
        public PixPaymentResponse RequestOrder(PixPaymentRequest pRequest)
        {
            var lJson = string.Empty;
            var lBaseUrl = ConfigurationManager.AppSettings["mpApiUrl"];
            var lAccessToken = SalesConfiguration.AccessToken;
            // Takes the text after the last '-' of the token, so a token without '-' yields the
            // whole token; a null token throws here, outside the try.
            var lUserId = lAccessToken.Split('-').Last();
            PixPaymentResponse lResponse = null;

            try
            {
                if (pRequest != null)
                {
                    var lMethodUrl = "v1/payments";

                    using (var lClient = new HttpClient())
                    {
                        lClient.BaseAddress = new System.Uri(lBaseUrl);
                        lClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", lAccessToken);
                        lClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        // ServicePointManager is process-wide, so this also fixes TLS 1.2 for
                        // later connections anywhere in the process, including ones SendMessage
                        // had opened up to older versions.
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        // Blocks on .Result until the reply arrives; the body is read whatever the
                        // status code, so an error reply is deserialized into the same response
                        // type with unmatched fields left at their defaults.
                        using (var lContent = lClient.PostAsync(string.Format(lMethodUrl, lUserId), new StringContent(JsonConvert.SerializeObject(pRequest), Encoding.UTF8, "application/json")).Result.Content)
                        {
                            lJson = lContent.ReadAsStringAsync().Result;
                        }
                    }

                    lResponse = JsonConvert.DeserializeObject<PixPaymentResponse>(lJson);
                }
                else
                    LogService?.AddToBatch(Log.CreateDebugLog("Erro ao enviar solicitação pagamento PIX. Requisição inválida (nula)", "", Layers.Data));
            }
            catch (Exception ex)
            {
                LogService?.AddToBatch(Log.CreateDebugLog("Erro ao enviar solicitação pagamento PIX. Msg de exceção:" + ex.Message, "", Layers.Data));
            }

            return lResponse;
        }

        /// <summary>
        /// Looks up points of sale whose external_id equals the terminal id and returns their
        /// paging block and result list, or null after a caught exception.
        /// </summary>
        public PixQrCodeResponse RequestQrCode(string pTerminalId)
        {
            PixQrCodeResponse lResponse = null;
            var lBaseUrl = ConfigurationManager.AppSettings["mpApiUrl"];
            var lAccessToken = SalesConfiguration.AccessToken;
            
            try
            {
                // The leading slash makes the path resolve from the host root of mpApiUrl, so any
                // path segment in that setting is not kept in the final URL.
                var lMethodUrl = "/pos?external_id=" + pTerminalId;

                using (var lClient = new HttpClient())
                {
                    lClient.BaseAddress = new System.Uri(lBaseUrl);
                    lClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", lAccessToken);
                    lClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    string lJson;

                    using (var lContent = lClient.GetAsync(string.Format(lMethodUrl, lAccessToken)).Result.Content)
                    {
                        lJson = lContent.ReadAsStringAsync().Result;
                    }

                    lResponse = JsonConvert.DeserializeObject<PixQrCodeResponse>(lJson);
                }
            }
            catch(Exception ex)
            {
                LogService?.AddToBatch(Log.CreateDebugLog("Erro ao enviar solicitação pagamento PIX para o terminal " + pTerminalId + ". Msg de exceção:" + ex.Message, "", Layers.Data));
            }

            return lResponse;
        }

        /// <summary>
        /// Searches payments by external_reference using the mpConsultKey token and returns the
        /// results list. For pId "A1" the path is v1/payments/search?external_reference=A1 under
        /// mpApiUrl. A null or empty id skips the request and returns null without a log entry.
        /// </summary>
        public PaymentInfoResponse RequestPaymentInfo(string pId)
        {
            var lJson = string.Empty;
            var lBaseUrl = ConfigurationManager.AppSettings["mpApiUrl"];
            var lAccessToken = ConfigurationManager.AppSettings["mpConsultKey"];
            PaymentInfoResponse lResponse = null;

            // Logged before the id check, so the base URL is recorded even when no request is
            // made.
            LogService?.AddToBatch(Log.CreateDebugLog($"RequestPaymentInfo -> BaseURL: {lBaseUrl}", "", Layers.Data));

            try
            {
                if (!string.IsNullOrEmpty(pId))
                {
                    var lMethodUrl = "v1/payments/search?external_reference=" + pId;

                    using (var lClient = new HttpClient())
                    {
                        lClient.BaseAddress = new System.Uri(lBaseUrl);
                        lClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", lAccessToken);
                        lClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        using (var lContent = lClient.GetAsync(string.Format(lMethodUrl, lAccessToken)).Result.Content)
                        {
                            lJson = lContent.ReadAsStringAsync().Result;
                        }

                        lResponse = JsonConvert.DeserializeObject<PaymentInfoResponse>(lJson);

                        // Records the raw JSON next to the object, which prints through its
                        // default ToString as the type name, or as empty text when deserialization
                        // gave null.
                        LogService?.AddToBatch(Log.CreateDebugLog($"RequestPaymentInfo -> JSON: {lJson} | lResponse: {lResponse}", "", Layers.Data));
                    }
                }
            }
            catch (Exception ex)
            {
                LogService?.AddToBatch(Log.CreateDebugLog("Erro ao solicitar informações da transação. Msg de exceção:" + ex.Message, "", Layers.Data));
            }

            return lResponse;
        }

        /// <summary>
        /// Posts the request to checkout/preferences and returns the reply, of which only
        /// init_point is mapped; a null request or a caught exception returns null.
        /// </summary>
        public CheckoutResponse RequestCheckout(CheckoutRequest pRequest)
        {
            var lJson = string.Empty;
            var lBaseUrl = ConfigurationManager.AppSettings["mpApiUrl"];
            var lAccessToken = SalesConfiguration.AccessToken;
            CheckoutResponse lResponse = null;

            try
            {
                if (pRequest != null)
                {
                    var lMethodUrl = "checkout/preferences";

                    using (var lClient = new HttpClient())
                    {
                        lClient.BaseAddress = new System.Uri(lBaseUrl);
                        lClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", lAccessToken);
                        lClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        using (var lContent = lClient.PostAsync(string.Format(lMethodUrl), new StringContent(JsonConvert.SerializeObject(pRequest), Encoding.UTF8, "application/json")).Result.Content)
                        {
                            lJson = lContent.ReadAsStringAsync().Result;
                        }
                    }

                    lResponse = JsonConvert.DeserializeObject<CheckoutResponse>(lJson);
                }
                else
                    LogService?.AddToBatch(Log.CreateDebugLog("Erro ao enviar solicitação pagamento. Requisição inválida (nula)", "", Layers.Data));
            }
            catch (Exception ex)
            {
                LogService?.AddToBatch(Log.CreateDebugLog("Erro ao enviar solicitação pagamento. Msg de exceção:" + ex.Message, "", Layers.Data));
            }

            return lResponse;
        }
		
		/// <summary>
		/// Fetches one payment by id under the mpConsultKey token and maps its id,
		/// external_reference, date_approved and status. Like RequestQrCode, the leading slash
		/// resolves the path from the host root. Any exception yields null.
		/// </summary>
		public OrderInformation RequestExternalId(string pId)
        {
            OrderInformation lResponse = null;
            var lBaseUrl = ConfigurationManager.AppSettings["mpApiUrl"];
            var lAccessToken = ConfigurationManager.AppSettings["mpConsultKey"];

            try
            {
                var lMethodUrl = "/v1/payments/" + pId;

                using (var lClient = new HttpClient())
                {
                    lClient.BaseAddress = new System.Uri(lBaseUrl);
                    lClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", lAccessToken);
                    lClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    string lJson;

                    using (var lContent = lClient.GetAsync(string.Format(lMethodUrl, lAccessToken)).Result.Content)
                    {
                        lJson = lContent.ReadAsStringAsync().Result;
                    }

                    lResponse = JsonConvert.DeserializeObject<OrderInformation>(lJson);
                }
                
            }
            catch (Exception ex)
            {
                LogService?.AddToBatch(Log.CreateDebugLog("Erro ao solicitar External Reference da MerchantOrder. Msg de exceção:" + ex.Message, "", Layers.Data));
            }
 
            return lResponse;
        }

        /// <summary>
        /// Returns true only when clientUrl is set and answers with a success status; HTTP errors
        /// and exceptions are logged and return false.
        /// </summary>
        public bool SendMessage(NotifyMessage pMessage)
        {
            // Written before the clientUrl check, so this trace line appears even when the method
            // returns false right after.
            LogWrite("passo 3.5.1 - entrou no httpClient");
            var lBaseUrl = string.Empty;

            // An unset or empty clientUrl returns false before any request is built.
            if ( !String.IsNullOrEmpty(ConfigurationManager.AppSettings["clientUrl"]) )
                lBaseUrl = ConfigurationManager.AppSettings["clientUrl"];
            else
                return false;

            try
            {
                using (var lClient = new HttpClient())
                {
                    LogWrite("passo 3.6 - entrou no httpClient ");
                    LogWrite("passo 3.7 - Request: Endpoint: "+ lBaseUrl + " | Mensagem: " + JsonConvert.SerializeObject(pMessage));
                    lClient.BaseAddress = new System.Uri(lBaseUrl);
                    lClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // Widens the process-wide protocol set to TLS 1.0 through 1.2; the other
                    // request methods narrow it back to 1.2 each time they run.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // Posting to an empty relative URI sends the message to clientUrl itself.
                    var lResponse = lClient.PostAsync("", new StringContent(JsonConvert.SerializeObject(pMessage), Encoding.UTF8, "application/json")).Result;
                    LogWrite("passo 3.8 - RespondeCode:  " + lResponse.StatusCode.ToString());
                    using (var lContent = lResponse.Content)
                    {
                        var lJson = lContent.ReadAsStringAsync().Result;

                        LogWrite("Passo 3.9 - Response JSON: " + lJson);
                        LogWrite("Retorno do Post:" + JsonConvert.SerializeObject(lJson));
                    }
                    // The body is read and traced before this, so a non-success reply still leaves
                    // its content in the log file.
                    return lResponse.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                // Exception details go only to the file trace, not to LogService, and control
                // falls through to return false.
                LogWrite("Erro ao enviar a mensagem de notificação:"+ex);
            }

            return false;
        }

        /// <summary>
        /// Appends one entry to logs\log_ followed by the date and hour (yyyyMMddHH), giving a new
        /// file each hour. Only the exact value "1" in enableDebugLog enables it; any other value
        /// or an unset key writes nothing.
        /// </summary>
        public void LogWrite(string pLogMessage)
        {
            string lImpressaoTestesStr = "0";
            string lLogFileName = "log_" + DateTime.Now.ToString("yyyyMMddHH") + ".txt";

            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["enableDebugLog"]))
                lImpressaoTestesStr = ConfigurationManager.AppSettings["enableDebugLog"];

            try
            {
                if (lImpressaoTestesStr == "1")
                {
                    // File.AppendText creates the file but not the logs folder, so when that
                    // folder is absent the exception is swallowed below and the entry is lost; the
                    // using block closes the file after every entry.
                    using (StreamWriter lCurrentFile = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "\\logs\\" + lLogFileName))
                    {
                        LogText(pLogMessage, lCurrentFile);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes a four-line entry: a header with local time and long date, the message after "
        /// :", and a dashed separator. Write errors are swallowed, so a partly written entry can
        /// remain.
        /// </summary>
        public void LogText(string logMessage, TextWriter txtWriter)
        {
            try
            {
                txtWriter.Write("Log Entry : ");
                txtWriter.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(),
                    DateTime.Now.ToLongDateString());
                txtWriter.WriteLine("  :{0}", logMessage);
                txtWriter.WriteLine("-------------------------------");
            }
            catch (Exception)
            {
            }
        }
    }
}
