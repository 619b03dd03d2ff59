/*
 * Maps integer keys to flags, with one dictionary per arch; both start null.
 */
using System.Collections.Generic;
using GarroLix.Common;

namespace GarroLix.Modeling
{
    public class AlignerKeys
    {
        public IDictionary<int, bool> UpperArch { get; set; }
        public IDictionary<int, bool> LowerArch { get; set; }
    }
}
