/*
 * A ModelVisual3D subclass with an empty constructor and no members of its own.
 */
using System.Windows.Media.Media3D;

namespace DalreMex
{
    class SuperImposedModelVisual3D : ModelVisual3D
    {

        public SuperImposedModelVisual3D()
        {
            

        }

    }
}
