using DalreMex.Modeling;

namespace DalreMex
{
    /// <summary>A tooth queued for aligner splitting by the AlignerGeneration timer (SplitAligners -> ActualSplitAligners).</summary>
    public class ToothSplitModel
    {
        public ToothGalronexVisual3D Tooth { get; set; }
        public bool RedoAll { get; set; }
        public bool DoNotOverrideAligners { get; set; }
    }
}
