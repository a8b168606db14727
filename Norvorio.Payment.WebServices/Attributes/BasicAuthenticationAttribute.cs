/*
 * Authorization filter that answers 401 unless the Authorization header holds a base64
 * "key:secret" pair that the sale configuration repository accepts. Only the header's parameter is
 * decoded; its scheme is never read.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Unity;
using Norvorio.Payment.Repositories.Interfaces;

namespace Norvorio.Payment.WebServices.Attributes
{
    public class BasicAuthenticationAttribute : AuthorizationFilterAttribute
    {
        /// <summary>
        /// Set by Unity property injection, so the container must build up the filter before
        /// OnAuthorization runs.
        /// </summary>
        [Dependency]
        public ISaleConfigurationRepository ConfigurationRepository { get; set; }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (actionContext.Request.Headers.Authorization == null)
            {
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
            }
            else
            {
                var authenticationToken = actionContext.Request.Headers.Authorization.Parameter;
                var decodedAuthenticationToken = Encoding.UTF8.GetString(Convert.FromBase64String(authenticationToken));
                // The key is the text before the first colon, and the secret is the text between
                // the first and second colons.
                var saleClientKey = decodedAuthenticationToken.Split(':')[0];
                var saleClientSecret = decodedAuthenticationToken.Split(':')[1];

                if (!ConfigurationRepository.IsValidSaleClient(saleClientKey, saleClientSecret))
                {
                    actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
                }
            }

            // Setting actionContext.Response is what stops the request; the base filter runs in
            // both cases.
            base.OnAuthorization(actionContext);
        }
    }
}
