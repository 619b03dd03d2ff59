using System;
using System.Net.Http;

namespace GarroTor
{
    /// <summary>
    /// Client of the BigData API; requests are relative to baseAddress, which must be absolute.
    /// </summary>
    public class ArcadApiHttpClient : HttpClient
    {
        public ArcadApiHttpClient(string baseAddress)
        {
            BaseAddress = new Uri(baseAddress);
        }
    }
}
