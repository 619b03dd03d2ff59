/*
 * Holds a rotation in one of two forms: three per-axis angles, or an angle with an axis (X, Y, Z).
 * Each constructor fills only its own form and leaves the other properties at 0. ToAxisAngle
 * produces the second form.
 */
namespace GarroLix.Extensions
{
    public class Angle3D
    {
        public Angle3D(double thetaX, double thetaY, double thetaZ)
        {
            ThetaX = thetaX;
            ThetaY = thetaY;
            ThetaZ = thetaZ;
        }

        public Angle3D(double angle, double x, double y, double z)
        {
            Angle = angle;
            X = x;
            Y = y;
            Z = z;
        }

        public double Angle { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public double ThetaX { get; set; }

        public double ThetaY { get; set; }

        public double ThetaZ { get; set; }
    }
}
