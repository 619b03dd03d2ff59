/*
 * HttpClient with its BaseAddress set from a string at construction.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using g3;


namespace GarroTor
{
    public class GalronexApiHttpClient : HttpClient
    {
        public GalronexApiHttpClient(string baseAddress)
        {
            BaseAddress = new Uri(baseAddress);
        }
    }
}
