/*
 * Pairs a tooth id with its index and angle; ToGalronexToothIndexer builds these.
 */
namespace TorviLio
{
    public class ToothIndexer
    {
        public string ToothId { get; set; }
        public int ToothIndex { get; set; }
        public int Angle { get; set; }
    }
}
