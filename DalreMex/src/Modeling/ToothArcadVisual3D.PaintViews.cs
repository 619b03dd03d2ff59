/*
 * Draws and measures one tooth in the main viewport and in the front, side and occlusal views.
 * Paint picks the tooth's material from selection, hover and the movement-threshold check in
 * GetThresholdValue, or puts an occlusion texture on the tooth when occlussogram mode applies.
 * Other methods rebuild helper geometry (orientation spheres, symmetry slabs, axis manipulator)
 * and aim the three view cameras along the tooth's axis frame. They also write overbite, overjet,
 * inter-incisal angle and bracket-angle readouts into MainWindow text blocks. The overbite and
 * overjet figures come from OBOJMeasurementData, which is cached on the tooth and reused until it
 * is reset.
 */
using GarroLix.Tools;
using DalreMex.Extensions;
using DalreMex.Tools;
using DalreMex.ViewModel;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using GarroTor;
using GarroTor.Portals;
using System.IO;
using Newtonsoft.Json;
using GarroLix;
using System.Runtime;
using System.Windows.Threading;
using DigitalRune.Geometry;
using System.Windows.Controls;
using DalreMex.Controls;
using Text3D;
using Vector = System.Windows.Vector;
using DigitalRune.Mathematics.Algebra;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D,IWireScrollable,ISuperImposable, ICloudSaveable
    {
        /// <summary>
        /// Holds the slab mesh built by ShowSymetry, so that the next call can remove it from
        /// MyContainer before building a new one.
        /// </summary>
        private ModelVisual3D SimetryPlane { get; set; }

        /// <summary>
        /// Order of the tooth within its quadrant; IsRightSideOf compares these values to rank two
        /// teeth of the same quadrant.
        /// </summary>
        public int ToothIdIndex { get; set; }

        public int ADAToothIdIndex { get; set; }

        /// <summary>
        /// Compared with four fixed IDs to pair opposing teeth for overbite and overjet, and used
        /// to look up this tooth's entry in the portal movement thresholds.
        /// </summary>
        public string ToothId { get; set; }

        public IDictionary<int, Matrix3D> AxisTransformations { get; set; }

        #region ScreenShotsMethods
        /// <summary>
        /// Paint Orientation Points
        /// Also Remove the previous ones
        /// </summary>
        public void PaintOrientationPoints()
        {
            // Takes the spheres from the previous call out of the viewport first; without this,
            // each call would leave another set of spheres behind.
            foreach (var pVisual in OrientationPointVisuals)
            {
                var childVisual = ArcadViewPort.CuttingPlaneChildrens.FirstOrDefault(p => p.Equals(pVisual));
                if (childVisual != null)
                {
                    this.ArcadViewPort.CuttingPlaneChildrens.Remove(childVisual);
                }
            }

            OrientationPointVisuals.Clear();

            // Sorting by Index makes the visual list follow the points' Index order, not their
            // storage order.
            var pointsOrdered = OrientationPoints.OrderBy(p => p.Index);
            foreach (var point in pointsOrdered)
            {
                var meshBuilder = new HelixToolkit.Wpf.MeshBuilder();
                // Sphere of radius 0.1 at the point, built from 20 by 10 segments.
                meshBuilder.AddEllipsoid(point.Point, 0.1, 0.1, 0.1, 20, 10);
                var pointVisual = meshBuilder.ToModelVisual3D(Materials.Blue);
                OrientationPointVisuals.Add(pointVisual);
            }

            foreach (var pVisual in OrientationPointVisuals)
            {
                this.ArcadViewPort.CuttingPlaneChildrens.Add(pVisual);
            }
        }

        public void ShowAxisManipulator()
        {
            // The check keeps the manipulator from being added to the container a second time when
            // this is called again.
            if (!MyContainer.Children.Contains(this.AxisToothVisual.Manipulator))
            {
                MyContainer.Children.Add(this.AxisToothVisual.Manipulator);
            }
        }

        /// <summary>
        /// Shows this tooth (selected itself, or through its bracket, attachment or pontic) in the front, side and
        /// occlusal views. Each view holds the one clipping group (MainWindow.xaml) FaceToothMovement fills.
        /// </summary>
        public void Show3Views()
        {
            FaceToothMovement();
        }

        public void UpdateOclussogramInThreeView()
        {
            // Does nothing while the occlusal view is collapsed, so no texture is loaded for a
            // hidden view.
            if (this.MainWindow.OclussalViewViewPort.Visibility == Visibility.Collapsed)
                return;

            // The texture is read from an Images folder beside the running assembly and is
            // reloaded on every call.
            var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var filePath = Path.Combine(folder, "Images/OcclussionTexture.png");

            var brush = new ImageBrush();

            brush.ImageSource = new BitmapImage(new Uri($"{filePath}", UriKind.Absolute));
            DiffuseMaterial material = new DiffuseMaterial(brush);

            brush.ViewportUnits = BrushMappingMode.Absolute;

            // Assumes that the occlusal viewport holds a clipping group; First throws when it has
            // none.
            var window = this.MainWindow.OclussalViewViewPort.Children.OfType<CuttingPlaneGroup>().First();

            // The explicit cast in the loop requires every child of the group to be a
            // WindowedVisual, or an InvalidCastException is thrown.
            foreach (WindowedVisual child in window.Children)
            {
                var visual = child.ArcadVisual3D as ToothArcadVisual3D;
                if (visual != null)
                {
                    // DrawOcclussogram writes occlusion texture coordinates into the tooth's own
                    // geometry, and the next two lines copy them onto the windowed copy.
                    visual.DrawOcclussogram(null);

                    (child as ModelVisual3D).Content.ToGeometryModel3D().Material = material;
                    ((child as ModelVisual3D).Content.ToGeometryModel3D().Geometry as MeshGeometry3D).TextureCoordinates = visual.Geometry.TextureCoordinates;

                    // Runs only after the copy, so the windowed copy keeps the occlusion mapping
                    // while the tooth returns to its normal texture for the main view.
                    visual.Geometry.TextureCoordinates =  new PointCollection(visual.ToothNormalTexture);

                    visual.Paint();
                }
            }
        }

        public void UpdateOverbiteOverjet(bool updateMeasurementPoints=false)
        {
            // updateMeasurementPoints: R: Reset measurements data
            if (!(this.MainWindow.SideViewViewPort.Visibility == Visibility.Visible && (ToothId == "UR1" || ToothId == "UL1" || ToothId == "LL1" || ToothId == "LR1")))
            {
                this.MainWindow.OverbiteTb.Visibility = this.MainWindow.OverjetTb.Visibility = this.MainWindow.InterIncisalAngleTb.Visibility = Visibility.Collapsed;
                return;
            }

            // For a portal whose name contains this text, with no role or the Doctor role, the
            // method stops after the visibility check, so the blocks are neither shown nor
            // updated.
            if (App.Portal.Contains("evdano") && (App.UserRole == null || App.UserRole == "Doctor"))
                return;

            this.MainWindow.OverbiteTb.Visibility = Visibility.Visible;
            this.MainWindow.OverjetTb.Visibility = Visibility.Visible;
            this.MainWindow.InterIncisalAngleTb.Visibility = Visibility.Visible;

            // When updateMeasurementPoints is true, the cached measurement points are thrown away
            // and picked again from the current meshes.
            this.CalculateOverbiteOverjet(updateMeasurementPoints);
        }

        /// <summary>
        /// The selected tooth is paired with its opposite: UR1 with LR1 and UL1 with LL1, so either
        /// tooth of a pair gives the same two teeth.
        /// </summary>
        private void CalculateOverbiteOverjet(bool updateMeasurementPoints)
        {
            // Selected tooth
            ToothArcadVisual3D upperTooth = (ToothId == "UR1" || ToothId == "UL1") ? this : (ToothId == "LR1") ? this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().FirstOrDefault(p => p.ToothId == "UR1") : (ToothId == "LL1") ? this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().FirstOrDefault(p => p.ToothId == "UL1") : null;
            ToothArcadVisual3D lowerTooth = (ToothId == "LR1" || ToothId == "LL1") ? this : (ToothId == "UR1") ? this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().FirstOrDefault(p => p.ToothId == "LR1") : (ToothId == "UL1") ? this.MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().FirstOrDefault(p => p.ToothId == "LL1") : null;

            // Nothing is updated when the opposing tooth is not found among AllVisuals, so the
            // text blocks keep their previous values.
            if (upperTooth == null || lowerTooth == null)
                return;

            // The extreme vertices are found in world space and then mapped back to each tooth's
            // local space. Later calls transform them again with the current transforms, so the
            // same vertices follow the teeth as they move.
            if (this.OBOJMeasurementData == null || updateMeasurementPoints)
            {
                this.OBOJMeasurementData = new OBOJMeasurementData();
                this.OBOJMeasurementData.UpperIncisal = lowerTooth.Transform.Inverse.Transform(lowerTooth.Geometry.Positions.Select(p => lowerTooth.Transform.Transform(p)).OrderByDescending(p => p.Y).First());
                this.OBOJMeasurementData.LowerIncisal = upperTooth.Transform.Inverse.Transform(upperTooth.Geometry.Positions.Select(p => upperTooth.Transform.Transform(p)).OrderBy(p => p.Y).First());
                this.OBOJMeasurementData.UpperEdge = upperTooth.Transform.Inverse.Transform(upperTooth.Geometry.Positions.Select(p => upperTooth.Transform.Transform(p)).OrderByDescending(p => p.Z).First());
                this.OBOJMeasurementData.LowerEdge = lowerTooth.Transform.Inverse.Transform(lowerTooth.Geometry.Positions.Select(p => lowerTooth.Transform.Transform(p)).OrderByDescending(p => p.Z).First());
            }

            // Overbite is the Y gap between the two stored vertical extremes. For example, world Y
            // values of 2.5 and 0.5 give the readout "OB: 2.00" with fixed-point formatting.
            var obOb = lowerTooth.Transform.Transform(this.OBOJMeasurementData.UpperIncisal).Y - upperTooth.Transform.Transform(this.OBOJMeasurementData.LowerIncisal).Y;
            this.MainWindow.OverbiteTb.Text = "OB: " + obOb.ToString("F");

            // Overjet is the Z gap between the most forward vertices of the upper and lower tooth.
            var ojOj = upperTooth.Transform.Transform(this.OBOJMeasurementData.UpperEdge).Z - lowerTooth.Transform.Transform(this.OBOJMeasurementData.LowerEdge).Z;
            this.MainWindow.OverjetTb.Text = "OJ: " + ojOj.ToString("F");

            var upperVector = upperTooth.GetInAxis(upperTooth.Transform);
            var lowerVector = lowerTooth.GetInAxis(lowerTooth.Transform);

            // Only the Z and Y parts of each axis are used, so the angle is measured in the
            // side-view plane.
            var v2 = new Vector(upperVector.Z, upperVector.Y);
            var angle = Vector.AngleBetween(new Vector(lowerVector.Z, lowerVector.Y), v2);

            // AngleBetween returns a signed angle in degrees; an angle of 20 between the projected
            // axes gives 180 - 40 = 140°.
            this.MainWindow.InterIncisalAngleTb.Text = (180 - (angle * 2)).ToString("F") + "°";
        }

        /// <summary>
        /// Returns false whenever the two teeth lie in different arches.
        /// </summary>
        public bool IsRightSideOf(ToothArcadVisual3D tooth)
        {
            if (this.ParentTheModel.Arch != tooth.ParentTheModel.Arch)
                return false;

            if (this.ToothQuadrant == tooth.ToothQuadrant)
            {
                // Within the Right quadrant a smaller index ranks as the right side, and within
                // the Left quadrant a larger index does. For example, right-quadrant indexes 2 and
                // 5 give true for the tooth with index 2.
                if (this.ToothQuadrant == Quadrant.Right)
                {
                    if (this.ToothIdIndex < tooth.ToothIdIndex)
                        return true;
                }
                else
                {
                    if (this.ToothIdIndex > tooth.ToothIdIndex)
                        return true;
                }
            }
            else if (this.ToothQuadrant == Quadrant.Left)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each direction is a unit axis in the tooth's local frame, turned into world space by the
        /// axis visual's final transform, so the views follow the tooth's orientation.
        /// </summary>
        public void ChangeCamera3Views()
        {
            // The front camera changes only for a Left or Right quadrant; for any other quadrant
            // it keeps its current direction.
            if (this.ToothQuadrant == Quadrant.Left)
            {
                CameraHelper.ChangeDirection(this.MainWindow.FrontViewViewPort.Camera, this.AxisToothVisual.GetFinalTransform3D().Transform(new Vector3D(-1, 0, 0)), new Vector3D(0, 1, 0), 0, 600, this.MainWindow.FrontViewViewPort.Viewport, NotTransformedCenter);
            }

            if (this.ToothQuadrant == Quadrant.Right)
            {
                CameraHelper.ChangeDirection(this.MainWindow.FrontViewViewPort.Camera, this.AxisToothVisual.GetFinalTransform3D().Transform(new Vector3D(1, 0, 0)), new Vector3D(0, 1, 0), 0, 600, this.MainWindow.FrontViewViewPort.Viewport, NotTransformedCenter);
            }

            if (this.ParentTheModel.Arch == Arches.Upper)
            {
                CameraHelper.ChangeDirection(this.MainWindow.SideViewViewPort.Camera, this.AxisToothVisual.GetFinalTransform3D().Transform(new Vector3D(0, 0, -1)), new Vector3D(0, 1, 0), 0, 600, this.MainWindow.SideViewViewPort.Viewport, NotTransformedCenter);
                CameraHelper.ChangeDirection(this.MainWindow.OclussalViewViewPort.Camera, this.AxisToothVisual.GetFinalTransform3D().Transform(new Vector3D(0, 1, 0)), new Vector3D(0, 0, 1), 0, 600, this.MainWindow.OclussalViewViewPort.Viewport, NotTransformedCenter);
            }

            if (this.ParentTheModel.Arch == Arches.Lower)
            {
                CameraHelper.ChangeDirection(this.MainWindow.SideViewViewPort.Camera, this.AxisToothVisual.GetFinalTransform3D().Transform(new Vector3D(0, 0, 1)), new Vector3D(0, 1, 0), 0, 600, this.MainWindow.SideViewViewPort.Viewport, NotTransformedCenter);
                // For the lower arch the occlusal camera looks along local -Y, with an up vector
                // tilted slightly off -Z.
                CameraHelper.ChangeDirection(this.MainWindow.OclussalViewViewPort.Camera, this.AxisToothVisual.GetFinalTransform3D().Transform(new Vector3D(0, -1, 0)), new Vector3D(-0.01, 0, -0.99), 0, 600, this.MainWindow.OclussalViewViewPort.Viewport, NotTransformedCenter);
            }
        }

        /// <summary>
        /// Show Symetry Plane
        /// </summary>
        public void ShowSymetry()
        {
            // Removes the slabs from the previous call first, so that turning the option off or
            // deselecting the tooth leaves no slab behind.
            if (SimetryPlane != null && MyContainer.Children.Contains(SimetryPlane))
            {
                MyContainer.Children.Remove(this.SimetryPlane);
            }

            if (this.ArcadViewPort.ShowToothSymmetry && this.IsSelected)
            {
                // The slab is centred in X and Z on the first base visual of the same arch; First
                // throws when that arch has no base visual.
                var center = this.AllVisuals.OfType<BaseArcadVisual3D>().First(p => p.ParentTheModel.Arch == ParentTheModel.Arch).Center;

                if (ParentTheModel.Arch == Arches.Lower)
                {
                    center = this.AllVisuals.OfType<BaseArcadVisual3D>().First(p => p.ParentTheModel.Arch == Arches.Lower).Center;
                }

                var builder = new MeshBuilder();

                // Thin slab, 100 by 100 wide and 0.1 thick, at the tooth's height.
                builder.AddBox(new Point3D(center.X, this.ToothHeight, center.Z), 100, 0.1, 100);

                // A second slab is added at the gingival height only when that height is finite.
                if(!Double.IsInfinity(this.ToothGingivalHeight))
                    builder.AddBox(new Point3D(center.X, this.ToothGingivalHeight, center.Z), 100, 0.1, 100);

                MaterialGroup materialGroup = new MaterialGroup();
                // Blue with alpha 60 out of 255, so the slabs are mostly see-through.
                materialGroup.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(Convert.ToByte(60), Convert.ToByte(0), Convert.ToByte(0), Convert.ToByte(255)))));


                this.SimetryPlane = builder.ToModelVisual3D(materialGroup);

                MyContainer.Children.Add(this.SimetryPlane);
            }
        }

        public void UpdateSelectedText()
        {
            // Writes the readout only when a bracket, its wing points and the tooth axis all
            // exist; otherwise the previous text stays.
            if (MyBracket != null && AxisToothVisual != null && MyBracket.BracketPoints != null)
            {
                // The line through the two bracket wing points is compared with the tooth's local
                // -Z axis. Both are projected onto X and Y, and the angle is shown in degrees with
                // one decimal.
                var bracketVector = MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.WingPoint1) - MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.WingPoint2);
                bracketVector.Normalize();

                var toothVector = AxisToothVisual.Transform.Transform(new Vector3D(0, 0, -1));
                toothVector.Normalize();

                var v1 = new Vector(bracketVector.X, bracketVector.Y);
                var v2 = new Vector(toothVector.X, toothVector.Y);

                this.MainWindow.SelectedDetailsTb.Text = $"Marginal Ridge: {Vector.AngleBetween(v1, v2).ToString("F1")} degrees";
            }
        }

        private void SetAxis(Vector3D vector)
        {
            // The vector argument is not read; the axis is shown only in axis mode and only when
            // it does not exist yet.
            if (this.ArcadViewPort.ToothAxisMode && AxisToothVisual == null)
            {
                ShowToothAxis();
            }
        }
        #endregion ScreenShotsMethods
        /// <summary>
        /// Visual Paint
        /// </summary>
        public sealed override void Paint()
        {
            // Off-screen teeth are skipped entirely, so their material and texture stay as they
            // were.
            if(!ShouldBeOnScreen)
                return;

            // The normal material path runs unless occlussogram mode is on and the tooth is not
            // selected. The model section must also lie outside the open range between
            // PreTreatment and PlannedTreatment.
            if (!this.ArcadViewPort.Occlussogram || this.IsSelected || (MainViewModel.ModelStatus.Section > ModelSections.PreTreatment && MainViewModel.ModelStatus.Section < ModelSections.PlannedTreatment))
            {
                DrawTexture();

                // In aligner mode outside edit mode, and outside that portal, the plain tooth
                // material is used whatever the selection, hover or threshold state.
                if (!MainWindow.edit_mode && !App.Portal.Contains("evdano") && MainWindow.Aligner)
                {
                    this.Material = this.MainViewModel.ToothMaterial;
                }
                else if (IsSelected)
                {
                    if(MainWindow.showSuggestions.IsChecked)
                    {
                        // Selection outranks hover; a Normal threshold keeps the selected
                        // material, while Low, Medium and High use the hover yellow, orange and
                        // red materials.
                        switch (GetThresholdValue().Item1)
                        {
                            case ThreholdValue.Normal:
                                Material = MainViewModel.ToothSelectedMaterial;
                                break;
                            case ThreholdValue.Low:
                                Material = MainViewModel.ToothHoverYellowMaterial;
                                break;
                            case ThreholdValue.Medium:
                                Material = MainViewModel.ToothHoverOrangeMaterial;
                                break;
                            case ThreholdValue.High:
                                Material = MainViewModel.ToothHoverRedMaterial;
                                break;
                        }
                    }
                    else
                    {
                        Material = MainViewModel.ToothSelectedMaterial;
                    }
                }
                else if (IsHover)
                {
                    if (MainWindow.showSuggestions.IsChecked)
                    {
                        switch (GetThresholdValue().Item1)
                        {
                            case ThreholdValue.Normal:
                                Material = MainViewModel.ToothHoverMaterial;
                                break;
                            case ThreholdValue.Low:
                                Material = MainViewModel.ToothHoverYellowMaterial;
                                break;
                            case ThreholdValue.Medium:
                                Material = MainViewModel.ToothHoverOrangeMaterial;
                                break;
                            case ThreholdValue.High:
                                Material = MainViewModel.ToothHoverRedMaterial;
                                break;
                        }
                    }
                    else
                    {
                        Material = MainViewModel.ToothHoverMaterial;
                    }
                }
                else
                {
                    if (MainWindow.showSuggestions.IsChecked)
                    {
                        switch (GetThresholdValue().Item1)
                        {
                            case ThreholdValue.Normal:
                                Material = MainViewModel.ToothMaterial;
                                break;
                            case ThreholdValue.Low:
                                Material = MainViewModel.ToothYellowMaterial;
                                break;
                            case ThreholdValue.Medium:
                                Material = MainViewModel.ToothOrangeMaterial;
                                break;
                            case ThreholdValue.High:
                                Material = MainViewModel.ToothRedMaterial;
                                break;
                        }
                    }
                    else
                    {
                        if (ToothId == "")
                        {
                            Material = MainViewModel.ToothRedMaterial;
                        }
                        else
                        {
                            Material = MainViewModel.ToothMaterial;
                        }
                    }
                }

                // The material chosen above is applied by the base Paint.
                base.Paint();
            }
            else
            {
                // Occlusion coordinates are looked up against intersecting teeth of the opposite
                // arch; when there are none, the base Paint runs with the material as it was.
                PointCollection textureCoordinates = GetExistingOcclussogram(GetIntersectingOpositArchVisual3Ds());
                if (textureCoordinates.Count > 0)
                {
                    var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    var filePath = Path.Combine(folder, "Images/OcclussionTexture.png");

                    var brush = new ImageBrush();

                    brush.ImageSource = new BitmapImage(new Uri($"{filePath}", UriKind.Absolute));
                    DiffuseMaterial material = new DiffuseMaterial(brush);

                    brush.ViewportUnits = BrushMappingMode.Absolute;

                    (this as ModelVisual3D).Content.ToGeometryModel3D().Material = material;
                    this.Geometry.TextureCoordinates = textureCoordinates;

                    // On hover, a layer of the tooth's colour at 0.50 opacity is drawn over the
                    // occlusion texture, so hovering stays visible.
                    if (this.IsHover)
                    {
                        MaterialGroup materialGroup = new MaterialGroup();
                        materialGroup.Children.Add(material);
                        materialGroup.Children.Add(MaterialHelper.CreateMaterial(this.Color, 0.50));

                        (this as ModelVisual3D).Content.ToGeometryModel3D().Material = materialGroup;
                    }
                }
                else
                {
                    base.Paint();
                }
            }
        }

        /// <summary>
        /// Returns Normal with no action when the portal has no thresholds or has no entry for this
        /// ToothId.
        /// </summary>
        private Tuple<ThreholdValue, ThresholdAction> GetThresholdValue()
        {
            var thresholds = this.MainWindow._portalConfig.MovementThresholds;
            if (thresholds == null)
            {
                return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
            }

            // The tooth's movements are computed once and reused for every action of the tooth.
            var toothMovements = GetToothMovements(null, null);

            var toothThreshold = thresholds.FirstOrDefault(p => p.ToothId == ToothId);
            if (toothThreshold == null)
            {
                return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
            }

            var thresholdValue = ThreholdValue.Normal;
            ThresholdAction thresholdAction = null;

            foreach (var action in toothThreshold.Actions)
            {
                var actionThreshold = GetThresholdForAction(action, toothMovements);
                // Keeps the highest level, compared by the enum's order. At a level above Normal,
                // a tie replaces the stored action when the new one has a non-empty first
                // attachment list.
                if (actionThreshold.Item1 > thresholdValue
                    || (actionThreshold.Item1 > ThreholdValue.Normal && actionThreshold.Item1 == thresholdValue && actionThreshold.Item2 != null
                        && actionThreshold.Item2.Attachments != null && actionThreshold.Item2.Attachments.Count > 0 && actionThreshold.Item2.Attachments[0].Count > 0))
                {
                    thresholdValue = actionThreshold.Item1;

                    // The action is stored only when it carries attachments. For example, Low
                    // without attachments and then Medium with attachments return Medium with that
                    // Medium action.
                    if (actionThreshold.Item2.Attachments != null && actionThreshold.Item2.Attachments.Count > 0 && actionThreshold.Item2.Attachments[0].Count > 0)
                    {
                        thresholdAction = actionThreshold.Item2;
                    }
                }
            }

            return new Tuple<ThreholdValue, ThresholdAction>(thresholdValue, thresholdAction);
        }
    }
}
