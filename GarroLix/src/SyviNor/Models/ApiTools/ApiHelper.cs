/*
 * Fetches the saved setup revisions for a case from a web API and turns the JSON reply into a
 * dictionary of CloudRevision objects keyed by string. LoadRevisionsAsync performs the HTTP call
 * and hands the body to ReadRevisions. ReadRevisions accepts two reply shapes: a wrapper whose
 * Data field holds further JSON, or a bare dictionary. For each revision, it then fills
 * CloudItemRevisions from CloudItemRevisionsCompressed. That field may hold Base64 gzip text
 * prefixed with a length, or plain JSON. GalronexApiHttpClient supplies the base address from
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Ionic.Zlib;
using Newtonsoft.Json;
using GarroLix.Common;

namespace SyviNor.Models.ApiTools
{
    public class ApiHelper
    {
        public IDictionary<string, CloudRevision> CloudRevisions { get; internal set; }

        /// <summary>
        /// Returns true only if the request, the status check and the parsing all succeed. Any
        /// exception yields false and leaves the previous CloudRevisions value in place.
        /// </summary>
        public async Task<bool> LoadRevisionsAsync(int caseId)
        {
            try
            {
                GalronexApiHttpClient client = new GalronexApiHttpClient();
                // The case id is sent as the uniqueid query value, and the table is fixed to
                // CloudRevisions. ConfigureAwait(true) makes the code resume on the calling
                // context, for example the UI thread.
                HttpResponseMessage response = await client.GetAsync(string.Format("/api/BigData/DynamicBigData?tablename=CloudRevisions&uniqueid={0}", caseId)).ConfigureAwait(true);
                // A non-success status code throws here, which sends control to the catch block
                // and returns false.
                response.EnsureSuccessStatusCode();
                string data = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                CloudRevisions = ReadRevisions(data);
                client = null;
                response = null;
                data = null;

            }
            catch (Exception)
            {

                return false;
            }

            return true;
        }

        /// <summary>
        /// Parsing falls back step by step. If the wrapped form fails, the whole text is read as a
        /// bare dictionary. If anything in the expansion loop throws, including a null dictionary,
        /// the outer catch parses the bare form again. An exception from that final parse reaches
        /// the caller.
        /// </summary>
        public IDictionary<string, CloudRevision> ReadRevisions(string data)
        {
            IDictionary<string, CloudRevision> reviews = null;

            try
            {
                try
                {
                    // Wrapped form: the outer object's Data property is itself a JSON string. That
                    // string is deserialized a second time into a DynamicObject whose data
                    // property holds the dictionary.
                    SetupRevisionViewModel msRevision = JsonConvert.DeserializeObject<SetupRevisionViewModel>(data);
                    DynamicObject<IDictionary<string, CloudRevision>> reply = JsonConvert.DeserializeObject<DynamicObject<IDictionary<string, CloudRevision>>>(msRevision.Data);
                    reviews = reply.data;
                }
                catch (Exception)
                {
                    Dictionary<string, CloudRevision> cloudRevisions = JsonConvert.DeserializeObject<Dictionary<string, CloudRevision>>(data);
                    reviews = cloudRevisions;
                }

                foreach (KeyValuePair<string, CloudRevision> item in reviews)
                {
                    // Item lists are expanded only when the plain list is missing and compressed
                    // text is present. An entry that already has CloudItemRevisions is left
                    // untouched.
                    if (item.Value.CloudItemRevisions == null && item.Value.CloudItemRevisionsCompressed != null)
                    {
                        try
                        {
                            item.Value.CloudItemRevisions = JsonConvert.DeserializeObject<List<CloudItemRevision>>(Decompress(item.Value.CloudItemRevisionsCompressed));
                        }
                        catch (Exception)
                        {
                            // If decompression or parsing fails, the compressed field is treated
                            // as an uncompressed JSON array of items.
                            item.Value.CloudItemRevisions = JsonConvert.DeserializeObject<List<CloudItemRevision>>(item.Value.CloudItemRevisionsCompressed);
                        }
                        
                    }
                }
            }
            catch (Exception)
            {
                Dictionary<string, CloudRevision> cloudRevisions = JsonConvert.DeserializeObject<Dictionary<string, CloudRevision>>(data);
                reviews = cloudRevisions;
            }
            return reviews;
        }

        /// <summary>
        /// Expected input is Base64 text. Its first four bytes are a 32-bit uncompressed length in
        /// platform byte order, and the remaining bytes are a gzip stream. The output buffer is
        /// sized from that length and decoded as UTF-8. Null or empty input returns an empty
        /// string.
        /// </summary>
        private static string Decompress(string compressedText)
        {
            if (string.IsNullOrEmpty(compressedText))
                return "";

            byte[] gZipBuffer = Convert.FromBase64String(compressedText);
            using (var memoryStream = new MemoryStream())
            {
                int dataLength = BitConverter.ToInt32(gZipBuffer, 0);
                memoryStream.Write(gZipBuffer, 4, gZipBuffer.Length - 4);

                var buffer = new byte[dataLength];

                // The stream is rewound after writing so that GZipStream reads the compressed
                // bytes from the start.
                memoryStream.Position = 0;
                using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    gZipStream.Read(buffer, 0, buffer.Length);
                }

                string decompressedtext = Encoding.UTF8.GetString(buffer);
                return decompressedtext;
            }
        }
    }

    public class GalronexApiHttpClient : HttpClient
    {
        public GalronexApiHttpClient()
        {

            // The GalronexApiBaseAddress app setting takes precedence. The literal address is used
            // only when that key is absent. Relative paths such as the one in LoadRevisionsAsync
            // are resolved against this address.
            this.BaseAddress = new Uri(ConfigurationManager.AppSettings["GalronexApiBaseAddress"] ?? @"https://bigdata-api.example/");
            
            
        }
    }

    public class CloudItemRevision
    {
        public string ObjectID { get; set; }

        public object Revision { get; set; }

        public string UniqueId { get; set; }
    }

    public class CloudRevision
    {
        public string UserName { get; set; }

        public string Version { get; set; }

        public DateTime SavedDate { get; set; }

        public List<CloudItemRevision> CloudItemRevisions { get; set; }

        /// <summary>
        /// Filled in place by ReadRevisions into CloudItemRevisions whenever that list comes back
        /// null.
        /// </summary>
        public string CloudItemRevisionsCompressed { get; set; }

        public string SetupName { get; set; }

        public string CaseType { get; set; }

        public DateTime UpdatedDate { get; set; }

        public int RevisionNumber { get; set; }

        public bool IsSetupPrep { get; set; }
    }

    /// <summary>
    /// Generic envelope for the inner JSON of the wrapped reply. Its property names mirror the
    /// tablename and uniqueid query parameters.
    /// </summary>
    internal class DynamicObject<T>
    {
        public string tablename { get; set; }

        public string uniqueid { get; set; }

        public T data { get; set; }
    }

    internal class SetupRevisionViewModel
    {
        public string Id { get; set; }

        public int CaseId { get; set; }

        public DateTimeOffset RevisionDate { get; set; }

        /// <summary>
        /// JSON text, not an object. ReadRevisions deserializes it separately.
        /// </summary>
        public string Data { get; set; }

        public bool Active { get; set; }
    }
}
