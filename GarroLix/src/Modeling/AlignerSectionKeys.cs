/*
 * Maps integer keys to AlignerSection entries, separately for upper and lower arches; both start
 * null.
 */
using System.Collections.Generic;

namespace GarroLix.Modeling
{
    public class AlignerSectionKeys
    {
        public IDictionary<int, AlignerSection> UpperArch { get; set; }
        public IDictionary<int, AlignerSection> LowerArch { get; set; }
    }
}
