/*
 * Pairs a string-based stripper record with its matrix-based counterpart. ToRevision copies every
 * field across and parses Transformation with ToMatrix4f, so null gives the default matrix and
 * malformed text gives identity.
 */
using GarroLix.Extensions;
using g3;
using System.Windows.Media.Media3D;

namespace GarroLix.Revision
{
    public class StripperDataString
    {
        public string Transformation { get; set; }
        public Vector3d Center { get; set; }
        public double Size { get; set; }
        public string Tooth1 { get; set; }
        public string Tooth2 { get; set; }
        public int Section { get; set; }
        /// <summary>
        /// Returns a new StripperData on each call and leaves the source object unchanged.
        /// </summary>
        public StripperData ToRevision()
        {
            return new StripperData
            {
                Center = Center,
                Section = Section,
                Size = Size,
                Tooth1 = Tooth1,
                Tooth2 = Tooth2,
                Transformation = Transformation.ToMatrix4f()
            };
        }
    }

    public class StripperData
    {
        public Matrix4f Transformation { get; set; }
        public Vector3d Center { get; set; }
        public double Size { get; set; }
        public string Tooth1 { get; set; }
        public string Tooth2 { get; set; }
        public int Section { get; set; }
    }
}
