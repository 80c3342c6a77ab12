using System.Web;
using System.Web.Http;

namespace WeldaRio
{
    public class CGlobal : HttpApplication
    {
        /// <summary>
        /// Concentrator POSTs served since the application started.
        /// </summary>
        public static int requestCounter = 0;

        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
