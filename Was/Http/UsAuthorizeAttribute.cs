using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Selrezo.Was.Http
{
    /// <summary>
    /// Refuses with 403 a request whose path starts with an entry of the comma-separated app
    /// setting named by the key; an empty or missing setting blocks nothing.
    /// </summary>
    public class UsAuthorizeAttribute : AuthorizationFilterAttribute
    {
        private readonly string _key;

        public UsAuthorizeAttribute(string key)
        {
            _key = key;
        }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var path = actionContext.Request.RequestUri.AbsolutePath.TrimStart('/');
            var prevented = (ConfigurationManager.AppSettings[_key] ?? "").Split(',')
                .Select(entry => entry.Trim().TrimStart('/'))
                .Any(entry => entry.Length > 0 && path.StartsWith(entry, StringComparison.OrdinalIgnoreCase));
            if (prevented)
            {
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Forbidden);
            }
        }
    }
}
