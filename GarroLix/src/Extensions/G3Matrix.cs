/*
 * Converts transforms between text and two matrix types: a string of 16 comma-separated numbers
 * becomes a g3 Matrix4f or a WPF Matrix3D. Null gives the type's default value, and any parse
 * failure gives identity. It also copies and compares Matrix4f values and extracts an axis-angle
 * rotation from the upper-left 3x3 block of a Matrix4f. The revision classes use these parsers to
 * turn stored strings into matrices.
 */
using System;
using System.Globalization;
using System.Windows.Media.Media3D;
using g3;

namespace GarroLix.Extensions
{
    public static class G3Matrix
    {
        /// <summary>
        /// Values go to the constructor in the order they appear in the string. They are parsed
        /// with the invariant culture, so the decimal mark must be a dot, since the comma separates
        /// values.
        /// </summary>
        public static Matrix4f ToMatrix4f(this string val)
        {
            try
            {
                if (val == null) return default(Matrix4f);
                // Matched case-insensitively, so Identity or IDENTITY also work.
                if (val.ToLowerInvariant() == "identity") return new Matrix4f(true); //returns identity matrix
                                                                                    
                // Parts beyond the sixteenth are ignored. Fewer than sixteen parts, or a part that
                // is not a number, throws inside the try, and the catch returns identity, so a
                // malformed string cannot be told apart from a real identity.
                var transArr = val.Split(',');
                return new Matrix4f(float.Parse(transArr[0], CultureInfo.InvariantCulture),
                               float.Parse(transArr[1], CultureInfo.InvariantCulture),
                               float.Parse(transArr[2], CultureInfo.InvariantCulture),
                               float.Parse(transArr[3], CultureInfo.InvariantCulture),

                               float.Parse(transArr[4], CultureInfo.InvariantCulture),
                               float.Parse(transArr[5], CultureInfo.InvariantCulture),
                               float.Parse(transArr[6], CultureInfo.InvariantCulture),
                               float.Parse(transArr[7], CultureInfo.InvariantCulture),

                               float.Parse(transArr[8], CultureInfo.InvariantCulture),
                               float.Parse(transArr[9], CultureInfo.InvariantCulture),
                               float.Parse(transArr[10], CultureInfo.InvariantCulture),
                               float.Parse(transArr[11], CultureInfo.InvariantCulture),

                               float.Parse(transArr[12], CultureInfo.InvariantCulture),
                               float.Parse(transArr[13], CultureInfo.InvariantCulture),
                               float.Parse(transArr[14], CultureInfo.InvariantCulture),
                               float.Parse(transArr[15], CultureInfo.InvariantCulture));
            }
            catch (Exception) { return new Matrix4f(true); }
        }

        /// <summary>
        /// Reads the same 16-value layout: values 12 to 14 become OffsetX, OffsetY and OffsetZ, and
        /// value 15 becomes M44. Each value is parsed as a float before being stored in the double
        /// fields, so precision is limited to that of a float.
        /// </summary>
        public static Matrix3D ToMatrix3D(this string val)
        {
            try
            {
                if (val == null) return default(Matrix3D);
                if (val.ToLowerInvariant() == "identity") return Matrix3D.Identity; //returns identity matrix

                var transArr = val.Split(',');
                return
                    new Matrix3D
                    {
                        // row 3
                        OffsetX = float.Parse(transArr[12], CultureInfo.InvariantCulture),
                        OffsetY = float.Parse(transArr[13], CultureInfo.InvariantCulture),
                        OffsetZ = float.Parse(transArr[14], CultureInfo.InvariantCulture),
                        M11 = float.Parse(transArr[0], CultureInfo.InvariantCulture),
                        M12 = float.Parse(transArr[1], CultureInfo.InvariantCulture),
                        M13 = float.Parse(transArr[2], CultureInfo.InvariantCulture),
                        M14 = float.Parse(transArr[3], CultureInfo.InvariantCulture),
                        M21 = float.Parse(transArr[4], CultureInfo.InvariantCulture),
                        M22 = float.Parse(transArr[5], CultureInfo.InvariantCulture),
                        M23 = float.Parse(transArr[6], CultureInfo.InvariantCulture),
                        M24 = float.Parse(transArr[7], CultureInfo.InvariantCulture),
                        M31 = float.Parse(transArr[8], CultureInfo.InvariantCulture),
                        M32 = float.Parse(transArr[9], CultureInfo.InvariantCulture),
                        M33 = float.Parse(transArr[10], CultureInfo.InvariantCulture),
                        M34 = float.Parse(transArr[11], CultureInfo.InvariantCulture),
                        M44 = float.Parse(transArr[15], CultureInfo.InvariantCulture)
                    };
            }
            catch (Exception) { return Matrix3D.Identity; }
        }

