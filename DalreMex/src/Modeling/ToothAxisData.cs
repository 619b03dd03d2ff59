using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    /// <summary>
    /// A tooth's axis and saved setups as the API keeps them (the ToothAxis record); the tooth is known by its arch and point
    /// counts.
    /// </summary>
    public class ToothAxisData
    {
        public string Arch { get; set; }
        public string Name { get; set; }
        public string ToothId { get; set; }
        public int ToothIdIndex { get; set; }
        public int TotalPoints { get; set; }
        public int DistinctPoints { get; set; }
        public Matrix3D Transformation { get; set; }
        public Point3D ToothCenter { get; set; }
        public bool Extracted { get; set; }
        public BracketData Bracket { get; set; }
        public IDictionary<string, Setup> SetupList { get; set; } = new Dictionary<string, Setup>();
    }
}
