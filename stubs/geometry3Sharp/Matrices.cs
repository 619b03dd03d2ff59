// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
using System;

namespace g3
{
    // Matrix3d / Matrix3f multiply column vectors (M * v). Matrix4f uses the WPF Matrix3D layout the callers copy it
    // into element by element: row vectors (p * M), translation in row 3.
    public struct Matrix3d
    {
        public Vector3d Row0, Row1, Row2;

        public Matrix3d(Vector3d v1, Vector3d v2, Vector3d v3, bool bRows)
        {
            if (bRows) { Row0 = v1; Row1 = v2; Row2 = v3; }
            else
            {
                Row0 = new Vector3d(v1.x, v2.x, v3.x);
                Row1 = new Vector3d(v1.y, v2.y, v3.y);
                Row2 = new Vector3d(v1.z, v2.z, v3.z);
            }
        }

        public double this[int r, int c]
        {
            get { return r == 0 ? Row0[c] : r == 1 ? Row1[c] : Row2[c]; }
        }

        public static Vector3d operator *(Matrix3d m, Vector3d v) => new Vector3d(m.Row0.Dot(v), m.Row1.Dot(v), m.Row2.Dot(v));
    }

    public struct Matrix3f
    {
        public Vector3f Row0, Row1, Row2;
        public static readonly Matrix3f Identity = new Matrix3f(Vector3f.AxisX, Vector3f.AxisY, Vector3f.AxisZ, true);

        public Matrix3f(Vector3f v1, Vector3f v2, Vector3f v3, bool bRows)
        {
            if (bRows) { Row0 = v1; Row1 = v2; Row2 = v3; }
            else
            {
                Row0 = new Vector3f(v1.x, v2.x, v3.x);
                Row1 = new Vector3f(v1.y, v2.y, v3.y);
                Row2 = new Vector3f(v1.z, v2.z, v3.z);
            }
        }

        public float this[int r, int c]
        {
            get { return r == 0 ? Row0[c] : r == 1 ? Row1[c] : Row2[c]; }
            set { if (r == 0) Row0[c] = value; else if (r == 1) Row1[c] = value; else Row2[c] = value; }
        }

        public Vector3d Multiply(Vector3d v) => new Vector3d(
            Row0.x * v.x + Row0.y * v.y + Row0.z * v.z,
            Row1.x * v.x + Row1.y * v.y + Row1.z * v.z,
            Row2.x * v.x + Row2.y * v.y + Row2.z * v.z);
    }

    public struct Matrix4f
    {
        public Vector4f Row0, Row1, Row2, Row3;

        public static Matrix4f Identity => new Matrix4f(true);
        public static Matrix4f Zero => new Matrix4f();

        public Matrix4f(bool identity)
        {
            Row0 = Row1 = Row2 = Row3 = new Vector4f(0f);
            if (identity) { Row0.x = 1; Row1.y = 1; Row2.z = 1; Row3.w = 1; }
        }

        public Matrix4f(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13,
                        float m20, float m21, float m22, float m23, float m30, float m31, float m32, float m33)
        {
            Row0 = new Vector4f(m00, m01, m02, m03);
            Row1 = new Vector4f(m10, m11, m12, m13);
            Row2 = new Vector4f(m20, m21, m22, m23);
            Row3 = new Vector4f(m30, m31, m32, m33);
        }

        public Matrix4f(Vector4f v0, Vector4f v1, Vector4f v2, Vector4f v3, bool bRows)
        {
            Row0 = v0; Row1 = v1; Row2 = v2; Row3 = v3;
            if (!bRows) this = Transposed();
        }

        public Vector4f this[int r]
        {
            get { return r == 0 ? Row0 : r == 1 ? Row1 : r == 2 ? Row2 : Row3; }
        }

        public float this[int r, int c]
        {
            get { return this[r][c]; }
            set
            {
                if (r == 0) Row0[c] = value; else if (r == 1) Row1[c] = value; else if (r == 2) Row2[c] = value; else Row3[c] = value;
            }
        }

        public Matrix4f Transposed()
        {
            var t = new Matrix4f();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) t[i, j] = this[j, i];
            return t;
        }

