/*
 * Carries a queue name together with order number, status, patient name, computer name and print
 * job number.
 */
namespace TorviLio
{
    public class QueueMessageRequest
    {
        public string QueueName { get; set; }
        public int OrderNumber { get; set; }
        public string Status { get; set; }
        public string PatientName { get; set; }
        public string ComputerName { get; set; }
        public int PrintJobNumber { get; set; }
    }
}
