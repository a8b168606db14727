/*
 * Turns on Swagger document generation and its browsable UI on the global Web API configuration.
 * The WebActivatorEx assembly attribute calls Register by name before application start.
 */
using System.Linq;
using System.Web.Http;

using Norvorio.Payment.WebServices;
using Swashbuckle.Application;

[assembly: WebActivatorEx.PreApplicationStartMethod(typeof(SwaggerConfig), "Register")]
namespace Norvorio.Payment.WebServices

{
    public class SwaggerConfig
    {
        public static void Register()
        {
            var thisAssembly = typeof(SwaggerConfig).Assembly;

            GlobalConfiguration.Configuration
                .EnableSwagger(c =>
                {
                    c.SingleApiVersion("v1", "Norvorio.Payment.WebServices");
                    // When several actions share a path and HTTP method, only the first
                    // description is documented, so generation does not fail on the conflict.
                    c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
                })
                .EnableSwaggerUi(c => { 
                });
        }
    }
}
