/*
 * Carries a threshold action and value for a tooth, plus a rendered flag; the properties can only
 * be set inside this assembly.
 */
using GarroLix.Modeling;
using System.Windows.Media.Media3D;
using GarroTor.Portals;

namespace DalreMex.Modeling
{
    public class AttachmentOptionExpanderValue
    {
        public AttachmentOptionExpanderValue()
        {

        }
        public ThresholdAction ThresholdAction { get; internal set; }
        public ThreholdValue Value { get; internal set; }
        public ToothGalronexVisual3D Tooth { get; internal set; }
        public bool Rendered { get; internal set; }
    }
}
