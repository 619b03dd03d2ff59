/*
 * Holds the best-smile bar transform and offset in three forms. The first uses a WPF Matrix3D and
 * also carries a bar id and printable flag, the second uses a g3 Matrix4f, and the third keeps the
 * transform as text. ToRevision turns the text form into the Matrix4f form.
 */
using GarroLix.Extensions;
using g3;
using System.Windows.Media.Media3D;

namespace GarroLix.Revision
{
	public class BestSmileRevision
	{
		#region Public Properties
		public Matrix3D? BestSmileBarTransform { get; set; }

		public Point3D? BestSmileBarOffSet { get; set; }

		public int BarId { get; set; }
		public bool? IsPrinteable { get; set; }
		#endregion
	}

	public class BestSmileRevision3G
	{
		#region Public Properties
		public Matrix4f? BestSmileBarTransform { get; set; }

		public Point3D? BestSmileBarOffSet { get; set; }
		#endregion
	}

	public class BestSmileRevisionStrings
	{
		#region Public Properties
		public string BestSmileBarTransform { get; set; }
		public Point3D BestSmileBarOffSet { get; set; }
		#endregion

		#region Public Methods

		/// <summary>
		/// BarId and IsPrinteable have no counterpart here, so this path cannot carry them.
		/// </summary>
		public BestSmileRevision3G ToRevision()
		{
			return new BestSmileRevision3G
			{
				BestSmileBarTransform = this.BestSmileBarTransform.ToMatrix4f(),
				BestSmileBarOffSet = this.BestSmileBarOffSet
			};
		}
		#endregion
	}
}
