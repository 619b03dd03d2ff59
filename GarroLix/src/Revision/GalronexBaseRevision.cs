/*
 * Holds the base cut point, an optional tag transform and the trim-line points.
 * GalronexBaseRevisionStrings keeps the transform as text and can produce either the WPF-typed
 * revision or the g3-typed 3G revision.
 */
using GarroLix.Extensions;
using g3;
using System.Windows.Media.Media3D;

namespace GarroLix.Revision
{
	/// <summary>
	/// Base revision in WPF types, produced by GalronexBaseRevisionStrings.ToRevision.
	/// </summary>
	public class GalronexBaseRevision
	{
		#region Public Properties
		public Point3D CutPoint { get; set; }
		public Matrix3D? BaseTagTransform { get; set; }

		public System.Collections.Generic.LinkedList<GalronexPointData> TrimLineData { get; set; }
		#endregion
	}

	public class GalronexBaseRevision3G
	{
		#region Public Properties
		public Vector3d CutPoint { get; set; }
		public Matrix4f? BaseTagTransform { get; set; }

		public System.Collections.Generic.LinkedList<GalronexPointData3G> TrimLineData { get; set; }
		#endregion
	}

	public class GalronexBaseRevisionStrings
	{
		#region Public Properties
		public Point3D CutPoint { get; set; }
		public string BaseTagTransform { get; set; }

		public System.Collections.Generic.LinkedList<GalronexPointData> TrimLineData { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// The transform string is parsed into a Matrix3D. TrimLineData is passed as the same
		/// LinkedList instance, so changes through either revision show up in both.
		/// </summary>
		public GalronexBaseRevision ToRevision()
		{
			return new GalronexBaseRevision
			{
				CutPoint = this.CutPoint,
				BaseTagTransform = this.BaseTagTransform.ToMatrix3D(),
				TrimLineData = this.TrimLineData
			};
		}

		/// <summary>
		/// Builds a new list and converts each point into GalronexPointData3G. The cut point is
		/// copied one component at a time into a Vector3d.
		/// </summary>
		public GalronexBaseRevision3G ToRevision3G()
		{
			GalronexBaseRevision3G revision = new GalronexBaseRevision3G
			{
				CutPoint = new Vector3d(this.CutPoint.X, this.CutPoint.Y, this.CutPoint.Z),
				BaseTagTransform = this.BaseTagTransform.ToMatrix4f(),
				TrimLineData = new System.Collections.Generic.LinkedList<GalronexPointData3G>()
			};

			// A null source list leaves the result with an empty list instead of null.
			if (this.TrimLineData != null)
			{
				foreach (GalronexPointData pointData in this.TrimLineData)
				{
					revision.TrimLineData.AddLast(pointData.ToGalronexPointData3G());
				}
			}
			return revision;
		}
		#endregion
	}
}
