/*
 * Holds how many aligners a case has for the upper and the lower jaw.
 */
namespace EvsaTro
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
