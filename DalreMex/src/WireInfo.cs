/*
 * Holds a single integer for the nearest wire point.
 */
namespace DalreMex
{
    public class WireInfo
    {
        public int NearestWirePoint { get; set; }
    }
}
