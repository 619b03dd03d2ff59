// Stand-in for DigitalRune.Geometry (geometric objects, shapes, triangle meshes), written from the project's calls.
using System;
using System.Collections.Generic;
using DigitalRune.Geometry.Shapes;
using DigitalRune.Mathematics.Algebra;

namespace DigitalRune.Geometry
{
    /// <summary>An object with a shape. Here the shape is already placed in world space (no pose).</summary>
    public interface IGeometricObject
    {
        Shape Shape { get; }
    }

    public class GeometricObject : IGeometricObject
    {
        public GeometricObject(Shape shape)
        {
            Shape = shape ?? throw new ArgumentNullException(nameof(shape));
        }

        public Shape Shape { get; }
    }
}

namespace DigitalRune.Geometry.Shapes
{
    /// <summary>Base of the shapes; the triangle mesh shape is the only one the project builds.</summary>
    public abstract class Shape
    {
        internal Shape() { }
    }

    public struct Triangle
    {
        public Vector3F Vertex0;
        public Vector3F Vertex1;
        public Vector3F Vertex2;

        public Triangle(Vector3F vertex0, Vector3F vertex1, Vector3F vertex2)
        {
            Vertex0 = vertex0;
            Vertex1 = vertex1;
            Vertex2 = vertex2;
        }
    }

    public class TriangleMeshShape : Shape
    {
        public TriangleMeshShape(DigitalRune.Geometry.Meshes.ITriangleMesh mesh)
        {
            Mesh = mesh ?? throw new ArgumentNullException(nameof(mesh));
        }

        public DigitalRune.Geometry.Meshes.ITriangleMesh Mesh { get; }
    }
}

namespace DigitalRune.Geometry.Meshes
{
    public interface ITriangleMesh
    {
        int NumberOfTriangles { get; }
        Triangle GetTriangle(int index);
    }

    /// <summary>An indexed triangle list.</summary>
    public class TriangleMesh : ITriangleMesh
    {
        private readonly List<Vector3F> _vertices = new List<Vector3F>();
        private readonly List<int> _indices = new List<int>();
        private readonly Dictionary<Vector3F, int> _firstIndexOf = new Dictionary<Vector3F, int>();

        public int NumberOfTriangles => _indices.Count / 3;

        public Triangle GetTriangle(int index) =>
            new Triangle(_vertices[_indices[3 * index]], _vertices[_indices[3 * index + 1]], _vertices[_indices[3 * index + 2]]);

        /// <summary>
        /// Adds a triangle. With <paramref name="weldVerticesBruteForce"/> a vertex equal to one already in the mesh
        /// reuses that vertex instead of adding a copy.
        /// </summary>
        public void Add(Triangle triangle, bool weldVerticesBruteForce)
        {
            _indices.Add(AddVertex(triangle.Vertex0, weldVerticesBruteForce));
            _indices.Add(AddVertex(triangle.Vertex1, weldVerticesBruteForce));
            _indices.Add(AddVertex(triangle.Vertex2, weldVerticesBruteForce));
        }

        private int AddVertex(Vector3F vertex, bool weld)
        {
            if (weld && _firstIndexOf.TryGetValue(vertex, out int existing))
                return existing;

            _vertices.Add(vertex);
            int index = _vertices.Count - 1;
            if (!_firstIndexOf.ContainsKey(vertex))
                _firstIndexOf.Add(vertex, index);
            return index;
        }
    }
}
