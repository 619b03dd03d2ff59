/*
 * A minimal model record that carries only a name.
 */
using TorviLio;
using g3;
using Text3D;


namespace GarroLix.Tools
{
    public class Model
    {
        public string Name { get; set;}
    }
}
