/*
 * Sends HTTP GET and POST requests through one shared HttpClient and chains them into a patient
 * store-status notification. ApiPostRequest and ApiGetRequest store a successful response body in
 * Response and report whether that body was non-blank. NotifyValriTixApi calls them in sequence
 * and reads Response after each call to build the next request, so one instance should not run
 * several requests at once. Failures are logged through the GalronexLog singleton and returned as
 * false instead of being thrown.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace TorviLio
{
    /// <summary>
    /// Executes a Post Request to an Valritix Api Webservice
    /// </summary>
    public class ApiNotifier
    {
        private readonly GalronexLog _logger = GalronexLog.Instance;
        /// <summary>
        /// Holds the body of the latest successful request; a failed request leaves the previous
        /// value in place.
        /// </summary>
        public string Response { get; internal set; }
        public async Task<bool> ApiPostRequest(ApiRequest requestData)
        {
            // Adds TLS 1.0, 1.1 and 1.2 to the process-wide ServicePointManager setting; the OR
            // keeps any protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // A non-blank JsonObject is sent as a UTF-8 application/json body and Data is then
            // ignored; otherwise Data is sent form-url-encoded.
            HttpContent content = !string.IsNullOrWhiteSpace(requestData.JsonObject)
                ? (HttpContent)new StringContent(requestData.JsonObject, Encoding.UTF8, "application/json")
                : new FormUrlEncodedContent(requestData.Data);

            try
            {
                var task = ApiClient.PostAsync(requestData.Url, content);
                task.Wait();
                // Throws on a non-2xx status, which the catch below turns into a false result.
                task.Result.EnsureSuccessStatusCode();

                var responseBody = await task.Result.Content.ReadAsStringAsync().ConfigureAwait(true);

                _logger.Log($"TorviLio => ApiPostRequest response ({responseBody})");
                Response = responseBody;
                // A 2xx reply with an empty or whitespace body still counts as failure.
                return !string.IsNullOrWhiteSpace(responseBody);
            }
            catch (System.Exception ex)
            {
                _logger.Log("Api notification failed.", writeToConsole: true);
                _logger.LogException("TorviLio => ApiPostRequest", ex);
            }

            return false;
        }

        public async Task<bool> ApiGetRequest(string apiUrl)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            try
            {
                var task = ApiClient.GetAsync(apiUrl);
                task.Wait();
                task.Result.EnsureSuccessStatusCode();
                var responseBody = await task.Result.Content.ReadAsStringAsync().ConfigureAwait(false);

                _logger.Log($"TorviLio => ApiGetRequest response ({responseBody})");
                Response = responseBody;
                return !string.IsNullOrWhiteSpace(responseBody);
            }
            catch (System.Exception ex)
            {
                _logger.Log("JobApi notification failed.", writeToConsole: true);
                _logger.LogException("TorviLio => ApiGetRequest", ex);
            }

            return false;
        }

        private static readonly HttpClient ApiClient = new HttpClient();


        public async Task<bool> NotifyValriTixApi(ValritixApiRequest requestData)
        {
            // QueueMessagesUrl is joined without a separator, so it must end with a slash; CaseId
            // 42 gives ...api/patient/r/n/42.
            var apiurl = $"{requestData.QueueMessagesUrl}api/patient/r/n/{requestData.CaseId}";
            
            var patientFound = await ApiGetRequest(apiurl);
            _logger.Log($"Getting Patient Reference Number {(patientFound ? "Succed." : "Failed")}", level: patientFound ? LoggingLevel.INFO : LoggingLevel.ERROR);

            // The GET's body is taken as the patient reference number and sent back with the case
            // id in the portal check.
            if (patientFound && !string.IsNullOrWhiteSpace(Response))
            {
                var patient = new PatientFromPortal
                {
                    orderPublicId = requestData.CaseId,
                    PortalName = "valritixusa",
                    ReferenceNumber = Response
                };
                var isPortalUrl = $"{requestData.QueueMessagesUrl}api/patient/i/f/p";
                var apiRequest = new ApiRequest
                {
                    Url = isPortalUrl,
                    JsonObject = Newtonsoft.Json.JsonConvert.SerializeObject(patient)
                };

                //Check if Patient is from ValriTix USA
                var isFromValritixUsa = await ApiPostRequest(apiRequest);
                _logger.Log($"Check if Patient is from ValriTix USA {(isFromValritixUsa ? "Succeded." : "Failed")}", level: isFromValritixUsa ? LoggingLevel.INFO : LoggingLevel.ERROR);
                // Continues only if the POST reply parses as a boolean true, such as "true" or
                // "True"; any other reply ends with false.
                if (isFromValritixUsa && !string.IsNullOrWhiteSpace(Response) && bool.TryParse(Response, out var isFromUsa) && isFromUsa)
                {
                    //Get Order PublicId
                    var orderPublicId = Utils.GetOrderPublicId(requestData.CaseId);

                    //Get Order Status
                    var getOrderStatusUrl = $"{requestData.ApiRootURL}/api/public/getorderstatus/{orderPublicId}";
                    // ApiRootURL here and ValritixApiUrl below are joined with "/", so they should
                    // not end in one.
                    var gotOrderStatus = await ApiGetRequest(getOrderStatusUrl) ;
                    _logger.Log($"Get Order Status {(gotOrderStatus ? "Succeded." : "Failed")}", level: gotOrderStatus ? LoggingLevel.INFO : LoggingLevel.ERROR);
                    if (!gotOrderStatus) return false;

                    // Strips JSON quotes, so a body of "\"X\"" becomes X; the status is only
                    // logged and does not change the request below.
                    var orderStatus = Response.Trim('"');
                    _logger.Log($"Received Order Status: {orderStatus}");
                    // When the store status contains "Started" the caseId query value is left
                    // empty; otherwise it is CaseId.
                    var caseId = requestData.ValritixStoreStatus.Contains("Started")
                        ? string.Empty
                        : $"{requestData.CaseId}";
                    var url = $"{requestData.ValritixApiUrl}/api/OpenApi/UpdateStoreStatus?accountId={patient.ReferenceNumber}&caseId={caseId}&storeStatus={requestData.ValritixStoreStatus}";
                    var notified = await ApiGetRequest(url);
                    _logger.Log($"Notify ValriTix API {(notified ? "Succeded." : "Failed")}", level: notified ? LoggingLevel.INFO : LoggingLevel.ERROR);
                    return notified;
                }
                _logger.Log("Patient is not from Valritix USA");
            }
            return false;
        }
    }
}