        public static Matrix4f operator *(Matrix4f a, Matrix4f b)
        {
            var m = new Matrix4f();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    float s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    m[i, j] = s;
                }
            return m;
        }

        // Gauss-Jordan elimination with partial pivoting; a singular matrix gives non-finite entries.
        public Matrix4f Inverse()
        {
            var a = this;
            var inv = Identity;
            for (int c = 0; c < 4; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
                for (int j = 0; j < 4; j++)
                {
                    float t = a[c, j]; a[c, j] = a[pivot, j]; a[pivot, j] = t;
                    t = inv[c, j]; inv[c, j] = inv[pivot, j]; inv[pivot, j] = t;
                }
                float d = a[c, c];
                for (int j = 0; j < 4; j++) { a[c, j] /= d; inv[c, j] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    float f = a[r, c];
                    for (int j = 0; j < 4; j++) { a[r, j] -= f * a[c, j]; inv[r, j] -= f * inv[c, j]; }
                }
            }
            return inv;
        }

        // Row vector times matrix; the vector is replaced by the result, which is also returned.
        public Vector4f Multiply(ref Vector4f v)
        {
            var r = new Vector4f();
            for (int j = 0; j < 4; j++) r[j] = v.x * this[0, j] + v.y * this[1, j] + v.z * this[2, j] + v.w * this[3, j];
            v = r;
            return r;
        }

        public Matrix3f ToMatrix3f() => new Matrix3f(new Vector3f(Row0.x, Row0.y, Row0.z), new Vector3f(Row1.x, Row1.y, Row1.z), new Vector3f(Row2.x, Row2.y, Row2.z), true);

        public bool isIdentity()
        {
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (Math.Abs(this[i, j] - (i == j ? 1f : 0f)) > 1e-6f) return false;
            return true;
        }

        // Splits the matrix into translation (row 3), rotation as X, Y, Z angles in radians (applied in that order)
        // and the scale of each axis; false when the matrix has a zero axis.
        public bool DecomposeMatrix(out Vector3d translation, out Vector3d rotation, out Vector3d scale)
        {
            translation = new Vector3d(Row3.x, Row3.y, Row3.z);
            var r0 = new Vector3d(Row0.x, Row0.y, Row0.z);
            var r1 = new Vector3d(Row1.x, Row1.y, Row1.z);
            var r2 = new Vector3d(Row2.x, Row2.y, Row2.z);
            scale = new Vector3d(r0.Length, r1.Length, r2.Length);
            if (scale.x < 1e-12 || scale.y < 1e-12 || scale.z < 1e-12) { rotation = Vector3d.Zero; return false; }
            r0 /= scale.x; r1 /= scale.y; r2 /= scale.z;
            // Row-vector rotation R = Rx * Ry * Rz.
            double ry = Math.Asin(Math.Max(-1, Math.Min(1, -r0.z)));
            double rx, rz;
            if (Math.Abs(Math.Cos(ry)) > 1e-9)
            {
                rx = Math.Atan2(r1.z, r2.z);
                rz = Math.Atan2(r0.y, r0.x);
            }
            else
            {
                rx = Math.Atan2(-r2.y, r1.y);
                rz = 0;
            }
            rotation = new Vector3d(rx, ry, rz);
            return true;
        }

        public bool Equals(Matrix4f m) => Row0 == m.Row0 && Row1 == m.Row1 && Row2 == m.Row2 && Row3 == m.Row3;
        public override bool Equals(object o) => o is Matrix4f m && Equals(m);
        public override int GetHashCode() => Row0.GetHashCode() ^ Row1.GetHashCode() * 3 ^ Row2.GetHashCode() * 7 ^ Row3.GetHashCode() * 13;
        public override string ToString() => Row0 + "," + Row1 + "," + Row2 + "," + Row3;
    }

    public struct Quaterniond
    {
        public double x, y, z, w;
        public static readonly Quaterniond Zero = new Quaterniond(0, 0, 0, 0);

        public Quaterniond(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public Quaterniond(Vector3d axis, double AngleDeg) : this() { this = AxisAngleR(axis, AngleDeg * MathUtil.Deg2Rad); }

        public static Quaterniond AxisAngleR(Vector3d axis, double angleRad)
        {
            var a = axis.Normalized;
            double s = Math.Sin(angleRad / 2);
            return new Quaterniond(a.x * s, a.y * s, a.z * s, Math.Cos(angleRad / 2));
        }

        public Quaterniond Conjugate() => new Quaterniond(-x, -y, -z, w);

        public static Quaterniond operator *(Quaterniond a, Quaterniond b) => new Quaterniond(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public Matrix3d ToRotationMatrix()
        {
            double n = x * x + y * y + z * z + w * w;
            double s = n > 0 ? 2 / n : 0;
            double xx = x * x * s, yy = y * y * s, zz = z * z * s, xy = x * y * s, xz = x * z * s, yz = y * z * s;
            double wx = w * x * s, wy = w * y * s, wz = w * z * s;
            return new Matrix3d(
                new Vector3d(1 - yy - zz, xy - wz, xz + wy),
                new Vector3d(xy + wz, 1 - xx - zz, yz - wx),
                new Vector3d(xz - wy, yz + wx, 1 - xx - yy), true);
        }
    }

    public struct Quaternionf
    {
        public float x, y, z, w;
        public Quaternionf(Vector3f axis, float AngleDeg)
        {
            var q = Quaterniond.AxisAngleR(axis, AngleDeg * MathUtil.Deg2Rad);
            x = (float)q.x; y = (float)q.y; z = (float)q.z; w = (float)q.w;
        }

        // Rotation in the row-vector layout of Matrix4f.
        public Matrix4f getMatrix()
        {
            Matrix3d r = new Quaterniond(x, y, z, w).ToRotationMatrix();
            var m = Matrix4f.Identity;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] = (float)r[j, i];
            return m;
        }
    }
}

namespace geometry3Sharp.math
{
    using g3;

    public static class MatrixTransform
    {
        // Rotation by angle radians about axis, for row vectors (p * M).
        public static Matrix4f rotate(float angle, Vector3f axis)
        {
            Matrix3d r = Quaterniond.AxisAngleR(axis, angle).ToRotationMatrix();
            var m = Matrix4f.Identity;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] = (float)r[j, i];
            return m;
        }

        // m followed by a move by v.
        public static Matrix4f translate(Matrix4f m, Vector3f v)
        {
            var t = Matrix4f.Identity;
            t[3, 0] = v.x; t[3, 1] = v.y; t[3, 2] = v.z;
            return m * t;
        }

        // View matrix (row vectors) of a camera at eye looking at center.
        public static Matrix4f LookAt(Vector3f eye, Vector3f center, Vector3f up)
        {
            Vector3f f = (center - eye).Normalized;
            Vector3f s = f.Cross(up).Normalized;
            Vector3f u = s.Cross(f);
            return new Matrix4f(
                s.x, u.x, -f.x, 0,
                s.y, u.y, -f.y, 0,
                s.z, u.z, -f.z, 0,
                -s.Dot(eye), -u.Dot(eye), f.Dot(eye), 1);
        }
    }
}
