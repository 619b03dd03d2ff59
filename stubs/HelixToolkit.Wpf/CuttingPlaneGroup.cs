// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// CuttingPlaneGroup: while enabled, the meshes of its child visuals are shown cut by its planes (the part on the side
// each plane's normal points to is kept, triangles crossing a plane are clipped). The original geometry is kept and
// put back when the group is disabled. No cap is drawn over the cut.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class CuttingPlaneGroup : ModelVisual3D
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(
            nameof(IsEnabled), typeof(bool), typeof(CuttingPlaneGroup), new UIPropertyMetadata(false, (d, e) => ((CuttingPlaneGroup)d).OnIsEnabledChanged()));

        // Each cut model: the geometry it had before the cut, and the cut geometry this group set.
        private readonly Dictionary<GeometryModel3D, (Geometry3D Original, Geometry3D Cut)> cutModels = new Dictionary<GeometryModel3D, (Geometry3D, Geometry3D)>();
        private string appliedState;
        private bool listening;

        /// <summary>The planes; there is one plane (through the origin, normal +X) until the caller changes the list.</summary>
        public List<Plane3D> CuttingPlanes { get; } = new List<Plane3D> { new Plane3D(new Point3D(), new Vector3D(1, 0, 0)) };

        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }

        /// <summary>When true, the cut follows changes of the planes and of the children on every rendered frame while enabled.</summary>
        public bool Clipping { get; set; }

        /// <summary>Cuts the children now with the current planes (true, which also enables the group), or shows them uncut (false).</summary>
        public void ApplyCuttingPlanes(bool enable)
        {
            if (IsEnabled != enable) IsEnabled = enable; // the change re-cuts or restores
            else Cut(true);
        }

        private void Cut(bool force)
        {
            if (!IsEnabled)
            {
                Restore();
                return;
            }
            var state = State();
            if (!force && state == appliedState) return;
            Restore();
            foreach (var child in Children)
            {
                child.Traverse<GeometryModel3D>((model, transform) =>
                {
                    if (model.IsFrozen || !(model.Geometry is MeshGeometry3D mesh)) return;
                    // The planes are given in this group's space; bring them into the model's own space.
                    var toModel = transform.Value;
                    if (!toModel.HasInverse) return;
                    toModel.Invert();
                    var cut = mesh;
                    foreach (var plane in CuttingPlanes)
                    {
                        var p = toModel.Transform(plane.Position);
                        var n = TransformNormal(plane.Normal, transform.Value);
                        cut = cut.Cut(p, n);
                    }
                    cutModels[model] = (mesh, cut);
                    model.Geometry = cut;
                });
            }
            appliedState = state;
        }

        private static Vector3D TransformNormal(Vector3D n, Matrix3D modelToGroup)
        {
            // A plane normal maps with the transpose of the matrix whose inverse maps points into the model.
            var m = modelToGroup;
            m.OffsetX = m.OffsetY = m.OffsetZ = 0;
            return new Vector3D(
                m.M11 * n.X + m.M12 * n.Y + m.M13 * n.Z,
                m.M21 * n.X + m.M22 * n.Y + m.M23 * n.Z,
                m.M31 * n.X + m.M32 * n.Y + m.M33 * n.Z);
        }

        private void Restore()
        {
            foreach (var entry in cutModels)
            {
                // Geometry the application replaced after the cut is left alone.
                if (ReferenceEquals(entry.Key.Geometry, entry.Value.Cut)) entry.Key.Geometry = entry.Value.Original;
            }
            cutModels.Clear();
            appliedState = null;
        }

        private string State()
        {
            return string.Join(";", CuttingPlanes.Select(p => p.Position + "|" + p.Normal)) + "#" + string.Join(",", Children.Select(c => c.GetHashCode() + ":" + c.Transform?.Value));
        }

        private void OnIsEnabledChanged()
        {
            Cut(true);
            if (IsEnabled && !listening)
            {
                CompositionTarget.Rendering += OnRendering;
                listening = true;
            }
            else if (!IsEnabled && listening)
            {
                CompositionTarget.Rendering -= OnRendering;
                listening = false;
            }
        }

        private void OnRendering(object sender, System.EventArgs e)
        {
            if (Clipping) Cut(false);
        }
    }
}
