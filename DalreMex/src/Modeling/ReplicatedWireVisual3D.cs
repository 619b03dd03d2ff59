/*
 * A model visual that links a section number to an arch wire visual passed in at construction.
 */
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    class ReplicatedWireVisual3D : ModelVisual3D
    {
        public int Section;
        public ArchWireVisual3D ArchWireVisual3D { get; set; }

        public ReplicatedWireVisual3D(ArchWireVisual3D galronexVisual3D)
        {
            ArchWireVisual3D = galronexVisual3D;
        }
    }

}
