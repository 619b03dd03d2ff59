/*
 * Stores one tooth's revision state: its identifiers and indices, the post-treatment and axis
 * transforms, and aligner settings keyed by integer. It also holds attachments, strippers, an
 * optional tag transform and penetration data. The type can be used only inside its own assembly.
 */
using GarroLix.Models;
using g3;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace GarroLix.Revision
{
	internal class CloudToothRevision
	{
		#region Public Properties
		public string ToothId { get; set; }
		public int ToothIdIndex { get; set; }
		public int ADAToothIdIndex { get; set; }
		public Matrix4f PostTreatmentTransform3D { get; set; }
		public Dictionary<int, AlignerSetup> Aligners { get; set; }
		public bool Extracted { get; set; }
		public Matrix4f AxisTransformation { get; set; }
		public List<AttachmentModel> Attachments { get; set; }
		public bool IsPontic { get; set; }
		public List<StripperData> Strippers { get; set; }
		public Matrix4f? TagTransform { get; set; }
		public List<ToothPenetrationData> PenetrationData { get; set; }
		#endregion
	}
}
