/*
 * Two 3D visuals follow the same pattern: each keeps a FinalTransform3D, copies a clone of it onto
 * its live Transform in Show or UpdateTransform, and writes the live Transform back into
 * FinalTransform3D when its manipulator reports a change. SmileBarVsiVisual also adds the
 * translation delta of each manipulation into OffSetBarTransform. It pushes its new transform to
 * the first GenericContentVsiVisual of the same arch and may re-cut that arch's base mesh using
 * the offset. Both hide themselves when IsHidden is set or their arch's opacity is zero or less,
 * and show their manipulator only while selected and movement is allowed. SmileBarVsiVisual saves
 * and loads its transform, offset, bar id and printable flag as a cloud revision.
 */
namespace DalreMex.Aligners
{
    using GarroLix.Modeling;
    using GarroLix.Revision;
    using DalreMex.Modeling;
    using DalreMex.Modifications;
    using Extensions;
    using HelixToolkit.Wpf;
    using Newtonsoft.Json;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;
    using DalreMex.Aligners;
    using GarroTor;
    using GarroLix.Tools;
    using System;
    using g3;

    /// <summary>
    /// A movable bar visual tied to one arch's base model, whose accumulated offset drives the
    /// base-cut thickness.
    /// </summary>
    public sealed class SmileBarVsiVisual : VsiVisual, ISelectable, IClickable, IListable, IPaintable, IShowable, ICloudSaveable, ILocatorKey
    {
        /// <summary>
        /// Takes the Y offset as it stood before each manipulation is added in.
        /// </summary>
        double _offsetY;

        public SmileBarVsiVisual(
            BaseGalronexVisual3D baseGalronex,
            GalronexViewPort galronexViewPort,
            ModelVisual3D parentVisual3D, Model3D content)
            :base(galronexViewPort,
            parentVisual3D,
            content)
        {
            // The manipulator is built before FinalTransform3D is assigned, so at this point its
            // target is whatever FinalTransform3D holds, not a value set here.
            BuildManipulator();
            this.BaseGalronex = baseGalronex;
            // These defaults match the ones LoadBestSmileFromCloud uses when a revision field is
            // null.
            OffSetBarTransform = new Point3D(0, 0, 0);
            BarId = 0;
            IsPrinteable = true;
        }

        public Transform3D FinalTransform3D { get; set; }

        /// <summary>
        /// Running sum of translation deltas from every manipulation since construction or the last
        /// cloud load, not an absolute position.
        /// </summary>
        public Point3D OffSetBarTransform { get; set; }

        public int BarId { get; set; }
        public bool IsPrinteable { get; set; }

        public CombinedManipulator Manipulator { get; set; }

        /// <summary>
        /// Centres the manipulator's position and pivot on the content's bounding-box centre, binds
        /// it to this visual and subscribes to its transform event, which Dispose later removes.
        /// </summary>
        void BuildManipulator()
        {
            // Three flags true and three false; GenericContentVsiVisual builds the same
            // manipulator with all six false.
            Manipulator = new CombinedManipulator(
                    Content,
                    true,
                    true,
                    true,
                    false,
                    false,
                    false,
                    1.35)
            {
                TargetTransform = FinalTransform3D,
            };
            Manipulator.Position = Content.Bounds.GetCenter();
            Manipulator.Pivot = Content.Bounds.GetCenter();
            Manipulator.TargetTransform = this.FinalTransform3D;
            Manipulator.Bind(this);
            Manipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
            AddManipulatorToScreen();
        }


        /// <summary>
        /// Runs after each manipulator change: when it starts, FinalTransform3D still holds the
        /// previous transform and this.Transform holds the new one, so their difference is this
        /// step's movement.
        /// </summary>
        void Manipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            _offsetY = OffSetBarTransform.Y;
            var x = OffSetBarTransform.X;
            var y = OffSetBarTransform.Y;
            var z = OffSetBarTransform.Z;

            // Example: offset Y 1.0, old OffsetY 0.5, new OffsetY 1.5 gives a delta of 1.0 and a
            // new offset Y of 2.0.
            var offset_diferences = getOffSetDifferences(FinalTransform3D, this.Transform);

            x += offset_diferences.x;
            y += offset_diferences.y;
            z += offset_diferences.z;

