/*
 * Carries the base URLs, store status and case id that NotifyValriTixApi uses to build its
 * requests.
 */
namespace TorviLio
{
    public class ValritixApiRequest
    {
        public string QueueMessagesUrl { get; set; }
        public string ApiRootURL { get; set; }
        public string ValritixApiUrl { get; set; }
        public string ValritixStoreStatus { get; set; }
        public int CaseId { get; set; }
    }
}
