/*
 * Calls the acquirer's REST endpoints under SalesConfiguration.AquirerUrl to create sales,
 * capture, void, tokenize cards, validate cards and fetch a 3DS token, and maps acquirer status
 * codes to TransactionStatus. Every call blocks, either on HttpWebRequest.GetResponse or on
 * HttpClient's .Result. The sale, capture, void, card and validation calls send MerchantId and
 * MerchantKey headers, while the 3DS call sends MerchantKey as a Basic Authorization value. Every
 * method except Capture sets the process-wide ServicePointManager.SecurityProtocol before it
 * connects, so whichever call ran last decides the protocols used by later connections.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Norvorio.Payment.Services.Cielo.Cielo;
using Newtonsoft.Json;
using Norvorio.Payment.Repositories.Entities;
using Norvorio.Payment.Services.Entities;

namespace Norvorio.Payment.Services.Cielo.Credit
{
    public class CreditCielo
    {
        /// <summary>
        /// Posts pCieloRequest to /1/sales/ and returns the parsed response. An HTTP error status
        /// that carries a body is not thrown: the body is parsed and HttpStatusCode is set to that
        /// status, so callers must inspect the result. A WebException with no response, such as a
        /// connection failure, propagates.
        /// </summary>
        public CieloReturn RequestCielo(CieloRequest pCieloRequest, SalesConfiguration pSalesConfiguration)
        {
            var serializer = new JavaScriptSerializer();
            // JavaScriptSerializer honours ScriptIgnore, so CieloOrderId, PrvId, Session,
            // PaymentRequest.Amount and the other members marked with it are not sent.
            var data = serializer.Serialize(pCieloRequest);
            // This setting is process-wide and offers only TLS 1.2, replacing the wider set that
            // RequestCieloJson and Cancel allow.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pSalesConfiguration.AquirerUrl + "/1/sales/");
            req.Credentials = CredentialCache.DefaultNetworkCredentials;
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Headers.Add("MerchantId", pSalesConfiguration.AcquirerClientId);
            req.Headers.Add("MerchantKey", pSalesConfiguration.MerchantKey);
            // ContentLength must be the UTF-8 byte count: "São" is 3 characters but 4 bytes, so a
            // character count would cut the body short.
            byte[] sentData = Encoding.UTF8.GetBytes(data);

            req.ContentLength = sentData.Length;
            // The body is written before the try, so a failure while connecting or sending escapes
            // unchanged; only the response phase is caught.
            using (Stream sendStream = req.GetRequestStream())
            {
                sendStream.Write(sentData, 0, sentData.Length);
            }
            try
            {
                string jsonReturn;
                using (Stream sendStream = ((System.Net.HttpWebResponse)req.GetResponse()).GetResponseStream())
                {
                    jsonReturn = new StreamReader(sendStream).ReadToEnd();
                }
                return JsonConvert.DeserializeObject<CieloReturn>(jsonReturn);
            }
            catch (System.Net.WebException ex) when (ex.Response != null)
            {
                // This path runs only for HTTP error statuses that came back with a response, and
                // the error JSON is read into the same CieloReturn shape.
                using (var stream = ex.Response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    string jsonReturn = reader.ReadToEnd();
                    HttpStatusCode statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                    CieloReturn cieloReturn = JsonConvert.DeserializeObject<CieloReturn>(jsonReturn);
                    // The status comes from the HTTP response rather than the body, so callers can
                    // tell an error return apart by this value.
                    cieloReturn.HttpStatusCode = statusCode;

                    return cieloReturn;
                }
            }
        }

        /// <summary>
        /// Same sale call as RequestCielo, but the caller supplies the JSON, so every field it
        /// contains is sent. Unlike RequestCielo, any WebException propagates, including one that
        /// carries an error response.
        /// </summary>
        public CieloReturn RequestCieloJson(string pCieloRequest, SalesConfiguration pSalesConfiguration)
        {
            // Allows TLS 1.0, 1.1 and 1.2 process-wide, overriding the TLS 1.2-only setting made
            // by the other methods.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pSalesConfiguration.AquirerUrl + "/1/sales/");
            req.Credentials = CredentialCache.DefaultNetworkCredentials;
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Headers.Add("MerchantId", pSalesConfiguration.AcquirerClientId);
            req.Headers.Add("MerchantKey", pSalesConfiguration.MerchantKey);
            // This is set again inside the try, once the real byte count is known.
            req.ContentLength = 0;

            try
            {
                byte[] sentData = Encoding.UTF8.GetBytes(pCieloRequest);
                req.ContentLength = sentData.Length;

                using (Stream sendStream = req.GetRequestStream())
                {
                    sendStream.Write(sentData, 0, sentData.Length);
                }

                string jsonReturn;
                using (Stream sendStream = ((System.Net.HttpWebResponse)req.GetResponse()).GetResponseStream())
                {
                    jsonReturn = new StreamReader(sendStream).ReadToEnd();
                }

                return JsonConvert.DeserializeObject<CieloReturn>(jsonReturn);
            }
            catch (System.Net.WebException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Captures a payment with an empty PUT to /1/sales/{id}/capture. On a WebException it
        /// voids the payment through CancelPayment and then throws ArgumentException, whose message
        /// says whether the void came back as Voided (10), so a failed capture never comes back as
        /// a return value.
        /// </summary>
        public CaptureReturn Capture(string pPaymentId, SalesConfiguration pSalesConfiguration)
        {
            // No SecurityProtocol is set here, so this call uses whatever another call last set
            // process-wide. pPaymentId is joined into the path as given.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pSalesConfiguration.AquirerUrl + "/1/sales/" + pPaymentId + "/capture");
            req.Credentials = CredentialCache.DefaultNetworkCredentials;
            req.Method = "PUT";
            req.ContentType = "application/json";
            req.Headers.Add("MerchantId", pSalesConfiguration.AcquirerClientId);
            req.Headers.Add("MerchantKey", pSalesConfiguration.MerchantKey);
            req.ContentLength = 0;

            try
            {
                string jsonReturn;
                using (Stream sendStream = ((System.Net.HttpWebResponse)req.GetResponse()).GetResponseStream())
                {
                    jsonReturn = new StreamReader(sendStream).ReadToEnd();

                    return new JavaScriptSerializer().Deserialize<CaptureReturn>(jsonReturn);
                }
            }
            catch (System.Net.WebException ex)
            {
                // If this void call itself throws, that exception escapes in place of either
                // ArgumentException below.
                CancelReturn resultCancel =  CancelPayment(pPaymentId, pSalesConfiguration); 

                // Only status 10 counts as a completed void; any other status produces the second
                // message, which includes the payment id and that status.
                if(resultCancel.Status == CieloReturn.PaymentStatus.Voided)
                    throw new ArgumentException("Não foi possível realizar a captura da transação, portanto foi realizado o cancelamento. Tente novamente em alguns instantes.");
                
                throw new ArgumentException("Não foi possível realizar a captura da transação. Não foi possível realizar o cancelamento da transação " + pPaymentId + " | Status: " + resultCancel.Status);
            }
        }

        /// <summary>
        /// Voids a payment with an empty PUT to /1/sales/{id}/void through HttpWebRequest, and any
        /// WebException propagates. CancelPayment hits the same endpoint through HttpClient and,
        /// unlike this method, returns HTTP error bodies instead of throwing.
        /// </summary>
        public CancelReturn Cancel(string pPaymentId, SalesConfiguration pSalesConfiguration)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pSalesConfiguration.AquirerUrl + "/1/sales/" + pPaymentId + "/void");
            req.Credentials = CredentialCache.DefaultNetworkCredentials;
            req.Method = "PUT";
            req.ContentType = "application/json";
            req.Headers.Add("MerchantId", pSalesConfiguration.AcquirerClientId);
            req.Headers.Add("MerchantKey", pSalesConfiguration.MerchantKey);
            req.ContentLength = 0;

            try
            {
                string jsonReturn;
                using (Stream sendStream = ((System.Net.HttpWebResponse)req.GetResponse()).GetResponseStream())
                {
                    jsonReturn = new StreamReader(sendStream).ReadToEnd();
                }
                return JsonConvert.DeserializeObject<CancelReturn>(jsonReturn);
            }
            catch (System.Net.WebException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Posts the caller-serialized body to /v2/auth/token. MerchantKey goes out unchanged after
        /// "Basic ", with no encoding done here, and no MerchantId header is sent.
        /// </summary>
        public GetToken3DS GetToken3DS(string pGetToken3DSRequest, SalesConfiguration pSalesConfiguration)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pSalesConfiguration.AquirerUrl + "/v2/auth/token");
            req.Credentials = CredentialCache.DefaultNetworkCredentials;
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Headers.Add("Authorization", "Basic " + pSalesConfiguration.MerchantKey);
            req.ContentLength = 0;

            try
            {
                byte[] sentData = Encoding.UTF8.GetBytes(pGetToken3DSRequest);
                req.ContentLength = sentData.Length;

                using (Stream sendStream = req.GetRequestStream())
                {
                    sendStream.Write(sentData, 0, sentData.Length);
                }

                string jsonReturn;
                using (Stream sendStream = ((System.Net.HttpWebResponse)req.GetResponse()).GetResponseStream())
                {
                    jsonReturn = new StreamReader(sendStream).ReadToEnd();
                }

                return JsonConvert.DeserializeObject<GetToken3DS>(jsonReturn);
            }
            catch (System.Net.WebException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Maps an acquirer status code to a TransactionStatus integer. Authorized (1) becomes
        /// PaymentApproved, while PaymentConfirmed (2) and Captured (6) both become
        /// PaymentConfirmed. A code with no case, for example 5, returns the initial 0.
        /// </summary>
        public int GetTransactionStatusCielo(int pStatus)
        {
            int retorno = 0;

            switch (pStatus)
            {
                case CieloReturn.PaymentStatus.NotFinished:
                    retorno = (Int32)Repositories.Entities.TransactionStatus.AwaitingPayment;
                    break;

                case CieloReturn.PaymentStatus.Authorized:
                    retorno = (Int32)Repositories.Entities.TransactionStatus.PaymentApproved;
                    break;

                case CieloReturn.PaymentStatus.PaymentConfirmed:
                    retorno = (Int32)Repositories.Entities.TransactionStatus.PaymentConfirmed;
                    break;

                case CieloReturn.PaymentStatus.Denied:
                    retorno = (Int32)Repositories.Entities.TransactionStatus.Denied;
                    break;

                case CieloReturn.PaymentStatus.Captured:
                    retorno = (Int32)Repositories.Entities.TransactionStatus.PaymentConfirmed;
                    break;

                case CieloReturn.PaymentStatus.Voided:
                    retorno = (Int32)Repositories.Entities.TransactionStatus.Voided;
                    break;

                case CieloReturn.PaymentStatus.Refunded:
                    retorno = (Int32)Repositories.Entities.TransactionStatus.Refunded;
                    break;

                case CieloReturn.PaymentStatus.Pending:
                    retorno = (Int32)Repositories.Entities.TransactionStatus.Pending;
                    break;

                case CieloReturn.PaymentStatus.Aborted:
                    retorno = (Int32)Repositories.Entities.TransactionStatus.Aborted;
                    break;

                case CieloReturn.PaymentStatus.Scheduled:
                    retorno = (Int32)Repositories.Entities.TransactionStatus.Scheduled;
                    break;
            }

            return retorno;
        }

        /// <summary>
        /// Posts pCardInfo as JSON to /1/card and returns the parsed token. Blocking on .Result
        /// means a network failure surfaces as an AggregateException. An HTTP error status is not
        /// thrown; its body is parsed as a CardTokenReturn instead.
        /// </summary>
        public CardTokenReturn CreateCardToken(Cielo.CardToken pCardInfo, SalesConfiguration pSalesConfiguration)
        {
            CardTokenReturn cardTokenResult = new CardTokenReturn();
            string Uri = pSalesConfiguration.AquirerUrl;
            string MerchantKey = pSalesConfiguration.MerchantKey;
            string MerchantId = pSalesConfiguration.AcquirerClientId;

            try
            {
                var methodPath = "/1/card";
                using (var client = new System.Net.Http.HttpClient())
                {
                    client.BaseAddress = new Uri(Uri);
                    client.DefaultRequestHeaders.Add("MerchantKey", MerchantKey);
                    client.DefaultRequestHeaders.Add("MerchantId", MerchantId);
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // string.Format with no arguments returns methodPath unchanged. Because the
                    // path starts with "/", it replaces any path in BaseAddress: a base ending in
                    // /api still yields /1/card, whereas the HttpWebRequest methods append their
                    // paths to AquirerUrl as text.
                    using (var content = client.PostAsync(string.Format(methodPath), new System.Net.Http.StringContent(JsonConvert.SerializeObject(pCardInfo), Encoding.UTF8, "application/json")).Result.Content)
                        cardTokenResult = JsonConvert.DeserializeObject<CardTokenReturn>(content.ReadAsStringAsync().Result);
                }
            }
            catch (System.Net.WebException ex)
            {
                throw ex;
            }
            return cardTokenResult;
        }

        /// <summary>
        /// Posts pCardInfo as JSON to /1/zeroauth and returns the parsed ValidationReturn. It is
        /// built and behaves like CreateCardToken: it blocks on .Result and parses error bodies
        /// instead of throwing.
        /// </summary>
        public Cielo.ValidationReturn ZeroAuth(CardValidationInfo pCardInfo, SalesConfiguration pSalesConfiguration)
        {
            Cielo.ValidationReturn validationResult = new Cielo.ValidationReturn();
            string Uri = pSalesConfiguration.AquirerUrl;
            string MerchantKey = pSalesConfiguration.MerchantKey;
            string MerchantId = pSalesConfiguration.AcquirerClientId;

            try
            {
                var methodPath = "/1/zeroauth";
                using (var client = new System.Net.Http.HttpClient())
                {
                    client.BaseAddress = new Uri(Uri);
                    client.DefaultRequestHeaders.Add("MerchantKey", MerchantKey);
                    client.DefaultRequestHeaders.Add("MerchantId", MerchantId);
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (var content = client.PostAsync(string.Format(methodPath), new System.Net.Http.StringContent(JsonConvert.SerializeObject(pCardInfo), Encoding.UTF8, "application/json")).Result.Content)
                        validationResult = JsonConvert.DeserializeObject<Cielo.ValidationReturn>(content.ReadAsStringAsync().Result);
                }
            }
            catch (System.Net.WebException ex)
            {
                throw ex;
            }
            return validationResult;
        }

        /// <summary>
        /// HttpClient form of Cancel, used by Capture's fallback. HTTP error statuses do not throw
        /// here, so the result may be a parsed error body, and its Status decides which message
        /// Capture throws.
        /// </summary>
        public CancelReturn CancelPayment(string pPaymentId, SalesConfiguration pSalesConfiguration)
        {
            CancelReturn cancelResult = new CancelReturn();
            string Uri = pSalesConfiguration.AquirerUrl;
            string MerchantKey = pSalesConfiguration.MerchantKey;
            string MerchantId = pSalesConfiguration.AcquirerClientId;

            try
            {
                var methodPath = "/1/sales/" + pPaymentId + "/void";
                using (var client = new System.Net.Http.HttpClient())
                {
                    client.BaseAddress = new Uri(Uri);
                    client.DefaultRequestHeaders.Add("MerchantKey", MerchantKey);
                    client.DefaultRequestHeaders.Add("MerchantId", MerchantId);
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // Null content sends the PUT with no body.
                    using (var content = client.PutAsync(string.Format(methodPath), null).Result.Content)
                        cancelResult = JsonConvert.DeserializeObject<CancelReturn>(content.ReadAsStringAsync().Result);
                }
            }
            catch (System.Net.WebException ex)
            {
                throw ex;
            }

            return cancelResult;
        }
    }
}
