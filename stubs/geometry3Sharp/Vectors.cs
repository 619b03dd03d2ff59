// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
using System;
using System.Globalization;

namespace g3
{
    public struct Vector2d : IEquatable<Vector2d>
    {
        public double x, y;
        public Vector2d(double x, double y) { this.x = x; this.y = y; }
        public Vector2d(float x, float y) { this.x = x; this.y = y; }
        public double Distance(Vector2d v2) { double dx = v2.x - x, dy = v2.y - y; return Math.Sqrt(dx * dx + dy * dy); }
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.x - b.x, a.y - b.y);
        public static bool operator ==(Vector2d a, Vector2d b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);
        public bool Equals(Vector2d o) => this == o;
        public override bool Equals(object o) => o is Vector2d v && this == v;
        public override int GetHashCode() => x.GetHashCode() * 31 + y.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} {1}", x, y);
    }

    public struct Vector2f : IEquatable<Vector2f>
    {
        public float x, y;
        public Vector2f(float x, float y) { this.x = x; this.y = y; }
        public Vector2f(double x, double y) { this.x = (float)x; this.y = (float)y; }
        public static Vector2f Parse(string s)
        {
            var p = s.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            return new Vector2f(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture));
        }
        public static bool operator ==(Vector2f a, Vector2f b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2f a, Vector2f b) => !(a == b);
        public bool Equals(Vector2f o) => this == o;
        public override bool Equals(object o) => o is Vector2f v && this == v;
        public override int GetHashCode() => x.GetHashCode() * 31 + y.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", x, y);
    }

    public struct Vector3d : IEquatable<Vector3d>, IComparable<Vector3d>
    {
        public double x, y, z;
        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public Vector3d(double f) { x = y = z = f; }
        public Vector3d(Vector3d copy) { x = copy.x; y = copy.y; z = copy.z; }

        public static readonly Vector3d Zero = new Vector3d(0, 0, 0);
        public static readonly Vector3d AxisX = new Vector3d(1, 0, 0);
        public static readonly Vector3d AxisY = new Vector3d(0, 1, 0);
        public static readonly Vector3d AxisZ = new Vector3d(0, 0, 1);

        public double this[int key]
        {
            get { return key == 0 ? x : key == 1 ? y : z; }
            set { if (key == 0) x = value; else if (key == 1) y = value; else z = value; }
        }

        public double LengthSquared => x * x + y * y + z * z;
        public double Length => Math.Sqrt(LengthSquared);
        public Vector3d Normalized { get { double l = Length; return l > MathUtil.Epsilon ? new Vector3d(x / l, y / l, z / l) : Zero; } }

        public double Normalize(double epsilon = MathUtil.Epsilon)
        {
            double l = Length;
            if (l > epsilon) { x /= l; y /= l; z /= l; } else { l = 0; x = y = z = 0; }
            return l;
        }
        public void Set(double fX, double fY, double fZ) { x = fX; y = fY; z = fZ; }
        public double Dot(Vector3d v2) => x * v2.x + y * v2.y + z * v2.z;
        public Vector3d Cross(Vector3d v2) => new Vector3d(y * v2.z - z * v2.y, z * v2.x - x * v2.z, x * v2.y - y * v2.x);
        public double Distance(Vector3d v2) => (this - v2).Length;
        public double DistanceSquared(Vector3d v2) => (this - v2).LengthSquared;
        public bool EpsilonEqual(Vector3d v2, double epsilon) => Math.Abs(x - v2.x) <= epsilon && Math.Abs(y - v2.y) <= epsilon && Math.Abs(z - v2.z) <= epsilon;
        public static Vector3d Lerp(Vector3d a, Vector3d b, double t) => (1 - t) * a + t * b;
        // Angle in radians between this vector and v2.
        public double AngleBetween2Vectors(Vector3d v2) => MathUtil.AngleBetween2Vectors(this, v2);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.x, -v.y, -v.z);
        public static Vector3d operator *(double f, Vector3d v) => new Vector3d(f * v.x, f * v.y, f * v.z);
        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(f * v.x, f * v.y, f * v.z);
        public static Vector3d operator /(Vector3d v, double f) => new Vector3d(v.x / f, v.y / f, v.z / f);
        public static bool operator ==(Vector3d a, Vector3d b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public static explicit operator Vector3f(Vector3d v) => new Vector3f((float)v.x, (float)v.y, (float)v.z);
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.x, v.y, v.z);

        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object o) => o is Vector3d v && this == v;
        public override int GetHashCode() => (x.GetHashCode() * 31 + y.GetHashCode()) * 31 + z.GetHashCode();
        public int CompareTo(Vector3d o) => x != o.x ? x.CompareTo(o.x) : y != o.y ? y.CompareTo(o.y) : z.CompareTo(o.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:F8} {1:F8} {2:F8}", x, y, z);
    }

    public struct Vector3f : IEquatable<Vector3f>
    {
        public float x, y, z;
        public Vector3f(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3f(double x, double y, double z) { this.x = (float)x; this.y = (float)y; this.z = (float)z; }
        public Vector3f(float f) { x = y = z = f; }
        public Vector3f(Vector3d copy) { x = (float)copy.x; y = (float)copy.y; z = (float)copy.z; }
        public Vector3f(Vector4f v) { x = v.x; y = v.y; z = v.z; }

        public static readonly Vector3f AxisX = new Vector3f(1f, 0f, 0f);
        public static readonly Vector3f AxisY = new Vector3f(0f, 1f, 0f);
        public static readonly Vector3f AxisZ = new Vector3f(0f, 0f, 1f);

        public float this[int key]
        {
            get { return key == 0 ? x : key == 1 ? y : z; }
            set { if (key == 0) x = value; else if (key == 1) y = value; else z = value; }
        }

        public float Length => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3f Normalized { get { float l = Length; return l > 1e-12f ? new Vector3f(x / l, y / l, z / l) : new Vector3f(0f); } }
        public float Dot(Vector3f v2) => x * v2.x + y * v2.y + z * v2.z;
        public Vector3f Cross(Vector3f v2) => new Vector3f(y * v2.z - z * v2.y, z * v2.x - x * v2.z, x * v2.y - y * v2.x);
        public Vector3f UnitCross(Vector3f v2) => Cross(v2).Normalized;
        public float Distance(Vector3f v2) => (this - v2).Length;

        public static Vector3f Parse(string s)
        {
            var p = s.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            return new Vector3f(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture));
        }

        public static Vector3f operator +(Vector3f a, Vector3f b) => new Vector3f(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3f operator -(Vector3f a, Vector3f b) => new Vector3f(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3f operator -(Vector3f v) => new Vector3f(-v.x, -v.y, -v.z);
        /// <summary>
        /// Only the vector-times-scalar order exists for Vector3f in this stub; geometry3Sharp also
        /// defines scalar-times-vector, so an expression such as 2f * v does not compile here.
        /// </summary>
        public static Vector3f operator *(Vector3f v, float f) => new Vector3f(v.x * f, v.y * f, v.z * f);
        public static Vector3f operator /(Vector3f v, float f) => new Vector3f(v.x / f, v.y / f, v.z / f);
        public static bool operator ==(Vector3f a, Vector3f b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3f a, Vector3f b) => !(a == b);

        public bool Equals(Vector3f o) => this == o;
        public override bool Equals(object o) => o is Vector3f v && this == v;
        public override int GetHashCode() => (x.GetHashCode() * 31 + y.GetHashCode()) * 31 + z.GetHashCode();
        /// <summary>
        /// Prints comma-separated values with no fixed digit count; geometry3Sharp's Vector3f
        /// prints each value with eight decimals, separated by spaces. Parse above reads either
        /// form, since it splits on commas, spaces and semicolons.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", x, y, z);
    }

    public struct Vector4f : IEquatable<Vector4f>
    {
        public float x, y, z, w;
        public Vector4f(float f) { x = y = z = w = f; }
        public Vector4f(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public Vector4f(Vector3f v, float w) { x = v.x; y = v.y; z = v.z; this.w = w; }

        public float this[int key]
        {
            get { return key == 0 ? x : key == 1 ? y : key == 2 ? z : w; }
            set { if (key == 0) x = value; else if (key == 1) y = value; else if (key == 2) z = value; else w = value; }
        }

        public static bool operator ==(Vector4f a, Vector4f b) => a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        public static bool operator !=(Vector4f a, Vector4f b) => !(a == b);
        public bool Equals(Vector4f o) => this == o;
        public override bool Equals(object o) => o is Vector4f v && this == v;
        public override int GetHashCode() => ((x.GetHashCode() * 31 + y.GetHashCode()) * 31 + z.GetHashCode()) * 31 + w.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", x, y, z, w);
    }

    public struct Index2i : IEquatable<Index2i>
    {
        public int a, b;
        public Index2i(int ii, int jj) { a = ii; b = jj; }
        public static bool operator ==(Index2i p, Index2i q) => p.a == q.a && p.b == q.b;
        public static bool operator !=(Index2i p, Index2i q) => !(p == q);
        public bool Equals(Index2i o) => this == o;
        public override bool Equals(object o) => o is Index2i v && this == v;
        public override int GetHashCode() => a * 7919 + b;
        public override string ToString() => a + " " + b;
    }

    public struct Index3i : IEquatable<Index3i>
    {
        public int a, b, c;
        public Index3i(int ii, int jj, int kk) { a = ii; b = jj; c = kk; }
        public int this[int key]
        {
            get { return key == 0 ? a : key == 1 ? b : c; }
            set { if (key == 0) a = value; else if (key == 1) b = value; else c = value; }
        }
        public static bool operator ==(Index3i p, Index3i q) => p.a == q.a && p.b == q.b && p.c == q.c;
        public static bool operator !=(Index3i p, Index3i q) => !(p == q);
        public bool Equals(Index3i o) => this == o;
        public override bool Equals(object o) => o is Index3i v && this == v;
        public override int GetHashCode() => (a * 7919 + b) * 7919 + c;
        public override string ToString() => a + " " + b + " " + c;
    }

    public struct Index4i
    {
        public int a, b, c, d;
        public Index4i(int a, int b, int c, int d) { this.a = a; this.b = b; this.c = c; this.d = d; }
        public override string ToString() => a + " " + b + " " + c + " " + d;
    }

    public struct Colorf
    {
        public float r, g, b, a;
        public Colorf(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static readonly Colorf Grey = new Colorf(0.5f, 0.5f, 0.5f);
        public static implicit operator Vector3f(Colorf c) => new Vector3f(c.r, c.g, c.b);
    }
}
