/*
 * Hooks the Web API setup into the ASP.NET application lifecycle: the configuration is built once
 * at start, and a container is built from the client header before each request and disposed when
 * it ends.
 */
using System;
using System.Web;
using System.Web.Http;

namespace Norvorio.Payment.WebServices
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }

        protected void Application_Error()
        {

        }

        protected void Application_BeginRequest(Object source, EventArgs e)
        {
            // Runs before routing, so the container stored in HttpContext.Items is in place when
            // UnityResolver.BeginScope opens the request scope.
            GlobalConfiguration.Configure(WebApiConfig.UpdatePaymentService);
        }

        protected void Application_EndRequest(Object source, EventArgs e)
        {
            // Releases the container UpdatePaymentService built for this request.
            (HttpContext.Current.Items[typeof(UnityResolver)] as IDisposable)?.Dispose();
        }
    }
}
