/*
 * Pairs tooth id strings with attachment flags, and groups them with a list of TeethArrow entries
 * under Iprs and an integer PlaceAttachmentAt.
 */
using System.Collections.Generic;

namespace EvsaTro
{
    public class AzureAttachmentData
    {
        public int PlaceAttachmentAt { get; set; }
        public List<Tooth> Attachments { get; set; }
        public List<TeethArrow> Iprs { get; set; }
    }

    public class Tooth
    {
        public string Id { get; set; }
        public bool Attachment { get; set; }
    }
}
