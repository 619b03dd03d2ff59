using System.Net.Http;

namespace GarroLix.Tools
{
    public class PortalCoreHttpClient : HttpClient
    {
        public PortalCoreHttpClient()
        {
            // Trailing slash lets relative request paths append rather than replace the last
            // segment.
            BaseAddress = new System.Uri("https://theportal.example/");
        }
    }
}
