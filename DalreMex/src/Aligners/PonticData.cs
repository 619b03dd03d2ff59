using GarroLix;
using TorviLio;
using System;
using System.Linq;
using System.Windows.Media.Media3D;
using Vector3d = g3.Vector3d;

namespace DalreMex.Aligners
{
    /// <summary>
    /// Store pontics from Arcview or SmileViewer
    /// </summary>
    public class PonticData
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the transformation.
        /// </summary>
        /// <value>The transformation.</value>
        public Matrix3D Transformation { get; set; }
/// <summary>
        /// Gets or sets the transformation 3 d.
        /// </summary>
        /// <value>The transformation.</value>
        public Matrix3D RotateTranslateManipulatorTransform { get; set; }

        /// <summary>
        /// Gets or sets the transformation 3 d.
        /// </summary>
        /// <value>The transformation.</value>
        public Matrix3D ScaleXYZManipulatorTransform { get; set; }
         

        /// <summary>
        /// Gets or sets a value indicating whether this instance is mirror.
        /// </summary>
        /// <value><c>true</c> if this instance is mirror; otherwise, <c>false</c>.</value>
        public bool IsMirror { get; set; }
        /// <summary>
        /// Gets or sets the scale number.
        /// </summary>
        /// <value>The scale number.</value>
        public double ScaleXYZNumber { get; set; }

        /// <summary>
        /// Gets or sets the scale number.
        /// </summary>
        /// <value>The scale number.</value>
        public double ScaleXNumber { get; set; }
        /// <summary>
        /// Gets or sets the scale number.
        /// </summary>
        /// <value>The scale number.</value>
        public double ScaleYNumber { get; set; }

        /// <summary>
        /// Gets or sets the scale number.
        /// </summary>
        /// <value>The scale number.</value>
        public double ScaleZNumber { get; set; }
    }
}
