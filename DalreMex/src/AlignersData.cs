/*
 * Holds upper and lower counts, each zero until assigned.
 */
namespace DalreMex
{
    public class AlignersData
    {
        public AlignersData()
        {
        }

        public int UpperAlignerCount { get; set; }

        public int LowerAlignerCount { get; set; }
    }
}
