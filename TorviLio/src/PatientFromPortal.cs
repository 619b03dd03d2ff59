/*
 * Holds an order public id with a reference number and a portal name.
 */
namespace TorviLio
{
    internal class PatientFromPortal
    {
        public int orderPublicId { get; set; }
        public string ReferenceNumber { get; set; }
        public string PortalName { get; set; }
    }
}
