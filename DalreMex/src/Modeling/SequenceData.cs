/*
 * Groups sequencing segments by movement kind, with one list per axis pair or rotation type. Each
 * SequenceMovementData covers TotalAligners aligners from StartAligner, along with the TotalAmount
 * moved.
 */
using DalreMex.Modeling;
using GarroLix.Modeling;
using HelixToolkit.Wpf;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public class SequenceData
    {
        public List<SequenceMovementData> IntrudeExtrude { get; set; }

        public List<SequenceMovementData> TranslationBuccalLingual { get; set; }

        public List<SequenceMovementData> TranslationMesialDistal { get; set; }

        public List<SequenceMovementData> Rotation { get; set; }

        public List<SequenceMovementData> Angulation { get; set; }

        public List<SequenceMovementData> Inclination { get; set; }

    }

    public class SequenceMovementData
    {
        public int StartAligner { get; set; }
        public int TotalAligners { get; set; }
        public double TotalAmount { get; set; }
        /// <summary>
        /// The per-aligner amount and both percentages are nullable and may be absent.
        /// </summary>
        public double? AlignerAmount { get; set; }
        public double? Percentage { get; set; }
        public double? RunningPercentage { get; set; }
    }
}
