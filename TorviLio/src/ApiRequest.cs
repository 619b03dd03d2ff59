using System.Collections.Generic;

namespace TorviLio
{
    /// <summary>
    /// Represents and Api Request
    /// </summary>
    public class ApiRequest
    {
        /// <summary>
        /// Target address of the POST.
        /// </summary>
        public string Url { get; set; }
        public Dictionary<string, string> Data { get; set; }

        public string JsonObject { get; set; }
    }
}
