using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.WebServices.Properties;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Linq;
using System.Web;
using System.Web.Http.Controllers;

namespace Norvorio.Payment.WebServices.Extensions
{
    public static class ControllerContextExtension
    {
        /// <summary>
        /// Constrói uma instância de log a partir do contexto para a camada informada
        /// </summary>
        /// <param name="controllerContext">contexto atual da controller</param>
        /// <param name="layers">camada onde o log foi gerado</param>
        /// <param name="categories">categorias do log</param>
        /// <param name="info">informação que deve ser salva</param>
        /// <returns></returns>
        public static Log CreateLogFromContext(this HttpControllerContext controllerContext, Layers layers, Categories categories, string info)
        {
            return Log.CreateLog(info, GetContextInformation(controllerContext), layers, categories);
        }

        /// <summary>
        /// Constrói uma instância de log a partir do contexto para a camada informada contendo dados da exception
        /// </summary>
        /// <param name="controllerContext">contexto atual da controller</param>
        /// <param name="layers">camada onde o log foi gerado</param>
        /// <param name="info">informação que deve ser salva</param>
        /// <param name="exception">exceção que ocorreu, para compilar informações na descrição</param>
        public static Log CreateFailureLogFromContext(this HttpControllerContext controllerContext, Layers layers, string info, Exception exception)
        {
            return Log.CreateFailureLog(info, exception, layers);
        }
        /// <summary>
        /// Constrói uma instância de log a partir do contexto para a camada informada com detalhes do resultado retornado ao usuário
        /// </summary>
        /// <param name="controllerContext">contexto atual da controller</param>
        /// <param name="layers">camada onde o log foi gerado</param>
        /// <param name="categories">categoria que ocorreu</param>
        /// <param name="info">informação que deve ser salva</param>
        /// <param name="details">detalhes do resultado para o usuário</param>
        public static Log CreateLogWithResponse(this HttpControllerContext controllerContext, Layers layers, Categories categories, string info, string details)
        {
            // Details take the place of the request summary, so these entries carry no URL,
            // headers or body.
            return Log.CreateLog(info, details, layers, categories);
        }

        /// <summary>
        /// This builds the request summary stored by CreateLogFromContext. Each format already ends
        /// with Environment.NewLine and AppendLine adds another, so fields are separated by a blank
        /// line.
        /// </summary>
        private static string GetContextInformation(HttpControllerContext context)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format("Url: {0} {1}", context.Request.RequestUri, Environment.NewLine));
            sb.AppendLine(String.Format("Controller: {0} {1}", GetControllerName(context).ToUpper(), Environment.NewLine));
            sb.AppendLine(String.Format("Action: {0} {1}", GetActionName(context).ToUpper(), Environment.NewLine));
            sb.AppendLine(String.Format("Method: {0} {1}", context.Request.Method.Method, Environment.NewLine));
            // The header JSON is upper-cased as a whole, names and values alike.
            sb.AppendLine(String.Format("Header: {0} {1}", GetHeaderData(context).ToUpper(), Environment.NewLine));
            sb.AppendLine(String.Format("RequestInformation: {0} {1}", GetRequestBodyData(context), Environment.NewLine));
            return sb.ToString();
        }

        private static string GetControllerName(HttpControllerContext context)
        {
            try
            {
                // A missing or non-string route value falls back to Messages.Undefined, and so
                // does any error while reading it. Building a log therefore never throws from
                // here.
                if (!context.RouteData.Values.TryGetValue("controller", out object route))
                    return Messages.Undefined;

                return route as string ?? Messages.Undefined;
            }
            catch
            {
                return Messages.Undefined;
            }
        }

        private static string GetActionName(HttpControllerContext context)
        {
            try
            {
                if (!context.RouteData.Values.TryGetValue("action", out object route))
                    return Messages.Undefined;

                return route as string ?? Messages.Undefined;
            }
            catch
            {
                return Messages.Undefined;
            }
        }

        private static string GetHeaderData(HttpControllerContext context)
        {
            // The Authorization header is dropped, whatever the case of its name, so its value
            // never reaches the log text.
            return JsonConvert.SerializeObject(context.Request.Headers.Where(header => !string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase)));
        }

        private static string GetRequestBodyData(HttpControllerContext context)
        {
            // Any failure, such as no current HttpContext or a stream that cannot seek, yields an
            // empty string and does not break the log.
            try
            {
                string req = String.Empty;
                // Model binding and LogWrite have read the body already.
                HttpContext.Current.Request.InputStream.Position = 0;
                // leaveOpen is true, so disposing the reader leaves the request stream open.
                // Encoding detection from a byte order mark is on, with a 1024-byte buffer.
                using (var inputStream = new System.IO.StreamReader(HttpContext.Current.Request.InputStream, Encoding.UTF8, true, 1024, true))
                {
                    req = inputStream.ReadToEnd();
                }
                return req;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
