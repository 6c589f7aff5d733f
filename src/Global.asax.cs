/*
 * Boots the web application by registering MVC areas, handing the Web API setup callback to the
 * base class, adding global MVC filters and running UsConfig.Configure, then calling the base
 * class's after-start step last.
 */
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using Selrezo.Was;
using Selrezo.Was.Helpers;
using Selrezo.Was.Project.ErpReport.App_Start;

namespace Selrezo.Was.Project.ErpReport
{
    public static class WebApiConfig
    {
        /// <summary>
        /// Left empty, so this callback adds no Web API routes or settings.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {

        }
    }

    public class WebApiApplication : UsHttpApplication
    {
        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();
            GlobalConfiguration_Configure(WebApiConfig.Register);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);

            UsConfig.Configure();

            Application_Start_After();
        }
    }
}
