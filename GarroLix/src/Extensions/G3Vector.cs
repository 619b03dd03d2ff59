/*
 * Parses "x,y,z" strings into g3 float or double vectors using the invariant culture; the decimal
 * mark must be a dot, because the comma separates parts. For example "1.5,2,-3" gives (1.5, 2,
 * -3). Parts after the third are ignored, and null, too few parts or a non-number all yield the
 * default vector, so a zero result can also mean failure.
 */
using g3;
using System;
using System.Globalization;

namespace GarroLix.Extensions
{
    public static class G3Vector
    {
        public static Vector3f ToVector3f(this string val)
        {
            try
            {
                if (val == null) return default(Vector3f);
                var transArr = val.Split(',');
                return new Vector3f(float.Parse(transArr[0], CultureInfo.InvariantCulture),
                                    float.Parse(transArr[1], CultureInfo.InvariantCulture),
                                    float.Parse(transArr[2], CultureInfo.InvariantCulture));
            }
            catch (Exception) { return default(Vector3f); }
        }

        public static Vector3d ToVector3d(this string val)
        {
            try
            {
                if (val == null) return default(Vector3d);
                var transArr = val.Split(',');
                return new Vector3d(double.Parse(transArr[0], CultureInfo.InvariantCulture),
                                    double.Parse(transArr[1], CultureInfo.InvariantCulture),
                                    double.Parse(transArr[2], CultureInfo.InvariantCulture));
            }
            catch (Exception) { return default(Vector3d); }
        }
    }
}
