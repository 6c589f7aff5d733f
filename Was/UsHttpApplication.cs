using System;
using System.Web;
using System.Web.Http;

namespace Selrezo.Was
{
    /// <summary>
    /// Base of the web applications: Web API registration and the finishing step of the start.
    /// </summary>
    public class UsHttpApplication : HttpApplication
    {
        /// <summary>
        /// Runs the application's register step, then maps the controllers' attribute routes.
        /// </summary>
        protected void GlobalConfiguration_Configure(Action<HttpConfiguration> register)
        {
            register(GlobalConfiguration.Configuration);
            GlobalConfiguration.Configuration.MapHttpAttributeRoutes();
        }

        /// <summary>
        /// Builds the routes and services once everything is registered.
        /// </summary>
        protected void Application_Start_After()
        {
            GlobalConfiguration.Configuration.EnsureInitialized();
        }
    }
}
