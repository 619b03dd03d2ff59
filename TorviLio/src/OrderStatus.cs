/*
 * Carries an order's type, its status and its patient as plain strings.
 */
namespace TorviLio
{
    public class OrderStatus
    {
        public string OrderType { get; set; }
        public string Status { get; set; }
        public string Patient { get; set; }
    }
}