            OffSetBarTransform = new Point3D(x, y, z);
            // Must come after the delta is taken, since it overwrites the old transform the delta
            // is measured from.
            FinalTransform3D = this.Transform;
            // Keeps the first generic-content visual of the same arch moving with the bar: it gets
            // the same transform object and applies it to itself at once.
            if (this.GalronexViewPort.MainWindow.MainViewModel.AllVisuals2.OfType<GenericContentVsiVisual>().FirstOrDefault(p => p.Arch == this.Arch) != null)
            {
                this.GalronexViewPort.MainWindow.MainViewModel.AllVisuals2.OfType<GenericContentVsiVisual>().FirstOrDefault(p => p.Arch == this.Arch).FinalTransform3D = FinalTransform3D;
                this.GalronexViewPort.MainWindow.MainViewModel.AllVisuals2.OfType<GenericContentVsiVisual>().FirstOrDefault(p => p.Arch == this.Arch).UpdateTransform();
            }
            // Runs last, so the cut uses the offset just updated.
            cut_base_after_transformation();
        }

        /// <summary>
        /// Re-cuts the arch's base from the bar offset, but only for axis-movement value 2 and only
        /// when a model manager exists.
        /// </summary>
        void cut_base_after_transformation()
        {
            if (Manipulator.AxisMovement == 2 && this.GalronexViewPort.MainWindow.MainViewModel.MainModelManager != null)
            {
                var arch = this.BaseGalronex.ParentTheModel.Arch;
                // Upper adds the offset and lower subtracts it; for example, a thickness of 3 with
                // offset Y 0.5 gives 3.5 for upper and 2.5 for lower.
                var value = arch == Arches.Upper
                    ? this.GalronexViewPort.MainWindow._portalConfig.CutUpperBaseThickness + OffSetBarTransform.Y
                    : this.GalronexViewPort.MainWindow._portalConfig.CutLowerBaseThickness - OffSetBarTransform.Y;
                var model_done = this.GalronexViewPort.MainWindow.MainViewModel.MainModelManager.CutBase(arch, value);
                // When CutBase returns false, the base visual's geometry, textures and cut point
                // stay as they were.
                if (model_done)
                {
                    // Matches on this visual's arch to find the base visual whose mesh is
                    // replaced.
                    var base_visual = this.GalronexViewPort.MainWindow.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arch);
                    // Texture coordinates are recalculated before getTextures reads them, so the
                    // new mesh gets coordinates built for the cut model.
                    this.GalronexViewPort.MainWindow.MainViewModel.MainModelManager.CalcTexturesCoords(arch, false);
                    base_visual.Content.ToGeometryModel3D().Geometry = this.GalronexViewPort.MainWindow.MainViewModel.MainModelManager.GetBase(arch).CuttedModel.DMesh3ToGeometry3D();
                    var textures = new PointCollection();

                    this.GalronexViewPort.MainWindow.MainViewModel.MainModelManager.getTextures(arch).ForEach(p => textures.Add(new Point(p.x, p.y)));
                    base_visual.ToMeshGeometry3D().TextureCoordinates = textures;
                    // The cut point stored on the base visual comes from the manager's lower or
                    // upper cut point, chosen by arch.
                    base_visual.CutPoint = Arch == Arches.Lower ?
                        new Point3D(this.GalronexViewPort.MainWindow.MainViewModel.MainModelManager.LowerCuttedPoint.x,
                         this.GalronexViewPort.MainWindow.MainViewModel.MainModelManager.LowerCuttedPoint.y,
                         this.GalronexViewPort.MainWindow.MainViewModel.MainModelManager.LowerCuttedPoint.z) :
                         new Point3D(this.GalronexViewPort.MainWindow.MainViewModel.MainModelManager.UpperCuttedPoint.x,
                         this.GalronexViewPort.MainWindow.MainViewModel.MainModelManager.UpperCuttedPoint.y,
                         this.GalronexViewPort.MainWindow.MainViewModel.MainModelManager.UpperCuttedPoint.z);
                }
            }
        }

        /// <summary>
        /// Returns the per-axis translation change from t0 to t1, read from each matrix's offset
        /// row.
        /// </summary>
        g3.Vector3d getOffSetDifferences(Transform3D t0, Transform3D t1)
        {
            var x = SignDiff(t0.Value.OffsetX, t1.Value.OffsetX);
            var y = SignDiff(t0.Value.OffsetY, t1.Value.OffsetY);
            var z = SignDiff(t0.Value.OffsetZ, t1.Value.OffsetZ);
            return new g3.Vector3d(x, y, z);
        }

        /// <summary>
        /// Every branch returns b - a, so signs make no difference: a = -1 and b = 2 give 3, as do
        /// a = 2 and b = 5.
        /// </summary>
        double SignDiff(double a, double b)
        {
            if (a > 0 && b > 0)
            {
                return b - a;
            }
            if (a < 0 && b < 0)
            {
                return b - a;
            }
            return (b ) - (a );
        }

        public bool IsSelected
        {
            get { return is_selected; }
            // Selecting or deselecting also sets the window's print-bar toggle to this bar's
            // IsPrinteable flag.
            set
            {
                is_selected = value;
                this.GalronexViewPort.MainWindow.PrintBarButtonBn.IsChecked = IsPrinteable;
            }
        }


        public bool CanMakeMovement { get; set; }
        private bool is_selected = false;
        public GalronexContextMenu GalronexContextMenu { get; set; }

        public Color Color
        { get { return Colors.Silver; } }

        public double Opacity
        { get { return 1; } }

        /// <summary>
        /// Always a new silver material made each time it is read; assignments are ignored.
        /// </summary>
        public Material Material
        {
            get
            {
                var brush = new SolidColorBrush(Color);
                return MaterialHelper.CreateMaterial(brush, 0);
            }

            set
            {

            }
        }

        public bool IsHover { get; set; }

        /// <summary>
        /// Hidden wins; otherwise the bar is off screen when its arch's opacity in the view model
        /// is zero or less.
        /// </summary>
        public bool ShouldBeOnScreen
        {
            get
            {
                if (IsHidden) return false;
                var t = true;
                if (Arch == Arches.Lower && this.GalronexViewPort.MainWindow.MainViewModel.LowerOpacity <= 0)
                {
                    t = false;
                }
                if (Arch == Arches.Upper && this.GalronexViewPort.MainWindow.MainViewModel.UpperOpacity <= 0)
                {
                    t = false;
                }
                return t;
            }
        }

        public bool IsHidden { get; set; }

        public void GalronexViewPort_AllDeselected(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.IsSelected = false;
            this.Show();
        }

        /// <summary>
        /// A different visual being selected removes only this bar's manipulator; IsSelected and
        /// the bar itself stay as they were.
        /// </summary>
        public void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            if (this.Equals(e.SelectedVisual))
            {
                this.IsSelected = true;
                this.Show();
            }
            else
            {
                this.RemoveManipulatorFromScreen();
            }
        }

        public void HideOptions()
        {
        }

        /// <summary>
        /// True only when selected and either this bar's own CanMakeMovement or the window-wide
        /// CanMakeMovements allows it.
        /// </summary>
        bool ManipulatorShouldBeOnScreen
        {
            get
            {
                if (IsSelected)
                {
                    if (CanMakeMovement || this.GalronexViewPort.MainWindow.CanMakeMovements)
                        return true;
                }
                return false;
            }
        }

        public BaseGalronexVisual3D BaseGalronex { get; }

        public override Arches Arch
        {
            get
            {
                return BaseGalronex.ParentTheModel.Arch;
            }
        }

        public string ObjectId { get; set; }
        public string ObjectName { get; set; }

        /// <summary>
        /// Adds the visual, sets the manipulator to match the selection state, then reapplies the
        /// stored transform and paint; when it should not be visible, removes both.
        /// </summary>
        public void Show()
        {
            if (ShouldBeOnScreen)
            {
                AddVisualToScreen();
                UpdateTranslateManipulator();
                if (ManipulatorShouldBeOnScreen)
                {
                    AddManipulatorToScreen();
                }
                else
                {
                    RemoveManipulatorFromScreen();
                }

                UpdateTransform();
                Paint();
            }
            else
            {
                RemoveFromScreen();
                RemoveManipulatorFromScreen();
            }
        }

        /// <summary>
        /// Besides the base cleanup, unsubscribes from the manipulator so its later events no
        /// longer reach this visual, and unchecks the view model's checkpoint.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            RemoveManipulatorFromScreen();
            DisposeManipulators();
            RemoveFromScreen();
            GalronexViewPort.MainViewModel.UncheckCheckPoint();
        }

        void DisposeManipulators()
        {
            Manipulator.Transform3DTransformed -= Manipulator_Transform3DTransformed;
        }

        /// <summary>
        /// A clone is applied so later changes to the live Transform do not alter the stored
        /// FinalTransform3D object.
        /// </summary>
        public void UpdateTransform()
        {
            this.Transform = this.FinalTransform3D.Clone();
        }


        /// <summary>
        /// The Contains checks make adding and removing safe to repeat without duplicating the
        /// child or removing one that is absent.
        /// </summary>
        void RemoveManipulatorFromScreen()
        {
            if (Manipulator != null && ParentVisual.Children.Contains(Manipulator))
                ParentVisual.Children.Remove(Manipulator);
        }

        void AddManipulatorToScreen()
        {
            if (Manipulator != null && !ParentVisual.Children.Contains(Manipulator))
                ParentVisual.Children.Add(Manipulator);
        }

        void UpdateTranslateManipulator()
        {
        }

        public void SingleObject_Checked(object sender, RoutedEventArgs e)
        {

        }

        public void SingleObject_Unchecked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// An identity transform is saved as null; LoadBestSmileFromCloud turns null back into
        /// identity, so the round trip keeps it.
        /// </summary>
        public CloudItemRevision GetCloudRevision()
        {
            Matrix3D? _transform = FinalTransform3D.Value;
            if (_transform.Value == System.Windows.Media.Media3D.Matrix3D.Identity) { _transform = null; };

            return new CloudItemRevision
            {
                ObjectID = this.ObjectId,
                Revision = new BestSmileRevision
                {
                    BestSmileBarTransform =_transform,
                    BestSmileBarOffSet=OffSetBarTransform,
                    BarId=BarId,
                    IsPrinteable = IsPrinteable
                }
            };
        }

        public void LoadCloudRevision(object revision, string objectId = null)
        {
            throw new System.NotSupportedException();
        }

        public void RemoveCloudRevision()
        {
            throw new System.NotSupportedException();
        }

        public string GetGeometryId()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Accepts a typed revision or any object whose ToString yields the revision's JSON. Only
        /// the stored fields change here; the live Transform follows on the next UpdateTransform or
        /// Show.
        /// </summary>
        public void LoadBestSmileFromCloud(object revision)
        {
            var rev = revision is BestSmileRevision ? (BestSmileRevision)revision : JsonConvert.DeserializeObject<BestSmileRevision>(revision.ToString());
            // A null revision or missing field falls back to identity, zero offset, bar id 0 and
            // printable true.
            this.FinalTransform3D = new MatrixTransform3D(rev?.BestSmileBarTransform ?? Matrix3D.Identity);
            this.OffSetBarTransform = rev?.BestSmileBarOffSet ?? new Point3D(0, 0, 0);
            this.BarId = rev?.BarId ?? 0;
            this.IsPrinteable = rev?.IsPrinteable ?? true;
        }

        /// <summary>
        /// Explicit interface members that pass through to the base visual's Transform and Content.
        /// </summary>
        Transform3D ILocatorKey.Transform
        {
            get
            {
                return this.Transform;
            }
            set
            {
                this.Transform = value;
            }
        }

        Model3D ILocatorKey.Content
        {
            get
            {
                return this.Content;
            }
            set
            {
                this.Content = value;
            }
        }
    }


    /// <summary>
    /// A companion visual for one arch that takes its transform from a SmileBarVsiVisual of the
    /// same arch or from its own manipulator.
    /// </summary>
    public sealed class GenericContentVsiVisual : VsiVisual, ISelectable, IClickable, IListable, IPaintable, IShowable
    {
        public GenericContentVsiVisual(
            BaseGalronexVisual3D baseGalronex,
            GalronexViewPort galronexViewPort,
            ModelVisual3D parentVisual3D, Model3D content)
            : base(galronexViewPort,
            parentVisual3D,
            content)
        {
            // Both transforms start as identity before the manipulator is built, so the
            // manipulator's target is identity rather than unset.
            Transform = Transform3D.Identity;
            FinalTransform3D = Transform3D.Identity;
            BuildManipulator();
            this.BaseGalronex = baseGalronex;
        }
        public Transform3D FinalTransform3D { get; set; }

        public CombinedManipulator Manipulator { get; set; }

        void BuildManipulator()
        {
            Manipulator = new CombinedManipulator(
                    Content,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    1.35)
            {
                TargetTransform = FinalTransform3D,
            };
            Manipulator.Position = Content.Bounds.GetCenter();
            Manipulator.Pivot = Content.Bounds.GetCenter();
            Manipulator.TargetTransform = this.FinalTransform3D;
            Manipulator.Bind(this);
            Manipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
            AddManipulatorToScreen();
        }

        /// <summary>
        /// Stores the live transform object itself, without cloning, as the new final transform.
        /// </summary>
        void Manipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            FinalTransform3D = Transform;
        }

        public bool IsSelected { get; set; }
        public GalronexContextMenu GalronexContextMenu { get; set; }

        public Color Color
        { get { return Colors.Silver; } }

        public double Opacity
        { get { return 1; } }

        public Material Material
        {
            get
            {
                var brush = new SolidColorBrush(Color);
                return MaterialHelper.CreateMaterial(brush, 0);
            }

            set
            {

            }
        }

        public bool IsHover { get; set; }

        public bool ShouldBeOnScreen
        {
            get
            {
                if (IsHidden) return false;
                var t = true;
                if (Arch == Arches.Lower && this.GalronexViewPort.MainWindow.MainViewModel.LowerOpacity <= 0)
                {
                    t = false;
                }
                if (Arch == Arches.Upper && this.GalronexViewPort.MainWindow.MainViewModel.UpperOpacity <= 0)
                {
                    t = false;
                }
                return t;
            }
        }

        public bool IsHidden { get; set; }

        public void GalronexViewPort_AllDeselected(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.IsSelected = false;
            this.Show();
        }

        /// <summary>
        /// Reacts to any selection by refreshing its display; unlike the bar, it does not change
        /// IsSelected here.
        /// </summary>
        public void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            Show();
        }

        public void HideOptions()
        {
        }

        /// <summary>
        /// Depends only on selection and the window-wide CanMakeMovements flag; this class has no
        /// per-object movement switch.
        /// </summary>
        bool ManipulatorShouldBeOnScreen
        {
            get
            {
                if (IsSelected)
                {
                    if (this.GalronexViewPort.MainWindow.CanMakeMovements)
                        return true;
                }
                return false;
            }
        }

        public BaseGalronexVisual3D BaseGalronex { get; }

        public override Arches Arch
        {
            get
            {
                return BaseGalronex.ParentTheModel.Arch;
            }
        }

        /// <summary>
        /// Same steps as the bar's Show: visual, manipulator state, stored transform, then paint.
        /// </summary>
        public void Show()
        {
            if (ShouldBeOnScreen)
            {
                AddVisualToScreen();
                UpdateTranslateManipulatos();
                if (ManipulatorShouldBeOnScreen)
                {
                    AddManipulatorToScreen();
                }
                else
                {
                    RemoveManipulatorFromScreen();
                }

                UpdateTransform();
                Paint();
            }
            else
            {
                RemoveFromScreen();
                RemoveManipulatorFromScreen();
            }
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored transform through it.
        /// </summary>
        public Transform3D GetFinalTransform()
        {
            return FinalTransform3D.Clone();
        }

        public void UpdateTransform()
        {
            // Clones the already cloned transform, so the live Transform never shares an object
            // with FinalTransform3D.
            Transform = GetFinalTransform().Clone();
        }

        void RemoveManipulatorFromScreen()
        {
            if (Manipulator != null && ParentVisual.Children.Contains(Manipulator))
                ParentVisual.Children.Remove(Manipulator);
        }

        void AddManipulatorToScreen()
        {
            if (Manipulator != null && !ParentVisual.Children.Contains(Manipulator))
                ParentVisual.Children.Add(Manipulator);
        }

        void UpdateTranslateManipulatos()
        {
        }

        public void SingleObject_Checked(object sender, RoutedEventArgs e)
        {

        }

        public void SingleObject_Unchecked(object sender, RoutedEventArgs e)
        {

        }
    }
}
