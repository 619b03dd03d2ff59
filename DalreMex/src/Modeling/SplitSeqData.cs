/*
 * Holds a total amount together with the sequence data type it belongs to.
 */
using System.Runtime.CompilerServices;

namespace DalreMex.Modeling
{
    class SplitSeqData
    {
        public double TotalAmount { get; set; }
        public SequenceDataType SequenceDataType { get; set; }
    }
}
