/*
 * A section's setup flag and speed value, with no behaviour.
 */
using GarroLix.Common;

namespace GarroLix.Modeling
{
    public class AlignerSection
    {
        public bool IsSetup { get; set; }
        public double Speed { get; set; }
    }
}
