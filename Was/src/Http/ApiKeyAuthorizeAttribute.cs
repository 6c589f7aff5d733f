using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Selrezo.Was.Extension;

namespace Selrezo.Was.src.Http
{
    /// <summary>
    /// Refuses with 401 a request whose API_KEY header is missing or differs from the app
    /// setting API_KEY.
    /// </summary>
    public class ApiKeyAuthorizeAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var apiKey = actionContext.Request.Headers.Get("API_KEY");
            if (string.IsNullOrEmpty(apiKey) || apiKey != ConfigurationManager.AppSettings["API_KEY"])
            {
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
            }
        }
    }
}
