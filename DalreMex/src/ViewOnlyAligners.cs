/*
 * Holds upper and lower aligner number lists and a maximum aligner count.
 */
using System.Collections.Generic;

namespace DalreMex
{
    public class ViewOnlyAligners
    {
        public List<int> UpperAligners { get; set; }
        public List<int> LowerAligners { get; set; }
        public int MaxAligners { get; set; }
    }
}