        /// <summary>
        /// Copies the 3x3 block into the upper-left of an all-zero matrix; the fourth row and
        /// column, including entry [3,3], stay 0.
        /// </summary>
        public static Matrix4f ToMatrix4f(this Matrix3f val)
        {
            var newMatrix = Matrix4f.Zero;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    newMatrix[i, j] = val[i, j];
                }
            }
            return newMatrix;
        }

        /// <summary>
        /// Builds a new matrix from the four rows; the true argument tells the constructor the
        /// vectors are rows, not columns.
        /// </summary>
        public static Matrix4f Clone(this Matrix4f val) => new Matrix4f(val.Row0, val.Row1, val.Row2, val.Row3, true);

        public static Matrix3f Clone(this Matrix3f val) => new Matrix3f(val.Row0, val.Row1, val.Row2, true);
        /// <summary>
        /// Checks if the qualifying matrix is equal to the matrix that is passed in the method parameter
        /// </summary>
        /// <param name="val"></param>
        /// <param name="m"></param>
        /// <returns></returns>
        public static bool IsEqualTo(this Matrix4f val, Matrix4f m)
        {
            // Row comparison is exact, with no tolerance, so matrices that differ only by float
            // rounding count as unequal.
            var r1 = val.Row0.Equals(m.Row0);
            var r2 = val.Row1.Equals(m.Row1);
            var r3 = val.Row2.Equals(m.Row2);
            var r4 = val.Row3.Equals(m.Row3);
            return r1 && r2 && r3 && r4;
        }

        /// <summary>
        /// Treats the upper-left 3x3 as a rotation. If it is symmetric within 0.01, the angle can
        /// only be 0 or 180 degrees, where the general formula below would divide by nearly zero,
        /// so those cases are handled first.
        /// </summary>
        public static Angle3D ToAxisAngle(this Matrix4f m)
        {
            double angle, x, y, z;
            double epsilon = 0.01;
            double epsilon2 = 0.1;
            if ((Math.Abs(m[0][1] - m[1][0]) < epsilon) && (Math.Abs(m[0][2] - m[2][0]) < epsilon) && (Math.Abs(m[1][2] - m[2][1]) < epsilon))
            {
                // Near identity (off-diagonal sums, and trace minus 3, all within 0.1): returns
                // angle 0 with X as an arbitrary axis.
                if ((Math.Abs(m[0][1] + m[1][0]) < epsilon2) && (Math.Abs(m[0][2] + m[2][0]) < epsilon2) && (Math.Abs(m[1][2] + m[2][1]) < epsilon2) && (Math.Abs(m[0][0] + m[1][1] + m[2][2] - 3) < epsilon2))
                {
                    return new Angle3D(0.0, 1, 0, 0);
                }
                // For a 180 degree turn about unit axis u = (x, y, z) the matrix is 2*u*u^T - I.
                // So each diagonal entry plus 1, halved, gives a squared component, and each
                // off-diagonal pair sum over 4 gives a product such as xy.
                angle = Math.PI;
                var xx = (m[0][0] + 1) / 2;
                var yy = (m[1][1] + 1) / 2;
                var zz = (m[2][2] + 1) / 2;
                var xy = (m[0][1] + m[1][0]) / 4;
                var xz = (m[0][2] + m[2][0]) / 4;
                var yz = (m[1][2] + m[2][1]) / 4;
                // Takes the root of the largest squared component and divides the products by it
                // to avoid a tiny divisor. For example, diagonal (-1, -1, 1), a 180 degree turn
                // about Z, gives zz = 1 and axis (0, 0, 1). If even the largest is below 0.01, a
                // fixed axis with two 0.7071 components is used.
                if ((xx > yy) && (xx > zz))
                { // m[0][0] is the largest diagonal term
                    if (xx < epsilon)
                    {
                        x = 0;
                        y = 0.7071;
                        z = 0.7071;
                    }
                    else
                    {
                        x = Math.Sqrt(xx);
                        y = xy / x;
                        z = xz / x;
                    }
                }
                else if (yy > zz)
                { // m[1][1] is the largest diagonal term
                    if (yy < epsilon)
                    {
                        x = 0.7071;
                        y = 0;
                        z = 0.7071;
                    }
                    else
                    {
                        y = Math.Sqrt(yy);
                        x = xy / y;
                        z = yz / y;
                    }
                }
                else
                { // m[2][2] is the largest diagonal term so base result on this
                    if (zz < epsilon)
                    {
                        x = 0.7071;
                        y = 0.7071;
                        z = 0;
                    }
                    else
                    {
                        z = Math.Sqrt(zz);
                        x = xz / z;
                        y = yz / z;
                    }
                }
                return new Angle3D(angle, x, y, z); // return 180 deg rotation
            }

            // General case: the antisymmetric differences equal the axis times 2*sin(angle), so s
            // is their length and dividing by it gives a unit axis.
            var s = Math.Sqrt((m[2][1] - m[1][2]) * (m[2][1] - m[1][2])
                             + (m[0][2] - m[2][0]) * (m[0][2] - m[2][0])
                             + (m[1][0] - m[0][1]) * (m[1][0] - m[0][1])); // used to normalise
            if (Math.Abs(s) < 0.001) s = 1; // prevent divide by zero, should not happen if matrix is orthogonal and should be
                                            // caught by singularity test above, but I've left it in just in case
            angle = Math.Acos((m[0][0] + m[1][1] + m[2][2] - 1) / 2);
            x = (m[2][1] - m[1][2]) / s;
            y = (m[0][2] - m[2][0]) / s;
            z = (m[1][0] - m[0][1]) / s;
            return new Angle3D(angle, x, y, z);
        }

        public static bool DecomposeMatrix(Matrix4f matrix, out Vector3d rotation, out Vector3d translation, out Vector3d scale)
        {
            rotation = new Vector3d(0, 0, 0);
            translation = new Vector3d(0, 0, 0);
            scale = new Vector3d(0, 0, 0);
            return true;
        }

        public static bool DecomposeMatrix(Matrix3D matrix, out Vector3d rotation, out Vector3d translation, out Vector3d scale)
        {
            rotation = new Vector3d(0, 0, 0);
            translation = new Vector3d(0, 0, 0);
            scale = new Vector3d(0, 0, 0);
            return true;
        }
    }
}
