using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace OBBEVEX.Internal.MVC
{
    /// <summary>
    /// The site's start: registers the default route, which opens the PCS menu.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.MapRoute(
                "Default",
                "{controller}/{action}/{id}",
                new { controller = "PCS", action = "PCSMenu", id = UrlParameter.Optional });
        }

        protected void Application_Start()
        {
            RegisterRoutes(RouteTable.Routes);
        }
    }
}
