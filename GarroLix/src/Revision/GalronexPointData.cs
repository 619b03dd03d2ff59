/*
 * Stores one trim-line point in WPF types: its index, position, owning object and mesh index, an
 * optional bracket hit, a direction vector and a section number. ToGalronexPointData3G turns it
 * into the g3-typed counterpart.
 */
using GarroLix.Extensions;
using g3;
using Newtonsoft.Json;
using System.Windows.Media.Media3D;

namespace GarroLix.Revision
{
	public class GalronexPointData
	{
		#region Constructors
		/// <summary>
		/// Newtonsoft builds the object through this constructor and matches JSON keys to the
		/// parameter names. That means objName and idxmesh are the keys read here.
		/// GalronexVisual3DObjectId and Section are filled in through their setters.
		/// </summary>
		[JsonConstructor]
		public GalronexPointData(int index, Point3D point3D, BracketHit hit, string objName, int idxmesh, Vector3D? vector = null)
		{
			this.Index = index;
			this.Point3D = point3D;
			this.PointObjectId = objName;
			this.PointMeshIndex = idxmesh;
			this.Hit = hit;
			this.Vector = vector;
		}
		#endregion

		#region Public Properties
		public int Index { get; set; }
		public Point3D Point3D { get; set; }
		public string PointObjectId { get; set; }
		public int PointMeshIndex { get; set; }
		public BracketHit Hit { get; set; }
		public string GalronexVisual3DObjectId { get; set; }
		public Vector3D? Vector { get; set; }
		public int Section { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// A missing Vector becomes AxisX, so Vector is never null after conversion. Hit is not
		/// copied and stays null.
		/// </summary>
		public GalronexPointData3G ToGalronexPointData3G()
		{
			GalronexPointData3G pointData = new GalronexPointData3G
			{
				Index = this.Index,
				Point3D = new Vector3d(this.Point3D.X, this.Point3D.Y, this.Point3D.Z),
				PointObjectId = this.PointObjectId,
				PointMeshIndex = this.PointMeshIndex,
				GalronexVisual3DObjectId = this.GalronexVisual3DObjectId,
				Vector = (this.Vector.HasValue) ? new Vector3d(this.Vector.Value.X, this.Vector.Value.Y, this.Vector.Value.Z) : g3.Vector3d.AxisX,
				Section = this.Section
			};

			return pointData;
		}
		#endregion
	}

	public class GalronexPointData3G
	{
		#region Public Properties
		public int Index { get; set; }
		public Vector3d Point3D { get; set; }
		public string PointObjectId { get; set; }
		public int PointMeshIndex { get; set; }
		public BracketHit Hit { get; set; }
		public string GalronexVisual3DObjectId { get; set; }
		public Vector3d? Vector { get; set; }
		public int Section { get; set; }
		#endregion
	}
}
