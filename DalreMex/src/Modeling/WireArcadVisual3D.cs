/*
 * Builds and maintains a 3D arch wire from paired left and right control points (manipulators).
 * Points are added by picking on the selected model, or loaded from wire data or a cloud revision.
 * RefreshWire flattens the points' centers to (X, Z) and has a CurveDrawer turn them into a tube.
 * A thin plane carries a CombinedManipulator: moving it recombines the wire's and every control
 * point's transforms, can carry wire-fixed brackets along, and redraws the tube. Three viewport
 * toggles decide which of plane manipulator, control points and tube are on screen. Points must be
 * loaded before CreatePlane, which sizes the plane from them and sets the Plane that RefreshWire
 * needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using GarroLix.Core;
using GarroLix.Tools;
using HelixToolkit.Wpf;
using Newtonsoft.Json;

namespace DalreMex.Modeling
{
    /// <summary>
    /// Cloud saving is keyed by "Wire" plus the parent model's arch, so each arch keeps one wire
    /// revision.
    /// </summary>
    public sealed class WireGalronexVisual3D : GalronexVisual3D, ICloudSaveable
    {
        /// <summary>
        /// The base show runs first, then the toggle checks are applied again so parts switched off
        /// in the viewport stay hidden.
        /// </summary>
        public override void Show()
        {
            base.Show();
            ShowHideElements();
        }

        /// <summary>
        /// Each part is shown only while its own toggle is checked and ShouldBeOnScreen is true;
        /// otherwise it is removed.
        /// </summary>
        public void ShowHideElements()
        {
            if (ArcadViewPort.WirePlaneEditMode.IsChecked && ShouldBeOnScreen)
                ArcadViewPort.AddIfNotExist(Manipulator);
            else
                ArcadViewPort.RemoveIfExist(Manipulator);
            if (ArcadViewPort.ArchWireEditMode.IsChecked && ShouldBeOnScreen)
                AddManipulators();
            else
                RemoveManipulators();
            if (ArcadViewPort.ShowWire.IsChecked && ShouldBeOnScreen)
                ArcadViewPort.AddIfNotExist(Tube);
            else
                ArcadViewPort.RemoveIfExist(Tube);
        }

        /// <summary>
        /// Control points are drawn through their own Paint rather than added to the viewport
        /// directly.
        /// </summary>
        private void AddManipulators()
        {
            foreach (var manipulator in Manipulators)
                manipulator.Paint();
        }

        private void RemoveManipulators()
        {
            foreach (var manipulator in Manipulators) 
                manipulator.Hide();
        }

        public WirePlaneArcadVisual3D Plane { get; set; }
        public CombinedManipulator Manipulator { get; set; }

        /// <summary>
        /// The three lists must exist before Paint and before any loader or pick adds to them. Arch
        /// is needed later by CreatePlane and the plane colours. The four toggle handlers
        /// subscribed here are removed again in Dispose.
        /// </summary>
        public WireGalronexVisual3D(int index, TheModel parentTheModel, ArcadViewPort arcadViewPort, Model3D content, Arches arch) :
            base(index, parentTheModel, arcadViewPort, content)
        {
            LeftManipulators = new List<WireManipulatorVisual3D>();
            RightManipulators = new List<WireManipulatorVisual3D>();
            Manipulators = new List<WireManipulatorVisual3D>();
            Arch = arch;
            ArcadViewPort.WirePlaneEditMode.Checked += WirePlaneEditMode_Checked;
            ArcadViewPort.WirePlaneEditMode.Unchecked += WirePlaneEditMode_Unchecked;
            ArcadViewPort.ShowWire.Checked += ShowWireOnChecked;
            ArcadViewPort.ShowWire.Unchecked += ShowWire_Unchecked;
            Paint();
        }

        /// <summary>
        /// Removes only the tube; the plane manipulator and the control points keep their state.
        /// </summary>
        private void ShowWire_Unchecked(object sender, RoutedEventArgs e)
        {
            ArcadViewPort.RemoveIfExist(Tube);
        }

        /// <summary>
        /// Goes through Show so every part is checked against all three toggles, not just the tube.
        /// </summary>
        private void ShowWireOnChecked(object sender, RoutedEventArgs routedEventArgs)
        {
            Show();
        }

        /// <summary>
        /// Turning plane editing off also forces arch-wire editing off, so control points cannot
        /// stay editable without plane editing.
        /// </summary>
        private void WirePlaneEditMode_Unchecked(object sender, RoutedEventArgs e)
        {
            if (ArcadViewPort.ArchWireEditMode.IsChecked)
                ArcadViewPort.ArchWireEditMode.IsChecked = false;
            ArcadViewPort.RemoveIfExist(Manipulator);
        }

        private void WirePlaneEditMode_Checked(object sender, RoutedEventArgs e)
        {
            ArcadViewPort.AddIfNotExist(Manipulator);
        }

        /// <summary>
        /// Content becomes only the first child of the model the STL reader returns; any further
        /// children are dropped.
        /// </summary>
        public void LoadStl(string path)
        {
            var stlReader = new StLReader();
            var content = stlReader.Read(path);
            Content = content.Children[0];
        }

        public List<WireManipulatorVisual3D> LeftManipulators { get; set; }
        public List<WireManipulatorVisual3D> RightManipulators { get; set; }

        /// <summary>
        /// Left and right points are paired by index, so the right list needs at least as many
        /// entries as the left; extra right points are ignored. Every point gets the same plane
        /// transform.
        /// </summary>
        public void LoadManipulatorsFromArchWireData(ArchWireData data)
        {
            var leftPoints = data.LeftManipulators.ToList();
            var rightPoints = data.RightManipulators.ToList();
            for (int i = 0; i < leftPoints.Count; i++)
            {
                var leftManipulator = new WireManipulatorVisual3D(leftPoints[i], ManipulatorType.Left, this);
                var rightManipulator = new WireManipulatorVisual3D(rightPoints[i], ManipulatorType.Right, this);
                leftManipulator.PartnerManipulator = rightManipulator;
                leftManipulator.Transform = new MatrixTransform3D(data.PlaneTransform);
                rightManipulator.PartnerManipulator = leftManipulator;
                rightManipulator.Transform = new MatrixTransform3D(data.PlaneTransform);
                LeftManipulators.Add(leftManipulator);
                RightManipulators.Add(rightManipulator);
                Manipulators.Add(leftManipulator);
                Manipulators.Add(rightManipulator);
                // Only the left point of each pair is hooked, so only its movement triggers a
                // redraw.
                leftManipulator.Transformed += ChildManipulator_Transformed;
            }
            // Must be set before CreatePlane, which starts the plane at this transform and falls
            // back to identity only when it is null.
            OriginalTransform3D2 = new MatrixTransform3D(data.PlaneTransform);
            // Upper arch gets orange Z and green Y handles; any other arch gets blue and pink.
            CreatePlane(Arch + "Plane",Arch == Arches.Upper ? Colors.Orange : Colors.Blue, Arch == Arches.Upper ? Colors.Green : Colors.Pink);
            RefreshWire();
            Transform = new MatrixTransform3D(data.PlaneTransform);
        }

        public MatrixTransform3D OriginalTransform3D2 { get; set; }

        /// <summary>
        /// Maps a point of the drawn tube's path into world space with the wire's current
        /// transform. Drawer exists only after a RefreshWire that had at least three left points.
        /// </summary>
        public Point3D GetPointInWireByIndex(int index)
        {
            return Transform.Transform(Drawer.Tube.Path[index]);
        }

        /// <summary>
        /// Builds a thin translucent box around the current geometry, wraps it in a plane visual
        /// with a CombinedManipulator and registers both with the view model.
        /// </summary>
        public void CreatePlane(string name, Color manipulatorZColor, Color manipulatorYColor)
        {
            if (OriginalTransform3D2 == null)
                OriginalTransform3D2 = (MatrixTransform3D) Transform3D.Identity;
            var mesh = new MeshBuilder();
            Model3DGroup group = new Model3DGroup();
            // With no control points yet, the plane is fitted to the teeth of the same arch
            // instead.
            if (Manipulators.Count == 0)//Intial State You dont have a plane
            {
                foreach (var tooth in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == Arch))
                {
                    group.Children.Add(tooth.Content.ToGeometryModel3D());
                }
            }
            else
            {
                foreach (var wireManipulator in Manipulators)
                {
                    group.Children.Add(wireManipulator.Content.ToGeometryModel3D());
                }
            }

            // The box reaches 20 units past the bounds on each side in X and Z and sits at the
            // vertical middle of the bounds. For bounds X 10 to 60 (size 50), it starts at -10
            // and, with size 90, ends at 80.
            var location = new Point3D(group.Bounds.Location.X - 20, group.Bounds.Location.Y + group.Bounds.SizeY / 2,
                group.Bounds.Location.Z - 20);
            var size = new Size3D(group.Bounds.SizeX + 40, 0.05, group.Bounds.SizeZ + 40);
            var material = MaterialHelper.CreateMaterial(new SolidColorBrush(Color.FromArgb(50,250,192,203)){Opacity = 0.3},0);
            mesh.AddBox(new Rect3D(location,size));
            var meshVisual3D = mesh.ToModelVisual3D(material);
            // The same material on the back faces keeps the plane visible from below.
            meshVisual3D.GetGeometryModel3D().BackMaterial = material;
            var builder = new TheModelBuilder(name, Arch, ModelTypes.WirePlane);
            var planeVisual = new WirePlaneArcadVisual3D(0, builder.TheModel, GalronexViewPort, Model3DHelper.VisualToModel3DGroup(meshVisual3D))
            {
                Content = meshVisual3D.Content,
                Location = location,
                Size = size,
                Transform = OriginalTransform3D2,
                Material = material,
            };
            // The manipulator's target is the plane's own transform, so dragging it moves the
            // plane.
            var manipulator = new CombinedManipulator(planeVisual.Content, true, true, true, true, true, true,1)
            {
                TargetTransform = planeVisual.Transform,
                Diameter = 50,
                InnerDiameter = 48,
            };
            manipulator.translateXManipulator.Length = 30;
            manipulator.translateYManipulator.Length = 30;
            manipulator.translateZManipulator.Length = 40;
            manipulator.translateXManipulator.Diameter = 1;
            manipulator.translateYManipulator.Diameter = 1;
            manipulator.translateZManipulator.Diameter = 1;
            manipulator.translateZManipulator.Color = manipulatorZColor;
            manipulator.translateYManipulator.Color = manipulatorYColor;
            manipulator.rotateXManipulator.Material =
                MaterialHelper.CreateMaterial(new SolidColorBrush(manipulatorYColor), 0);
            // Rotation about Y is switched off, while rotation about Z is allowed.
            manipulator.CanRotateY = false;
            manipulator.CanRotateZ = true;
            // Position and pivot both use the plane's original center, so rotations turn about the
            // middle of the plane.
            manipulator.Position = planeVisual.OriginalCenter;
            manipulator.Bind(planeVisual);
            manipulator.Pivot = planeVisual.OriginalCenter;
            MyContainer.Children.Add(manipulator);
            // Hooks the transform event that makes the wire and its points follow the plane.
            SetManipulator(manipulator);
            MainViewModel.AddGalronexVisual(builder.AddVisualGetFinalTheModel(planeVisual));
            // Plane is assigned last; RefreshWire and the plane-move handler read it.
            Plane = planeVisual;
        }

        public Arches Arch { get; set; }

        /// <summary>
        /// While selected, each pick with a hit point adds a pair: the picked point as a left point
        /// and its X mirror as the matching right point, sharing Y and Z. Picks without a point add
        /// nothing.
        /// </summary>
        public override void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            base.GalronexViewPort_VisualSelected(sender, e);
            if (IsSelected)
            {
                if (e.Point != null)
                {
                    var newPoint = e.Point.Value;
                    // Mirrors X through the center. For example, with Center.X 2 and a pick at X
                    // -5: 2 − (−5) = 7, then 7 + 2 = 9. With Center.X 0, X simply becomes −X.
                    newPoint.X = Center.X - e.Point.Value.X;
                    newPoint.X = newPoint.X + Center.X;
                    var leftManipulator =
                    new WireManipulatorVisual3D(e.Point.Value, ManipulatorType.Left, this);
                    var rightManipulator = new WireManipulatorVisual3D(newPoint, ManipulatorType.Right, this);
                    leftManipulator.PartnerManipulator = rightManipulator;
                    rightManipulator.PartnerManipulator = leftManipulator;
                    Manipulators.Add(leftManipulator);
                    LeftManipulators.Add(leftManipulator);
                    Manipulators.Add(rightManipulator);
                    RightManipulators.Add(rightManipulator);
                    leftManipulator.Transformed += ChildManipulator_Transformed;
                    // Until three left points exist this redraw does nothing, because RefreshWire
                    // returns early.
                    RefreshWire();
                }
            }
        }

        private void ChildManipulator_Transformed(object sender, EventArgs e)
        {
            RefreshWire();
        }

        /// <summary>
        /// With fewer than three left points it returns and any earlier tube stays. The path is the
        /// left points in order followed by the right points in reverse, so it runs out along one
        /// side and back along the other: left L1, L2, L3 with right R1, R2, R3 give L1, L2, L3,
        /// R3, R2, R1. A new CurveDrawer is created each time and the old tube is removed before
        /// the new one is drawn.
        /// </summary>
        public void RefreshWire()
        {
            if(LeftManipulators.Count < 3)
                return;
            Drawer = new CurveDrawer(GalronexViewPort, Plane, MainWindow);
            var points = new List<Point>();
            points.AddRange(LeftManipulators.Select(p => new Point(p.OriginalTransformCenter.X,p.OriginalTransformCenter.Z)));
            var rightRefined = RightManipulators.Select(p => new Point(p.OriginalTransformCenter.X,p.OriginalTransformCenter.Z)).ToList();
            var mChangeable = new List<Point>();
            for (int index = rightRefined.Count - 1; index >= 0; index--)
            {
                mChangeable.Add(rightRefined[index]);
            }

         
            points.AddRange(mChangeable);
            ArcadViewPort.RemoveIfExist(Tube);
            Tube = Drawer.Draw(points);
            // Gives the tube a link back to this wire.
            Tube.Wire = this;
        }

        public ArchWireVisual3D Tube { get; set; }
        public CurveDrawer Drawer { get; set; }

        /// <summary>
        /// Each call adds another subscription, so setting the same manipulator twice runs the
        /// handler twice per move.
        /// </summary>
        public void SetManipulator(CombinedManipulator manipulator)
        {
            Manipulator = manipulator;
            manipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
        }

        /// <summary>
        /// The wire gets its original transform followed by the plane's. Each control point gets
        /// the plane's transform followed by its own original one, the opposite order. Clones are
        /// combined, so the results never hold the plane's own transform object.
        /// </summary>
        public void Manipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            Transform = Transform3DHelper.CombineTransform(OriginalTransform3D, Plane.Transform.Clone());
            foreach (var manipulator in Manipulators)
            {
                manipulator.Transform = Transform3DHelper.CombineTransform(Plane.Transform.Clone(), manipulator.OriginalTransform3D.Clone());
            }
            // Brackets marked FixedToWire follow the plane only while the viewport's
            // move-with-teeth option is on.
            if (ArcadViewPort.MovePlaneWithTooths)
            {
                foreach (var bracket in ArchBrackets.Where(p => p.FixedToWire))
                {
                    bracket.TransformBracketToPlane();
                }
            }

            RefreshWire();
        }

        public void PaintManipulators()
        {
            foreach (var wireManipulatorVisual3D in Manipulators)
            {
                wireManipulatorVisual3D.Paint();
            }
        }

        public List<WireManipulatorVisual3D> Manipulators { get; set; }

        /// <summary>
        /// The tooth transform argument is ignored; the wire's own transform is returned.
        /// </summary>
        public override Transform3D GetFinalTransform3D(Transform3D toothTransform = null)
        {
            return Transform;
        }

        /// <summary>
        /// Removes the four toggle handlers added in the constructor and takes the tube off the
        /// viewport.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            ArcadViewPort.WirePlaneEditMode.Checked -= WirePlaneEditMode_Checked;
            ArcadViewPort.WirePlaneEditMode.Unchecked -= WirePlaneEditMode_Unchecked;
            ArcadViewPort.ShowWire.Checked -= ShowWireOnChecked;
            ArcadViewPort.ShowWire.Unchecked -= ShowWire_Unchecked;
            ArcadViewPort.RemoveIfExist(Tube);
        }

        /// <summary>
        /// Saves the plane matrix and each control point's original center. The point sequences are
        /// lazy LINQ queries, read only when the revision is enumerated or serialized.
        /// </summary>
        public CloudItemRevision GetCloudRevision()
        {
            return new CloudItemRevision
                {
                    ObjectID = "Wire" + ParentTheModel.Arch,
                    Revision = new CloudWireRevision()
                    {
                        PlaneTransform3D = Plane.Transform.Value,
                        LeftManipulators = LeftManipulators.Select(p => p.OriginalTransformCenter),
                        RightManipulators = RightManipulators.Select(p => p.OriginalTransformCenter),
                    }
                };
        }

        /// <summary>
        /// Accepts either a CloudWireRevision or an object whose ToString gives its JSON. Only the
        /// plane transform is applied; control points and tube are left as they are, and Plane must
        /// already exist.
        /// </summary>
        public void LoadCloudRevision(object revision, string objectId = null)
        {
            try
            {
                CloudWireRevision revisionObject = null;
                if (revision is CloudWireRevision)
                {
                    revisionObject = (CloudWireRevision) revision;
                }
                else
                {
                    revisionObject = JsonConvert.DeserializeObject<CloudWireRevision>(revision.ToString());
                }
               
                if (revisionObject != null)
                {
                    Plane.Transform = new MatrixTransform3D(revisionObject.PlaneTransform3D);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Resets only the plane to identity; control points and tube are not touched here.
        /// </summary>
        public void RemoveCloudRevision()
        {
            Plane.Transform = Transform3D.Identity;
        }

        public override bool ShouldBeOnScreen
        {
            get { return base.ShouldBeOnScreen; }
        }

        /// <summary>
        /// Builds the same pairs as LoadManipulatorsFromArchWireData, but from a revision object or
        /// its JSON text. A JSON "null" yields a null revision, which fails at the first ToList.
        /// </summary>
        public void LoadManipulatorsFromCloud(object revision)
        {
            CloudWireRevision revisionObject = null;
            if (revision is CloudWireRevision)
            {
                revisionObject = (CloudWireRevision)revision;
            }
            else
            {
                revisionObject = JsonConvert.DeserializeObject<CloudWireRevision>(revision.ToString());
            }
            // As with wire data, points pair by index and the right list must be at least as long
            // as the left.
            var leftPoints = revisionObject.LeftManipulators.ToList();
            var rightPoints = revisionObject.RightManipulators.ToList();
            for (int i = 0; i < leftPoints.Count; i++)
            {
                var leftManipulator = new WireManipulatorVisual3D(leftPoints[i], ManipulatorType.Left, this);
                var rightManipulator = new WireManipulatorVisual3D(rightPoints[i], ManipulatorType.Right, this);
                leftManipulator.PartnerManipulator = rightManipulator;
                leftManipulator.Transform = new MatrixTransform3D(revisionObject.PlaneTransform3D);
                rightManipulator.PartnerManipulator = leftManipulator;
                rightManipulator.Transform = new MatrixTransform3D(revisionObject.PlaneTransform3D);
                LeftManipulators.Add(leftManipulator);
                RightManipulators.Add(rightManipulator);
                Manipulators.Add(leftManipulator);
                Manipulators.Add(rightManipulator);
                leftManipulator.Transformed += ChildManipulator_Transformed;
            }
            // Set before CreatePlane so the new plane starts at the saved matrix.
            OriginalTransform3D2 = new MatrixTransform3D(revisionObject.PlaneTransform3D);
            CreatePlane(Arch + "Plane", Arch == Arches.Upper ? Colors.Orange : Colors.Blue, Arch == Arches.Upper ? Colors.Green : Colors.Pink);
            RefreshWire();
            Transform = new MatrixTransform3D(revisionObject.PlaneTransform3D);
        }
    }
}
