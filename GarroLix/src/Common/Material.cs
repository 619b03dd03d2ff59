/*
 * Serializable container of ambient, diffuse and specular colour vectors and one shininess value.
 */
using g3;
using System;

namespace GarroLix.Common
{
    [Serializable()]
    public class Material
    {
        public Vector3f Ambient { get; set; }
        public Vector3f Diffuse { get; set; }
        public Vector3f Specular { get; set; }
        public float Shininess { get; set; }
    }
}
