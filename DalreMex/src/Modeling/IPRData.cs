/*
 * Data for one IPR entry: penetration, a start index, an optional middle point, two IDs and arrow
 * start and finish data.
 */
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public class IPRData
    {
        public double Penetration { get; set; }
        public int StartAt { get; set; }
        public Point3D? MiddlePoint { get; set; }
        public string Id { get; set; }
        public string ObjectId { get; set; }
        public Aligners.ArrowStartFinishData ArrowData { get; set; }
    }
}
