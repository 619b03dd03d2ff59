/*
 * Builds the occlusogram for one tooth and moves it from setup commands. To build the occlusogram,
 * the tooth's vertices are carried into the opposing arch's space, rays are cast at the
 * intersecting opposing teeth, and each signed gap is written as a texture coordinate on an
 * occlusion texture. Tooth movement turns a TransformationOption into a translation or rotation
 * about the tooth's root axis, then refreshes the bracket, attachments, aligners and tables.
 * SimulatePost and SimulatePre bracket that work so transforms are computed in post-treatment
 * mode. GetToothMovementsSimple measures an aligner section's movement against the axis as text,
 * which GetDataMovement parses back into numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using System.Reflection;
using GarroLix.Tools;
using System.Windows.Controls.Primitives;
using Visibility = System.Windows.Visibility;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using GradientStop = System.Windows.Media.GradientStop;
using Path = System.IO.Path;
using Image = System.Windows.Controls.Image;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Point = System.Windows.Point;
using GarroTor;
using GarroLix.Modeling;
using DalreMex.Aligners;
using DalreMex.Extensions;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        /// <summary>
        /// Gets the occlusogram from GetExistingOcclussogram when it returns points, otherwise
        /// ray-casts, then stores the coordinates with the transforms that produced them in
        /// Intersections. When null, the intersecting visuals are taken from the opposite arch.
        /// </summary>
        public void DrawOcclussogram(IEnumerable<ToothGalronexVisual3D> intersections = null)
        {
            // Keeps the mesh's first texture coordinates the first time through, because they are
            // replaced with occlusion coordinates further down.
            if (ToothNormalTexture == null)
                ToothNormalTexture = Geometry.TextureCoordinates.ToList();

            // The per-triangle loop overwrites this value unless the reuse path below returns
            // first, in which case the 0.05 increment is kept.
            DistancePoint = DistancePoint + 0.05;
            new MeshBuilder(); if (intersections == null)
                intersections = GetIntersectingOpositArchVisual3Ds().ToList();

            // The texture is loaded from the Images folder next to the executing assembly. Each
            // texture coordinate's U value selects a column of this image, and so a colour.
            var brush = new ImageBrush
            {
                ImageSource = new BitmapImage(new Uri(
                      Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/OcclussionTexture.png")
                                , UriKind.Absolute))
            };
            var mat = new DiffuseMaterial(brush);
            brush.ViewportUnits = BrushMappingMode.Absolute;
            Content.ToGeometryModel3D().Material = mat;

            // When the earlier result can be reused, only the texture coordinates are swapped in
            // and no ray casting is done.
            var existingPoints = GetExistingOcclussogram(intersections);
            if (existingPoints.Count > 0)
            {
                Geometry.TextureCoordinates = existingPoints;
                return;
            }

            // Temporary parent that puts the opposing teeth under the opposite arch's transform.
            // Rays can then be cast in that arch's coordinate space.
            var rayVisual = new ModelVisual3D();
            // A lower tooth is measured against the upper model's transform, and an upper tooth
            // against the lower model's.
            var opositTransform = ParentTheModel.Arch == Arches.Lower ? MainViewModel.UpperModel.Transform : MainViewModel.LowerModel.Transform;
            rayVisual.Transform = opositTransform;
            var itemsToSwap = new List<Visual3D>();
            // A WPF Visual3D can have only one parent. Each opposing tooth is therefore detached
            // from its container before it joins rayVisual, and itemsToSwap remembers which ones
            // to put back.
            foreach (var item in intersections)
            {
                if (item.MyContainer.Children.Contains(item))
                {
                    item.MyContainer.Children.Remove(item);
                    itemsToSwap.Add(item);
                }
                rayVisual.Children.Add(item);
            }

            // Each opposing tooth's bounds are measured in the opposite arch's space, so they can
            // be tested against vertices carried into that space.
            var boundsList = new List<Rect3D>();
            foreach (var item in intersections)
            {
                var currentRect = item.FindBounds(opositTransform); ;
                // For a lower tooth the box grows 1 unit upward. For an upper tooth its Y origin
                // moves down 1 unit with the size unchanged.
                if (ParentTheModel.Arch == Arches.Lower)
                    currentRect.SizeY += 1;
                else
                    currentRect.Y -= 1;
                boundsList.Add(currentRect);
            }


            // Keyed by the transformed vertex, so vertices that share a position cost one ray
            // cast, and a cached miss (null) is reused as well.
            var hitTestCach = new Dictionary<Point3D, Viewport3DHelper.HitResult>();
            var opsitArchDirection = GetOpositArchRayVector();
            var counter = 0;
            // Samples the first vertex of each triangle and emits three coordinates for it. For
            // example, 9 positions give indices 0, 3 and 6 and 9 coordinates. With 10 positions
            // the loop still stops after index 6, giving 9.
            for (var index = 0; index < Geometry.Positions.Count - 2; index = index + 3)
            {
                // 100 is the value used for vertices outside every bounds box, or whose ray hits
                // nothing.
                double indexDistance = 100;
                // Local position, then this tooth's transform, then its container's, then the
                // inverse of the opposite arch transform. This places the vertex in rayVisual's
                // space.
                var position = rayVisual.Transform.Inverse.Transform(MyContainer.Transform.Transform(Transform.Transform(Geometry.Positions[index])));
                // With an empty bounds list no vertex passes, so every triangle gets the 100
                // distance.
                if (IsPositionConsideredForOcclussogram(boundsList, position))
                {
                    Viewport3DHelper.HitResult hit = null;
                    if (hitTestCach.ContainsKey(position))
                    {
                        hit = hitTestCach[position];
                    }
                    else
                    {
                        counter++;
                        // The ray starts 100 units away along Y (plus for a lower tooth, minus for
                        // an upper tooth) so it begins outside the opposing crowns. It is cast
                        // along GetOpositArchRayVector.
                        var position2 = position;
                        if (ParentTheModel.Arch == Arches.Lower)
                            position2.Y += 100;
                        else
                            position2.Y -= 100;
                        // Of all hits on rayVisual's children, excluding this tooth, the one with
                        // the smallest absolute distance is used.
                        hit = rayVisual.FindRayHitsFast<Visual3D>(position2, opsitArchDirection, this)

                                                .OrderBy(p => Math.Abs(p.Distance)).FirstOrDefault();
                        hitTestCach[position] = hit;
                    }

                    if (hit != null)
                    {
                        // Euclidean gap from the vertex to the hit point. It is made negative
                        // when, for a lower tooth, the hit lies above the vertex, or, for an upper
                        // tooth, below it.
                        var distanceFromBase = hit.Position.DistanceTo(position);
                        if (ParentTheModel.Arch == Arches.Lower)
                        {
                            if (hit.Position.Y > position.Y) distanceFromBase *= -1;
                        }
                        if (ParentTheModel.Arch == Arches.Upper)
                        {
                            if (hit.Position.Y < position.Y) distanceFromBase *= -1;
                        }
                        indexDistance = distanceFromBase;
                    }
                }
                // GetOcclussionColor turns the signed distance into the U coordinate that is
                // written for this triangle.
                DistancePoint = indexDistance.GetOcclussionColor();
                // All three vertices of the triangle get the same U, so the whole triangle shows
                // one texture column. V goes 0, 1, 0.
                existingPoints.Add(new Point(DistancePoint, 0));
                existingPoints.Add(new Point(DistancePoint, 1));
                existingPoints.Add(new Point(DistancePoint, 0));
            }

            // Detaches the opposing teeth from the temporary parent and returns the ones that were
            // removed to their own containers.
            rayVisual.Children.Clear();
            foreach (ToothGalronexVisual3D visual3D in itemsToSwap)
                visual3D.MyContainer.Children.Add(visual3D);

            Geometry.TextureCoordinates = existingPoints;

            // The tooth's combined container-and-local transform is cloned, and each opposing
            // visual's transform is combined with the opposite arch transform. Both are saved with
            // the coordinates they produced.
            var transform3D = MyContainer.Transform.CombineTransform(Transform);
            Intersections.Add(new Intersection
            {
                Transform3D = transform3D.Clone(),
                TextureCoordinates = existingPoints,
                OpositVisualTransformation = intersections
                .Select(p => new VisualTransformation()
                {
                    GalronexVisual3D = p,
                    Transform3D = rayVisual.Transform.CombineTransform(p.Transform)
                }).ToList()
            });
        }

        /// <summary>
        /// Returns the stored distance for a vertex index under a given global transform. It
        /// returns null when no stored entry has that exact matrix or when the entry lacks the
        /// index.
        /// </summary>
        private double? GetExistingOcclussionDistance(Matrix3D globalTransform, int index)
        {
            // Matrix3D equality compares every element, so a transform that differs by any amount
            // finds no entry.
            var intersection = StoredOcclussionPoint.FirstOrDefault(p => p.Transform3D == globalTransform);
            if (intersection != null)
            {
                if (intersection.Data.ContainsKey(index))
                    return intersection.Data[index];
            }

            return null;
        }

        /// <summary>
        /// The occlussogram points with the global transform
        /// </summary>
        public List<StoredOcclussionPoint> StoredOcclussionPoint
        {
            get; set;
        }

        /// <summary>
        /// Each DrawOcclussogram pass that ray-casts appends one entry here.
        /// </summary>
        public List<Intersection> Intersections
        {
            get; set;
        }

        /// <summary>
        /// Holds the U texture coordinate of the last triangle coloured by DrawOcclussogram.
        /// </summary>
        public double DistancePoint
        {
            get; set;
        }

        /// <summary>
        /// True when the point lies in at least one box, and false for an empty sequence.
        /// </summary>
        private bool IsPositionConsideredForOcclussogram(IEnumerable<Rect3D> rects, Point3D position)
        {
            return rects.Any(item => item.Contains(position));
        }

        /// <summary>
        /// Resets the tooth's reference position. While in post mode, the inverse of the final
        /// transform is appended to the last revision, then pre mode is restored and the bracket is
        /// reapplied and unfixed from the wire.
        /// </summary>
        public void ReferenceTooth_Click(object sender, RoutedEventArgs e)
        {
            if (OriginalTransform3D.Inverse != null)
            {
                SimulatePost();

                // GetFinalTransform3D is called in post mode here, so the post-treatment transform
                // is the one inverted.
                if (GetFinalTransform3D() != null)
                    LastRevision.Children.Add((Transform3D)GetFinalTransform3D().Inverse);

                SimulatePre();
            }

            // Runs whether or not the original transform had an inverse.
            Transform = GetFinalTransform3D();

            ReviseSetupControl_ReapplyBracket(this, e);

            if (MyBracket != null)
                MyBracket.UnFixToWire();
        }

        /// <summary>
        /// Clears every context menu check and then checks the sender, so only the clicked item
        /// stays checked.
        /// </summary>
        void moveToothWithBracket_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllContextMenus();
            CheckContextMenu(sender);
        }

        #region Distal Mesial
        /// <summary>
        /// The mode flag is set before GetFinalTransform3D is called so the recomputed transforms
        /// follow it. The bracket gets the same treatment.
        /// </summary>
        public void SimulatePost()
        {
            SimulatePostMode = true;
            Transform = GetFinalTransform3D();
            if (MyBracket != null)
            {
                MyBracket.SimulatePostMode = true;
                MyBracket.Transform = MyBracket.GetFinalTransform3D();
            }
        }

        /// <summary>
        /// Mirror of SimulatePost: clears the flag and recomputes the tooth and bracket transforms.
        /// </summary>
        public void SimulatePre()
        {
            SimulatePostMode = false;
            Transform = GetFinalTransform3D();
            if (MyBracket != null)
            {
                MyBracket.SimulatePostMode = false;
                MyBracket.Transform = MyBracket.GetFinalTransform3D();
            }
        }
        /// <summary>
        /// Applies one movement command and then refreshes every dependent view. SimulatePost at
        /// the start and SimulatePre at the end are called together, both only when the section is
        /// not 100.
        /// </summary>
        public void TransformTooth(TransformEventArgs e)
        {
            // With "move along the arch wire" checked, distal and mesial become a wire scroll of
            // -100 or 100 and the method returns. No revision, aligner or table update happens.
            if (e.TransformationOption == TransformationOption.Distal)
            {
                if (MainWindow.ReviseSetupControl.MoveToothAlongTheArchWire.IsChecked == true)
                {
                    Scroll(-100, false);
                    return;
                }
            }

            if (e.TransformationOption == TransformationOption.Mesial)
            {
                if (MainWindow.ReviseSetupControl.MoveToothAlongTheArchWire.IsChecked == true)
                {
                    Scroll(100, false);
                    return;
                }
            }

            // Read once, so the post/pre switch at the end uses the same section as at the start.
            var sec = MainViewModel.ModelStatus.Section;

            if (sec != 100)
                SimulatePost();

            //if there is no root axis
            if (AxisToothVisual == null || e.Manual)
            {
                // Without a root axis, or for a manual move, the movement is only recorded on the
                // current section's aligner, and only in aligner mode.
                if (MainWindow.Aligner)
                    Aligners[MainViewModel.ModelStatus.Section].AddTransformation(GetNewTransform3D(e));
            }
            else //there is root axis
            {
                // With an axis, the movement is built about the axis, added as a revision and also
                // recorded on the aligner in aligner mode.
                var newTransform = GetAlignerTransform(e.TransformationOption, MainWindow.MovementsSpeed);
                AddRevision(newTransform);
                // When the tooth is not moved with its bracket, the bracket records its own
                // revision.
                if (MainWindow.ReviseSetupControl.MoveToothWithBracketCb.IsChecked != true)
                {
                    if (MyBracket != null)
                        MyBracket.AddBracketRevision();
                }
                if (MainWindow.Aligner)
                    Aligners[MainViewModel.ModelStatus.Section].AddTransformation(newTransform);

            }

            // Runs after the revision is added, so the tooth is reapplied to the surface from its
            // new transform.
            if (MainWindow.ReviseSetupControl.MoveToothOnSurfaceCb.IsChecked == true)
                ReapplyTooth();

            if (AxisToothVisual != null)
                AxisToothVisual.Transform = AxisToothVisual.GetFinalTransform3D();

            Transform = GetFinalTransform3D();

            // Attachments are placed from their pre-treatment transform combined with the tooth's
            // new transform, so they follow the tooth.
            foreach (var item in MyAttachments)
                item.Transform = item.PreTreatmentTransform3D.CombineTransform(Transform);

            if (MyBracket != null)
                MyBracket.Transform = MyBracket.GetFinalTransform3D();

            if (sec != 100)
                SimulatePre();

            // Starts fresh revisions for the tooth and bracket, so the next command is recorded
            // separately.
            LastRevision = LastRevision.ReNew();
            if (MyBracket != null)
                MyBracket.LastRevision = MyBracket.LastRevision.ReNew();

            AddBox(false, false, false, false, true, true);

            ShowSymetry();

            // Aligner mode re-runs the split action and updates the CBCT root visuals of this
            // tooth. Otherwise the view model does a plain update.
            if (MainWindow.Aligner)
            {
                MainWindow.SplitBn_Click(null, null);
                foreach (var item in MainViewModel.AllVisuals2.OfType<CbctRootVsiVisual>().Where(p => object.Equals(p.MyTooth, this)))
                    item.UpdateTransform();
            }
            else
            {
                MainViewModel.Update(false);
            }

            UpdateTableOfMovements();
            UpdateObjectivesTable();

            MainViewModel.UncheckCheckPoint();
            OnRevisionTransformed(e);
            MainViewModel.RestartTimers();
        }

        /// <summary>
        /// The root axis's out direction, swapped for in on left-quadrant teeth. GetInAxis mirrors
        /// it. Both need AxisToothVisual to be set.
        /// </summary>
        public Vector3D GetOutAxis(Transform3D toothTransform = null)
        {
            var returnValue = AxisToothVisual.GetOut(toothTransform);
            if (ToothQuadrant == Quadrant.Left)
                returnValue = AxisToothVisual.GetIn(toothTransform);

            return returnValue;
        }

        public Vector3D GetInAxis(Transform3D toothTransform = null)
        {
            var returnValue = AxisToothVisual.GetIn(toothTransform);
            if (ToothQuadrant == Quadrant.Left)
                returnValue = AxisToothVisual.GetOut(toothTransform);

            return returnValue;
        }

        /// <summary>
        /// Builds one step of movement for an option, scaled by movementsSpeed. Options not matched
        /// below, including Intrude, keep the intrusion translation set first.
        /// </summary>
        private Transform3D GetAlignerTransform(TransformationOption transformationOption, double movementsSpeed, Transform3D toothTransform = null, RotationCenterOptions? rotationCenter = null)
        {
            // The rotation centre comes from the RotationCenter property unless one is passed in.
            // It is mapped through the axis's final transform.
            var center = AxisToothVisual.GetFinalTransform3D(toothTransform).Transform(GetRotationCenterPoint(RotationCenter));
            if (rotationCenter != null)
                center = AxisToothVisual.GetFinalTransform3D(toothTransform).Transform(GetRotationCenterPoint(rotationCenter.Value));
            // Translations move along the axis direction times the speed. The later checks each
            // replace this default for their option.
            Transform3D newTransform = new TranslateTransform3D(AxisToothVisual.GetIntrude(toothTransform) * movementsSpeed);

            if (transformationOption == TransformationOption.Extrude)
                newTransform = new TranslateTransform3D(AxisToothVisual.GetExtrude(toothTransform) * movementsSpeed);

            if (transformationOption == TransformationOption.Distal)
                newTransform = new TranslateTransform3D(AxisToothVisual.GetDistal(toothTransform) * movementsSpeed);

            if (transformationOption == TransformationOption.Mesial)
                newTransform = new TranslateTransform3D(AxisToothVisual.GetMesial(toothTransform) * movementsSpeed);

            if (transformationOption == TransformationOption.In)
                newTransform = new TranslateTransform3D(GetInAxis(toothTransform) * movementsSpeed);
            
            if(transformationOption == TransformationOption.Out)
                newTransform = new TranslateTransform3D(GetOutAxis(toothTransform) * movementsSpeed);


            // Angles are speed times 10 degrees. RotateLeft's -10 is negated for lower-left and
            // upper-right teeth. For example, an upper-right tooth at speed 0.2 turns +2 degrees
            // about the intrusion axis.
            if (transformationOption == TransformationOption.RotateLeft)
            {
                int mul = -10;
                if (ToothQuadrant == Quadrant.Left && ParentTheModel.Arch == Arches.Lower)
                    mul *= -1;
                if (ToothQuadrant == Quadrant.Right && ParentTheModel.Arch == Arches.Upper)
                    mul *= -1;
                newTransform = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetIntrude(toothTransform),
                    (movementsSpeed * mul)), center);
            }


            if (transformationOption == TransformationOption.RotateRight)
            {
                int mul = 10;
                if (ToothQuadrant == Quadrant.Left && ParentTheModel.Arch == Arches.Lower)
                    mul *= -1;
                if (ToothQuadrant == Quadrant.Right && ParentTheModel.Arch == Arches.Upper)
                    mul *= -1;
                newTransform = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetIntrude(toothTransform),
                    (movementsSpeed * mul)), center);
            }

            // Crown tip turns about the crown-tip axis. The upper arch negates the speed, so at
            // speed 0.3 CrownTipLeft gives -3 degrees there and +3 on the lower arch.
            if (transformationOption == TransformationOption.CrownTipLeft)
            {
                if (ParentTheModel.Arch == Arches.Upper)
                    movementsSpeed *= -1;

                newTransform = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetCrownTip(toothTransform),
                    (movementsSpeed * 10)), center);
            }


            if (transformationOption == TransformationOption.CrownTipRight)
            {
                if (ParentTheModel.Arch == Arches.Upper)
                    movementsSpeed *= -1;

                newTransform = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetCrownTip(toothTransform),
                    (movementsSpeed * -10)), center);
            }

            // Lower-left and upper-right teeth swap TorqueUp and TorqueDown, the same quadrant
            // pairs as in the rotation sign rules.
            var torqueOption = transformationOption;
            var swapTorque = (ParentTheModel.Arch == Arches.Lower && ToothQuadrant == Quadrant.Left)
                || (ParentTheModel.Arch == Arches.Upper && ToothQuadrant == Quadrant.Right);
            if (swapTorque && torqueOption == TransformationOption.TorqueUp)
                torqueOption = TransformationOption.TorqueDown;
            else if (swapTorque && torqueOption == TransformationOption.TorqueDown)
                torqueOption = TransformationOption.TorqueUp;

            // Torque turns about the mesial axis. TorqueUp uses speed times -10 degrees and
            // TorqueDown speed times 10.
            if (torqueOption == TransformationOption.TorqueUp)
            {
                newTransform = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetMesial(toothTransform),
                          (movementsSpeed * -10)), center);
            }

            if (torqueOption == TransformationOption.TorqueDown)
                newTransform = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetMesial(toothTransform),
                      (movementsSpeed * 10)), center);

            return newTransform;
        }
        #endregion
        /// <summary>
        /// Reads one movement back as a number from GetToothMovementsSimple's strings. It returns
        /// the magnitude when the suffix's last letter matches the direction, and 0 otherwise.
        /// </summary>
        public double GetDataMovement(Directions mov_type, int section = 0)
        {
            var xrt = GetToothMovementsSimple(section);
            var dist = xrt.TranslationMesialDistal;
            var lat = xrt.TranslationInOut;
            var ii = xrt.IntrudeExtrude;
            var rot = xrt.Rotation;
            var up = xrt.Angulation;
            var tor = xrt.Torque;
            switch (mov_type)
            {

                case Directions.Extrude:
                    // Translation strings end in a four-character suffix such as "mm E". So
                    // "1.25mm E" loses 4 characters and parses as 1.25. The parse uses the current
                    // culture, the same one that formatted the number.
                    if (ii.Last() == 'E')
                        return double.Parse(ii.Remove(ii.Length - 4));
                    else
                        return 0.0;
                case Directions.Intrude:
                    if (ii.Last() == 'I')
                        return double.Parse(ii.Remove(ii.Length - 4));
                    else
                        return 0.0;
                case Directions.Distal:
                    if (dist.Last() == 'D')
                        return double.Parse(dist.Remove(dist.Length - 4));
                    else
                        return 0.0;
                case Directions.Mesial:
                    if (dist.Last() == 'M')
                        return double.Parse(dist.Remove(dist.Length - 4));
                    else
                        return 0.0;
                case Directions.Lingual:
                    if (lat.Last() == 'L')
                        return double.Parse(lat.Remove(lat.Length - 4));
                    else
                        return 0.0;
                case Directions.Buccal:
                    if (lat.Last() == 'B')
                        return double.Parse(lat.Remove(lat.Length - 4));
                    else
                        return 0.0;
                // Angle strings end in a three-character suffix such as "° D". So "3.5° D" loses 3
                // characters and parses as 3.5.
                case Directions.Rot_Distal:
                    if (rot.Last() == 'D')
                        return double.Parse(rot.Remove(rot.Length - 3));
                    else
                        return 0.0;
                case Directions.Rot_Mesial:
                    if (rot.Last() == 'M')
                        return double.Parse(rot.Remove(rot.Length - 3));
                    else
                        return 0.0;
                case Directions.Tip_Distal:
                    if (up.Last() == 'D')
                        return double.Parse(up.Remove(up.Length - 3));
                    else
                        return 0.0;
                case Directions.Tip_Mesial:
                    if (up.Last() == 'M')
                        return double.Parse(up.Remove(up.Length - 3));
                    else
                        return 0.0;
                // Torque_In reads the buccal ("B") suffix and Torque_Out the lingual ("L") suffix.
                case Directions.Torque_In:
                    if (tor.Last() == 'B')
                        return double.Parse(tor.Remove(tor.Length - 3));
                    else
                        return 0.0;
                case Directions.Torque_Out:
                    if (tor.Last() == 'L')
                        return double.Parse(tor.Remove(tor.Length - 3));
                    else
                        return 0.0;

                default:
                    break;
            }
            return 0.0;
        }

        /// <summary>
        /// Measures the movement of an aligner section's transformation in the tooth's axis frame.
        /// The result holds three translations in millimetres and three angles in degrees, each as
        /// a magnitude plus a direction letter.
        /// </summary>
        public ToothMovementData GetToothMovementsSimple(int section = 0)

        {
            #region Base point calculation
            // Without an axis transform no measurement is possible, and a default
            // ToothMovementData is returned.
            var toothAxis = GetAxisTransform3D();
            if (toothAxis == null)
                return new ToothMovementData();
            var inverseAxis = (Transform3D)toothAxis.Inverse;

            // The section's aligner transformation combined with the inverse axis transform. It is
            // compared against inverseAxis alone to get the movement.
            var dd = Aligners[section].Transformation.CombineTransform(inverseAxis);

            // The tooth's box is computed through the inverse axis, and its centre is the
            // reference point for every difference below.
            var itemBounds = CalculateBox(inverseAxis);
            var itemCenter = itemBounds.GetCenter();

            var itemCenterInverse = dd.Transform(itemBounds.GetCenter());
            var moveToolBaseToCenter = new TranslateTransform3D(itemCenter.X - itemCenterInverse.X, itemCenter.Y - itemCenterInverse.Y,
                itemCenter.Z - itemCenterInverse.Z);
            #endregion
            double dValue;

            #region Translation Mesial_Distal

            #region Base point calculation X and Y

            // The same start point is mapped by inverseAxis (before) and by dd (after), and each
            // translation is the coordinate difference.
            var itemCenterShorten = new Point3D(itemCenterInverse.X, itemCenterInverse.Y, itemCenterInverse.Z).Shorten();

            var itemCenterPreTransform = inverseAxis.Transform(itemCenterShorten).Shorten();

            var itemCenterInversePreTransform = dd.Transform(itemCenterShorten).Shorten().Shorten();
            #endregion
            #region Itself point for Z
            double zMesDist;
            {
                var itemCenterShortenSelf = new Point3D(itemCenterInverse.X, itemCenterInverse.Y, itemCenterInverse.Z).Shorten();

                var itemCenterPreTransformSelf = inverseAxis.Transform(itemCenterShortenSelf).Shorten();

                var itemCenterInversePreTransformSelf = dd.Transform(itemCenterShortenSelf).Shorten();

                // Mesial/distal movement is the Z difference, before minus after.
                zMesDist = itemCenterPreTransformSelf.Z - itemCenterInversePreTransformSelf.Z;
                #endregion
            }
            #endregion
            #region Translation In_Out

            #region Itself point for X

            double xInOut;
            {
                var itemCenterShortenSelf = new Point3D(itemCenterInverse.X, itemCenterInverse.Y, itemCenterInverse.Z).Shorten();

                var itemCenterPreTransformSelf = inverseAxis.Transform(itemCenterShortenSelf).Shorten();

                var itemCenterInversePreTransformSelf = dd.Transform(itemCenterShortenSelf).Shorten();

                // In/out movement is the X difference, before minus after.
                xInOut = itemCenterPreTransformSelf.X - itemCenterInversePreTransformSelf.X;
            }
            #endregion
            #endregion
            #region Translation Intrude_Extrude

            // Intrude/extrude movement is the Y difference between the before and after mappings
            // of the same point.
            double yIntExt = itemCenterPreTransform.Y - itemCenterInversePreTransform.Y;
            #endregion
            #region Rotation, Angulation and Torque

            // The translation is built so that, applied after dd, it moves the box centre back
            // onto inverseAxis's placement. finalTransform then measures rotation without the
            // translation.
            itemCenter = inverseAxis.Transform(itemBounds.GetCenter());
            var itemCenterTransformed = dd.Transform(itemBounds.GetCenter());
            moveToolBaseToCenter = new TranslateTransform3D(itemCenter.X - itemCenterTransformed.X, itemCenter.Y - itemCenterTransformed.Y,
                itemCenter.Z - itemCenterTransformed.Z);

            var finalTransform = dd.CombineTransform(moveToolBaseToCenter);

            //Test point for the angulation
            var angulationPoint = new Point3D(itemCenterInverse.X, itemCenterInverse.Y + 5, itemCenterInverse.Z).Shorten();
            // Each test point lies 5 units from the centre, along Y for angulation and torque and
            // along X for rotation. It is mapped before (inverseAxis) and after (finalTransform).
            var angulationPreTransform = inverseAxis.Transform(angulationPoint).Shorten();
            var angulationFinal = finalTransform.Transform(angulationPoint).Shorten().Shorten();

            //Test point for the rotation
            var rotationPoint = new Point3D(itemCenterInverse.X + 5, itemCenterInverse.Y, itemCenterInverse.Z).Shorten();
            var rotationPreTransform = inverseAxis.Transform(rotationPoint).Shorten();
            var rotationFinal = finalTransform.Transform(rotationPoint).Shorten();

            //Test point for the torque
            var torquePoint = new Point3D(itemCenterInverse.X, itemCenterInverse.Y + 5, itemCenterInverse.Z).Shorten();
            var torquePreTransform = inverseAxis.Transform(torquePoint).Shorten();
            var torqueFinal = finalTransform.Transform(torquePoint).Shorten();

            var finalCenter = finalTransform.Transform(itemBounds.GetCenter()).Shorten();

            // Each angle compares the unit direction from the centre to its test point, before and
            // after, projected onto a plane: Z–Y for angulation, X–Z for rotation and Y–X for
            // torque.
            var angulationBefore = new Point(finalCenter.Z, finalCenter.Y) - new Point(angulationPreTransform.Z, angulationPreTransform.Y);
            angulationBefore.Normalize();
            var angulationAfter = new Point(finalCenter.Z, finalCenter.Y) - new Point(angulationFinal.Z, angulationFinal.Y);
            angulationAfter.Normalize();

            var rotationBefore = new Point(finalCenter.X, finalCenter.Z) - new Point(rotationPreTransform.X, rotationPreTransform.Z);
            rotationBefore.Normalize();
            var rotationAfter = new Point(finalCenter.X, finalCenter.Z) - new Point(rotationFinal.X, rotationFinal.Z);
            rotationAfter.Normalize();

            var torqueBefore = new Point(finalCenter.Y, finalCenter.X) - new Point(torquePreTransform.Y, torquePreTransform.X);
            torqueBefore.Normalize();
            var torqueAfter = new Point(finalCenter.Y, finalCenter.X) - new Point(torqueFinal.Y, torqueFinal.X);
            torqueAfter.Normalize();

            // Vector.AngleBetween returns a signed angle in degrees, and its sign picks the
            // direction letter below.
            var angle2 = Vector.AngleBetween(angulationBefore, angulationAfter);
            var angle3Kids = Vector.AngleBetween(rotationBefore, rotationAfter);
            var torque3 = Vector.AngleBetween(torqueBefore, torqueAfter);
            #endregion

            #region Final Calculations
            // Sign corrections: the upper arch flips intrude/extrude, and the left quadrant flips
            // rotation and in/out.
            if (ParentTheModel.Arch == Arches.Upper)
                yIntExt *= -1;

            if (ToothQuadrant == Quadrant.Left)
            {
                angle3Kids *= -1;
                xInOut *= -1;
            }


            // Torque is flipped for the same quadrant pairs whose TorqueUp and TorqueDown are
            // swapped in GetAlignerTransform.
            if (ParentTheModel.Arch == Arches.Lower && ToothQuadrant == Quadrant.Left)
                torque3 *= -1;

            if (ParentTheModel.Arch == Arches.Upper && ToothQuadrant == Quadrant.Right)
                torque3 *= -1;
            #endregion


            // Each value is rounded to 2 decimals and made absolute, then a letter is appended:
            // D/B/E when positive, M/L/I when zero or negative. For example, zMesDist -0.456 gives
            // "0.46mm M".
            return new ToothMovementData
            {
                Angulation = (dValue = Math.Abs(Math.Round(angle2, 2))) + (angle2 > 0 ? "° D" : "° M"),
                Rotation = (dValue = Math.Abs(Math.Round(angle3Kids, 2))) + (angle3Kids > 0 ? "° D" : "° M"),
                Torque = (dValue = Math.Abs(Math.Round(torque3, 2))) + (torque3 > 0 ? "° B" : "° L"),
                TranslationMesialDistal = (dValue = Math.Abs(Math.Round(zMesDist, 2))) + (zMesDist > 0 ? "mm D" : "mm M"),
                TranslationInOut = (dValue = Math.Abs(Math.Round(xInOut, 2))) + (xInOut > 0 ? "mm B" : "mm L"),
                IntrudeExtrude = (dValue = Math.Abs(Math.Round(yIntExt, 2))) + (yIntExt > 0 ? "mm E" : "mm I"),
            };
        }
    }
}
