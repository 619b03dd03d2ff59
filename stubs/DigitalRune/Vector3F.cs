// Stand-in for DigitalRune's Vector3F, written from the project's calls.
using System;

namespace DigitalRune.Mathematics.Algebra
{
    /// <summary>A 3-component single-precision vector.</summary>
    public struct Vector3F : IEquatable<Vector3F>
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3F(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public bool Equals(Vector3F other) => X == other.X && Y == other.Y && Z == other.Z;

        public override bool Equals(object obj) => obj is Vector3F v && Equals(v);

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = X.GetHashCode();
                hash = (hash * 397) ^ Y.GetHashCode();
                return (hash * 397) ^ Z.GetHashCode();
            }
        }

        public override string ToString() => $"({X}; {Y}; {Z})";
    }
}
