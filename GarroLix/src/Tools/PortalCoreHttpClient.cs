using System.Configuration;
using System.Net.Http;

namespace GarroLix.Tools
{
    public class PortalCoreHttpClient : HttpClient
    {
        public PortalCoreHttpClient()
        {
            // Trailing slash lets relative request paths append rather than replace the last
            // segment. The program's configuration file may point it elsewhere.
            BaseAddress = new System.Uri(ConfigurationManager.AppSettings["PortalCoreBaseAddress"] ?? "https://theportal.example/");
        }
    }
}
