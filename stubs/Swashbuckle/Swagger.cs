// Stand-in for Swashbuckle 5 (Swashbuckle.Application): swagger/docs/{apiVersion} answers a Swagger 2.0 document
// built from the configuration's ApiExplorer (paths, verbs, parameters); swagger/ui/index a small HTML list of them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Newtonsoft.Json.Linq;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
        {
            var docsConfig = new SwaggerDocsConfig();
            configure(docsConfig);
            httpConfig.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null,
                new SwaggerDocsHandler(httpConfig, docsConfig));
            return new SwaggerEnabledConfiguration(httpConfig, docsConfig);
        }
    }

    public class SwaggerDocsConfig
    {
        internal string Version = "v1";
        internal string Title = "API";
        /// <summary>
        /// In this stub, the first of several actions sharing a path and method is taken when no
        /// resolver is set, unlike Swashbuckle, which fails the document request with a
        /// not-supported error naming the duplicated path and method.
        /// </summary>
        internal Func<IEnumerable<ApiDescription>, ApiDescription> ConflictResolver = descriptions => descriptions.First();

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        public void ResolveConflictingActions(Func<IEnumerable<ApiDescription>, ApiDescription> conflictingActionsResolver)
        {
            ConflictResolver = conflictingActionsResolver;
        }

        // One description per path and verb, in path order.
        internal IEnumerable<ApiDescription> Operations(HttpConfiguration httpConfig)
        {
            return httpConfig.Services.GetApiExplorer().ApiDescriptions
                .GroupBy(description => Path(description) + " " + description.HttpMethod.Method)
                .Select(group => group.Count() == 1 ? group.First() : ConflictResolver(group))
                .OrderBy(Path);
        }

        internal static string Path(ApiDescription description)
        {
            return "/" + description.RelativePath.Split('?')[0];
        }
    }

    /// <summary>
    /// The class is empty here, so anything set in EnableSwaggerUi's callback has no effect, unlike
    /// Swashbuckle's class, which carries the UI settings.
    /// </summary>
    public class SwaggerUiConfig
    {
    }

    public class SwaggerEnabledConfiguration
    {
        readonly HttpConfiguration _httpConfig;
        readonly SwaggerDocsConfig _docsConfig;

        internal SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig)
        {
            _httpConfig = httpConfig;
            _docsConfig = docsConfig;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure)
        {
            configure(new SwaggerUiConfig());
            _httpConfig.Routes.MapHttpRoute("swagger_ui", "swagger/ui/{*assetPath}", null, null,
                new SwaggerUiHandler(_httpConfig, _docsConfig));
        }
    }

    class SwaggerDocsHandler : HttpMessageHandler
    {
        readonly HttpConfiguration _httpConfig;
        readonly SwaggerDocsConfig _docsConfig;

        public SwaggerDocsHandler(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig)
        {
            _httpConfig = httpConfig;
            _docsConfig = docsConfig;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if ((string)request.GetRouteData().Values["apiVersion"] != _docsConfig.Version)
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NotFound));

            var paths = new JObject();
            foreach (var description in _docsConfig.Operations(_httpConfig))
            {
                var path = SwaggerDocsConfig.Path(description);
                var pathItem = (JObject)paths[path] ?? (JObject)(paths[path] = new JObject());
                var controller = description.ActionDescriptor.ControllerDescriptor.ControllerName;
                pathItem[description.HttpMethod.Method.ToLowerInvariant()] = new JObject(
                    new JProperty("tags", new JArray(controller)),
                    new JProperty("operationId", controller + "_" + description.ActionDescriptor.ActionName),
                    new JProperty("produces", new JArray("application/json")),
                    new JProperty("parameters", new JArray(description.ParameterDescriptions.Select(p => Parameter(p, path)))),
                    new JProperty("responses", new JObject(new JProperty("200", new JObject(new JProperty("description", "OK"))))));
            }

            var document = new JObject(
                new JProperty("swagger", "2.0"),
                new JProperty("info", new JObject(new JProperty("version", _docsConfig.Version), new JProperty("title", _docsConfig.Title))),
                new JProperty("paths", paths));

            return Task.FromResult(new HttpResponseMessage
            {
                Content = new StringContent(document.ToString(), Encoding.UTF8, "application/json")
            });
        }

        static JObject Parameter(ApiParameterDescription parameter, string path)
        {
            var type = parameter.ParameterDescriptor?.ParameterType ?? typeof(string);
            var result = new JObject(new JProperty("name", parameter.Name));
            if (parameter.Source == ApiParameterSource.FromBody || !IsSimple(type))
            {
                result["in"] = "body";
                result["required"] = !(parameter.ParameterDescriptor?.IsOptional ?? false);
                // Body parameters get a bare object schema in this stub, unlike Swashbuckle, which
                // describes complex types through a definitions entry.
                result["schema"] = new JObject(new JProperty("type", "object"));
                return result;
            }

            var inPath = path.Contains("{" + parameter.Name + "}");
            result["in"] = inPath ? "path" : "query";
            result["required"] = inPath || !(parameter.ParameterDescriptor?.IsOptional ?? false);
            type = Nullable.GetUnderlyingType(type) ?? type;
            result["type"] = type == typeof(bool) ? "boolean"
                : type == typeof(int) || type == typeof(long) || type == typeof(short) ? "integer"
                : type == typeof(decimal) || type == typeof(double) || type == typeof(float) ? "number"
                : "string";
            return result;
        }

        static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(Guid);
        }
    }

    class SwaggerUiHandler : HttpMessageHandler
    {
        readonly HttpConfiguration _httpConfig;
        readonly SwaggerDocsConfig _docsConfig;

        public SwaggerUiHandler(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig)
        {
            _httpConfig = httpConfig;
            _docsConfig = docsConfig;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var title = WebUtility.HtmlEncode(_docsConfig.Title);
            var html = new StringBuilder($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body>");
            html.Append($"<h1>{title}</h1><p><a href=\"../docs/{_docsConfig.Version}\">swagger/docs/{_docsConfig.Version}</a></p><ul>");
            foreach (var description in _docsConfig.Operations(_httpConfig))
            {
                html.Append($"<li><b>{description.HttpMethod.Method}</b> {WebUtility.HtmlEncode(SwaggerDocsConfig.Path(description))}</li>");
            }
            html.Append("</ul></body></html>");

            return Task.FromResult(new HttpResponseMessage
            {
                Content = new StringContent(html.ToString(), Encoding.UTF8, "text/html")
            });
        }
    }
}
