/*
 * Arrow placement for teeth: ArrowStartFinishData shifts a tooth's middle point along X (sign set
 * by quadrant) and Z by an amount that grows with the tooth number. It then places a vertical
 * arrow from above that point, or below it for the lower arch, to near the tooth.
 */
using System.Windows.Media.Media3D;

namespace EvsaTro
{
    public class Teeth
    {
        public string Id { get; set; }
        public string Objects { get; set; }
        public float Value { get; set; }
        public int Aligner { get; set; }
        public Point3D MiddlePoint { get; set; }
        public string Arch { get; set; }
        public ArrowStartFinishData ArrowData { get; set; }
    }

    public class TeethArrow
    {
        public string Id { get; set; }
        public string Objects { get; set; }
        public float Value { get; set; }
        public int Aligner { get; set; }
        public Point3D MiddlePoint { get; set; }
        public string Arch { get; set; }
        public ArrowStartFinishData ArrowData { get; set; }
    }

    public class ArrowStartFinishData
    {
        private Point3D middlePoint;

        public ArrowStartFinishData(Point3D middlePoint, int toothId, Quadrant ToothQuadrant, GarroLix.Tools.Arches arch)
        {
            this.middlePoint = middlePoint;
            Calculate(toothId, ToothQuadrant, arch);
        }

        /// <summary>
        /// Leaves middlePoint at the origin, and nothing else sets it, so a later Calculate works
        /// from (0,0,0).
        /// </summary>
        public ArrowStartFinishData()
        {
        }

        public Point3D Start { get; set; }
        public Point3D Finish { get; set; }
        public Point3D TextDisplay { get; set; }

        /// <summary>
        /// Example: toothId 3, a non-Right quadrant, upper arch. (1,0,1) normalizes to about
        /// (0.707,0,0.707) and the shift is 9, so newPoint is the middle point plus (6.36,0,6.36).
        /// Start is then 9.8 above it and TextDisplay 10.8 above.
        /// </summary>
        public void Calculate(int toothId, Quadrant ToothQuadrant, GarroLix.Tools.Arches arch)
        {
            int teethNumber = toothId;
            Vector3D vector = new Vector3D(0.5 * (teethNumber - 1), 0, 1);
            if (ToothQuadrant == Quadrant.Right)
                vector = new Vector3D(-0.5 * (teethNumber - 1), 0, 1);

            double length = 8;
            double textLength = 9;
            length += 0.6 * teethNumber;
            textLength += 0.6 * teethNumber;
            vector.Normalize();

            var vectorTranslate = 6d + 1d * teethNumber;
            //Décaler le point en Z
            TranslateTransform3D rotate = new TranslateTransform3D(vector * vectorTranslate);

            var newPoint = rotate.Transform(middlePoint);
            var textPositionY = newPoint.Y + textLength;
            var startingPoint = newPoint.Y + length;
            var endingPoint = newPoint.Y + 3;
            if (arch == GarroLix.Tools.Arches.Lower)
            {
                textPositionY = newPoint.Y - textLength;
                startingPoint = newPoint.Y - length;
                endingPoint = newPoint.Y - 3;
            }

            Start = new Point3D(newPoint.X, startingPoint, newPoint.Z);

            // The shift has no Y part, so newPoint.Y equals middlePoint.Y. The finish keeps the
            // original X and Z, so the arrow ends 3 units from the tooth itself.
            Finish = new Point3D(middlePoint.X, endingPoint, middlePoint.Z);

            TextDisplay = new Point3D(newPoint.X, textPositionY, newPoint.Z);
        }
    }
}
