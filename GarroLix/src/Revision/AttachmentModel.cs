/*
 * Describes attachments and brackets placed on a tooth mesh. AttachmentModelString keeps the
 * transform as text, and ToRevision converts it into the matrix form. BracketHit stores a weighted
 * triangle hit and rebuilds a 3D point from a DMesh3. BracketPoints runs a fixed-order list of
 * such hits through that step to get named landmarks, a unit axis, a base axis and a base center.
 * It then maps the two wing landmarks through a transform.
 */
using GarroLix.Extensions;
using g3;
using System.Windows.Media.Media3D;

namespace GarroLix.Revision
{
    public class AttachmentModel
	{
		#region Public Properties
		public Matrix4f Transform { get; set; }
        public string File { get; set; }
        public int StartStage { get; set; }
        public double Penetration { get; set; }

        public Bracket BracketPoints { get; set; }
		#endregion
	}
	public class AttachmentModelString
	{
		#region Public Properties
        public string Transform { get; set; }
        public string File { get; set; }
        public int StartStage { get; set; }
        public double Penetration { get; set; }
        public Bracket BracketPoints { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Only Transform is converted. BracketPoints is a reference type, so both attachment
		/// objects end up sharing the same Bracket instance.
		/// </summary>
		public AttachmentModel ToRevision()
		{
			return new AttachmentModel
			{
				File = this.File,
				Penetration = this.Penetration,
				StartStage = this.StartStage,
				Transform = this.Transform.ToMatrix4f(),
				BracketPoints = this.BracketPoints,
			};
		}
		#endregion
 	}
	public class Bracket
	{
			#region Public Properties
			public string CatalogNumber { get; set; }
			public int TotalPositions { get; set; }
			public int DistinctPositions { get; set; }
			public int TotalDistance { get; set; }
			public System.Collections.Generic.List<MarkerPoint> MarkerPoints { get; set; }
			public string id{ get; set; }
			public double Torque{ get; set; }
			public double WingSeparation{ get; set; }
			public double MesialWingMargin{ get; set; }
			public double DistalWingMargin{ get; set; }
			public bool InvertOnLeftQuadrant{ get; set; }
			public bool InvertOnRightQuadrant { get; set; }
			public CustomJigData CustomJig{ get; set; }
			#endregion
	}
	public class BracketHit
	{
		
	public int VertexIndex1 { get; set; }
	
	public int VertexIndex2 { get; set; } 
	
	public int VertexIndex3 { get; set; } 
	
	public double VertexWeight1 { get; set; } 
	
	public double VertexWeight2 { get; set; } 
	
	public double VertexWeight3 { get; set; }
		
		/// <summary>
		/// Each stored index is integer-divided by 3 to get the mesh vertex id; for example, 30, 31
		/// and 32 all pick vertex 10. The result is the weighted sum of the three vertices. The
		/// weights are not normalized, so the point stays inside the triangle only if they add up
		/// to 1. For example, weights 0.5/0.25/0.25 on vertices (0,0,0), (4,0,0) and (0,4,0) give
		/// (1,1,0).
		/// </summary>
		public Vector3f GetPoint3D(DMesh3 mesh)
		{
			var vert1 = mesh.GetVertex(VertexIndex1/3);
			var vert2 = mesh.GetVertex(VertexIndex2/3);
			var vert3 = mesh.GetVertex(VertexIndex3/3);
			var x = vert1.x * VertexWeight1 + vert2.x * VertexWeight2 + vert3.x * VertexWeight3;
			var y = vert1.y * VertexWeight1 + vert2.y * VertexWeight2 + vert3.y * VertexWeight3;
			var z = vert1.z * VertexWeight1 + vert2.z * VertexWeight2 + vert3.z * VertexWeight3;
			return new Vector3f(x, y, z);
		}
	}
	public class BracketPoints
	{
		#region Public Properties
		public Vector3f BaseAxisVector { get; set; }
		public Vector3f WingPoint2 { get; set; }
		public Vector3f WingPoint1 { get; set; }
		public Vector3f BasePoint4 { get; set; }
		public Vector3f BasePoint3 { get; set; }
		public Vector3f BasePoint2 { get; set; }
		public Vector3f AxisPoint { get; set; }
		public Vector3f BasePoint1 { get; set; }
		public Vector3f BasePoint14 { get; set; }
		public Vector3f BasePoint12 { get; set; }
		public Vector3f BasePoint23 { get; set; }
		public Vector3f BasePoint34 { get; set; }
		public Vector3f AxisVector { get; set; }
		public Vector3f BasePointCenter { get; set; }
		public Vector3f GetWingDistal(Matrix4f transform3D)
		{
			// The w component is set to 1 so the transform's translation part applies to the
			// point. Dropping w afterwards assumes the matrix is affine.
			var wingPoint = new Vector4f(this.WingPoint1,1);
			var point = transform3D.Multiply(ref wingPoint);
			return new Vector3f(point);
		}

		public Vector3f GetWingMesial(Matrix4f transform3D)
		{
			// Same mapping as GetWingDistal, but it uses WingPoint2 instead of WingPoint1.
			var wingPoint = new Vector4f(this.WingPoint2,1);
			var point = transform3D.Multiply(ref wingPoint);
			return new Vector3f(point);
		}
		#endregion

		#region Constructors

		public BracketPoints(System.Collections.Generic.List<MarkerPoint> item,DMesh3 mesh)
		{
			// Fewer than 11 markers leaves every landmark and axis at its default zero vector. The
			// marker order is fixed: base 1, axis, base 2, 1-2, base 3, 2-3, base 4, 3-4, 1-4,
			// wing 1, wing 2.
			if (item.Count >= 11)
			{
				BasePoint1 =  item[0].BracketHit.GetPoint3D(mesh);
				AxisPoint = item[1].BracketHit.GetPoint3D(mesh);
				BasePoint2 =  item[2].BracketHit.GetPoint3D(mesh);
				BasePoint12 =  item[3].BracketHit.GetPoint3D(mesh);
				BasePoint3 =  item[4].BracketHit.GetPoint3D(mesh);
				BasePoint23 =  item[5].BracketHit.GetPoint3D(mesh);
				BasePoint4 =  item[6].BracketHit.GetPoint3D(mesh);
				BasePoint34 =  item[7].BracketHit.GetPoint3D(mesh);
				BasePoint14 =  item[8].BracketHit.GetPoint3D(mesh);
				WingPoint1 =  item[9].BracketHit.GetPoint3D(mesh);
				WingPoint2 =  item[10].BracketHit.GetPoint3D(mesh);
			

				// This unit vector points from BasePoint1 toward AxisPoint.
				AxisVector = (AxisPoint - BasePoint1);
				AxisVector = AxisVector.Normalized;
				BaseAxisVector = (BasePoint1 - BasePoint2).Normalized;
				// This equals (BasePoint1 + BasePoint3) / 2. For example, (0,0,0) and (2,4,0) give
				// a center of (1,2,0).
				BasePointCenter = BasePoint1 - ((BasePoint1-BasePoint3)/2);
				if (item.Count > 11)
				{
					// A twelfth marker replaces the computed midpoint with its own hit point.
					BasePointCenter = item[11].BracketHit.GetPoint3D(mesh);
				}
				if (item.Count > 12)
				{
					Vector3f Second = item[12].BracketHit.GetPoint3D(mesh);
					// A thirteenth marker moves the center to the midpoint of marker 11 and marker
					// 12.
					BasePointCenter = BasePointCenter-((BasePointCenter-Second)/2);
				}
			}
		}
		#endregion
	}
}
