/*
 * Builds g3 box and sphere meshes by running a g3 generator and converting its output to a DMesh3.
 */
using g3;

namespace GarroLix.Common
{
    public class CommonObjects
    {
        public static DMesh3 Cube(double size = 1)
        {
            GridBox3Generator cube = new GridBox3Generator();
            cube.Box.Expand(size);
            return cube.Generate().MakeDMesh();
        }

        public static DMesh3 Sphere(double sphereRadius, int edgVertices = 5)
        {
            // EdgeVertices sets the vertex count along each cube edge before projection onto the
            // sphere.
            Sphere3Generator_NormalizedCube sphereGen = new Sphere3Generator_NormalizedCube { Radius = sphereRadius, EdgeVertices = edgVertices };
            return sphereGen.Generate().MakeDMesh();
        }
    }
}
