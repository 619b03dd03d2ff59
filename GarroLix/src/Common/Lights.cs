/*
 * Holds one shared static material, White, with dim 0.2 ambient, full diffuse and specular, and
 * shininess 1.
 */
using g3;
using gs;
using TorviLio.Math;

namespace GarroLix.Common
{
    public class Lights
    {
        public static Material White = new Material
        {
            Ambient = new Vector3f { x = 0.2f, y = 0.2f, z = 0.2f },
            Diffuse = new Vector3f { x = 1, y = 1, z = 1 },
            Specular = new Vector3f { x = 1, y = 1, z = 1 },
            Shininess = 1
        };
    }
}
