/*
 * Registers MVC's HandleErrorAttribute as a global filter for unhandled action exceptions.
 */
using System.Web;
using System.Web.Mvc;

namespace Selrezo.Was.Project.ErpReport
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
