/*
 * Shows a bracket mesh as a 3D visual tied to one tooth and, optionally, to the arch wire of the
 * same arch, and keeps its placement as a list of transform revisions. Bracket landmarks come from
 * a web API looked up by mesh statistics, or from a stored cloud revision, and they drive the
 * direction vectors, wing points and torque. Most edits follow one pattern: switch to the model
 * section the maths needs, compute a transform, push it as a revision onto the bracket or its
 * tooth, recompute Transform from GetFinalTransform3D, then restore the section and refresh the
 * jigs. Outside section 0, and in simulate-post mode, the bracket's final transform includes its
 * tooth's, so the tooth must be updated first.
 */
using DalreMex.Extensions;
using DalreMex.Modifications;
using DalreMex.Properties;
using GarroTor;
using GarroLix.Tools;
using TorviLio;
using HelixToolkit.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Color = System.Windows.Media.Color;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
using GarroTor.Interfaces;

namespace DalreMex.Modeling
{
    public sealed class BracketGalronexVisual3D : GalronexVisual3D, IWireScrollable, ICloudSaveable, ISurface
    {
        /// <summary>
        /// Marker set read by CenterVector3D; while it is null, that property returns null.
        /// </summary>
        readonly BracketMarkers _markers;
        private ToothGalronexVisual3D _toothGalronexVisual3D;
        private readonly string _markersFilePath;

        /// <summary>
        /// Both branches give the same field, because GetMyTooth returns _toothGalronexVisual3D.
        /// This is separate from MyTooth, which is found by distance and cached in _myTooth.
        /// </summary>
        public ToothGalronexVisual3D AssociatedTooth => _toothGalronexVisual3D ?? GetMyTooth();

        /// <summary>
        /// The checks run in priority order and the first match wins. The two MainWindow.Test
        /// states come first. Next comes yellow, for a bracket that still has the default torque 0
        /// and wing separation 0.5 while the T key is held. Last, the normal tooth colour is
        /// swapped for light blue.
        /// </summary>
        public override Color Color
        {
            get
            {
                if (!Contact && MainWindow.Test)
                    return Colors.IndianRed;

                if (MainWindow.Test && BracketPoints == null)
                    return Colors.PaleGreen;

                if (base.Color == ToothNormal && Torque.Equals(0.0) && WingSeparation.Equals(0.5) && Keyboard.IsKeyDown(System.Windows.Input.Key.T))

                    return Colors.Yellow;

                if (base.Color == ToothNormal)
                    return Colors.LightBlue;

                return base.Color;
            }
        }

        public override bool Editable
            => MaxVersion;
        readonly MainWindow _mainWindow;

        /// <summary>
        /// Throws when MarkerPoints has no entry marked as center. It is null when no markers were
        /// loaded.
        /// </summary>
        public Vector3D? CenterVector3D =>
            _markers?.MarkerPoints == null ? (Vector3D?)null : _markers.MarkerPoints.First(p => p.IsCenter).Vector3D;
        /// <summary>
        /// Handler for the revise-setup "reapply bracket" event. Only the selected bracket reacts;
        /// section 0 goes through ReapplyTooth and any other section through ReapplyBracket.
        /// </summary>
        private void ReviseSetupControl_ReapplyBracket(object sender, EventArgs e)
        {
            if (!IsSelected)
                return;

            if (MainViewModel.ModelStatus.Section == 0)
                ReapplyTooth();
            else
                ReapplyBracket();
        }
        /// <summary>
        /// Moves the tooth onto the bracket and records the bracket's new offset. Outside the
        /// planned-treatment section, the tooth and bracket are switched into simulate-post mode
        /// first and back to pre mode afterwards, so the move is worked out in the post-treatment
        /// pose.
        /// </summary>
        private void ReapplyTooth()
        {
            var section = MainViewModel.ModelStatus.Section;
            if (section != ModelSections.PlannedTreatment)
                SimulatePost();

            MyTooth.MoveToBracket();
            AddBracketRevision();

            if (section != ModelSections.PlannedTreatment)
                SimulatePre();
        }
        /// <summary>
        /// Pre-treatment is handled by ReapplyTooth. Otherwise the tooth's current last revision is
        /// kept aside, a copy is pushed so MoveToBracket works on its own entry, and the bracket
        /// offset is recorded. The saved revision is then put back, so the tooth's own last
        /// revision ends up as it was before the call.
        /// </summary>
        public void ReapplyBracket()
        {
            var section = MainViewModel.ModelStatus.Section;

            if (section == ModelSections.PreTreatment)
            {
                ReapplyTooth();
                return;
            }

            var newTooth = MyTooth.LastRevision.Clone();

            // Pushing a copy gives MoveToBracket a fresh entry to modify, so the revision saved in
            // newTooth is left unchanged.
            MyTooth.RevisedTransformationList.Add(MyTooth.LastRevision.Clone());

            MyTooth.MoveToBracket();

            var tooth = MyTooth.RevisedTransformationList.Last().Clone();
            AddBracketRevision();

            // Restores the tooth's revision saved before MoveToBracket; the tooth transform is
            // recomputed at once so the view matches it.
            MyTooth.LastRevision = newTooth;
            MyTooth.Transform = MyTooth.GetFinalTransform3D();

            // Returns the view to the section the user was in before the bracket transform is
            // refreshed.
            if (section != ModelSections.PlannedTreatment)
                MainViewModel.MoveTo(section);

            Transform = GetFinalTransform3D();
            MyTooth.Transform = MyTooth.GetFinalTransform3D();
            UpdateJigsTransformations();
        }
        /// <summary>
        /// TotalPositions, DistinctPositions and TotalDistance together form the key sent to the
        /// bracket-points API.
        /// </summary>
        public int TotalPositions
            => Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Count;
        public int DistinctPositions =>
            Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Distinct().Count();

        /// <summary>
        /// Unit vector from wing point 1 to wing point 2 in the bracket's local space; Distal is
        /// its negation. If the two points coincide, Normalize divides by a zero length and the
        /// components become NaN.
        /// </summary>
        public Vector3D Mesial
        {
            get
            {
                var mesialPoints = BracketPoints.WingPoint2 - BracketPoints.WingPoint1;
                mesialPoints.Normalize();

                return mesialPoints;
            }
        }

        public Vector3D Distal
        {
            get
            {
                var distalPoints = BracketPoints.WingPoint1 - BracketPoints.WingPoint2;
                distalPoints.Normalize();

                return distalPoints;
            }
        }

        /// <summary>
        /// Unit vector from base point 14 to base point 23 in local space; Extrude is its negation.
        /// </summary>
        public Vector3D Intrude
        {
            get
            {
                var intrudePoints = BracketPoints.BasePoint23 - BracketPoints.BasePoint14;
                intrudePoints.Normalize();

                return intrudePoints;
            }
        }
        public Vector3D Extrude
        {
            get
            {
                var extrudePoints = BracketPoints.BasePoint14 - BracketPoints.BasePoint23;
                extrudePoints.Normalize();

                return extrudePoints;
            }
        }

        /// <summary>
        /// The normalised local axis vector; TransformBracket uses it as the rotation axis for both
        /// rotate options.
        /// </summary>
        public Vector3D RotateRight
        {
            get
            {
                var rotationPoints = BracketPoints.AxisVector;
                rotationPoints.Normalize();

                return rotationPoints;
            }
        }

        /// <summary>
        /// Sets the default torque 0 and wing separation 0.5, which the Color getter tests for. It
        /// also subscribes to the main window's reapply events, so the application's main window
        /// must already be a MainWindow. PreviousAppliedTransform starts as identity, which
        /// TransformBracketToPlane inverts later.
        /// </summary>
        public BracketGalronexVisual3D(int index, TheModel parentTheModel, GalronexViewPort galronexViewPort, Model3D content) : base(index, parentTheModel, galronexViewPort, content)
        {
            Torque = 0;
            WingSeparation = 0.5;
            MesialWingMargin = 0;
            DistalWingMargin = 0;

            #region Set Events
            _mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
            _mainWindow.ReviseSetupControl.ReapplyBracket += ReviseSetupControl_ReapplyBracket;
            _mainWindow.ReviseSetupControl.ReapplyTooth += ReviseSetupControl_ReapplyTooth;
            #endregion

            PreviousAppliedTransform = Transform3D.Identity;

            Paint();
        }

        /// <summary>
        /// Requests the landmarks for this mesh asynchronously, using the vertex count, distinct
        /// vertex count and summed edge length as the lookup key. The reply is parsed with
        /// DataContractJsonSerializer. Every change to the visual runs through Dispatcher.Invoke,
        /// because WPF objects may only be touched on their dispatcher thread.
        /// </summary>
        public void DownloadBracketPoints()
        {
            var client = new GalronexApiHttpClient(Settings.Default.GalronexApiBaseAddress);

            var response = client.GetAsync(
                $"/api/BigData/BigData?totalPositions={TotalPositions}&distinctPositions={DistinctPositions}&totalDistance={TotalDistance}");

            response.ContinueWith(postTask =>
            {
                try
                {
                    postTask.Result.EnsureSuccessStatusCode();
                    postTask.Result.Content.ReadAsStringAsync().ContinueWith(pt =>
                    {
                        var jsonResult = pt.Result;
                        var deserializer = new DataContractJsonSerializer(typeof(Bracket));
                        var stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonResult));
                        var bracketPoints = (Bracket)deserializer.ReadObject(stream);

                        // A reply without marker points is not used; throwing here stops the
                        // continuation before any state is changed.
                        if (bracketPoints.MarkerPoints == null)
                            throw new Exception();

                        try
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                // BracketPoints is built from the API markers and this mesh's own
                                // vertices, so the landmarks match this particular geometry.
                                BracketPoints = new BracketPoints(bracketPoints.MarkerPoints, Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions, Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D());
                                BracketPointsFromApi = bracketPoints;

                                // A torque that is already set locally, for example one loaded
                                // from a cloud revision, takes precedence over the API value. The
                                // wing values, by contrast, are always overwritten.
                                if (Torque == 0)
                                    Torque = bracketPoints.Torque;

                                WingSeparation = bracketPoints.WingSeparation;
                                DistalWingMargin = bracketPoints.DistalWingMargin;
                                MesialWingMargin = bracketPoints.MesialWingMargin;

                                var section = MainViewModel.ModelStatus.Section;

                                // The ray cast below must hit the teeth in their section-0 pose,
                                // so the view is moved there and then restored right after the
                                // cast.
                                if (section != 0)
                                    MainViewModel.MoveTo(0);

                                if (!Coupled)
                                {
                                    // Casts a ray from the transformed base centre along the
                                    // transformed direction from the axis point to base point 1.
                                    // Only teeth of the same arch count, and the closest hit
                                    // becomes this bracket's tooth. Both links are set, the
                                    // tooth's _myBracket and this bracket's _myTooth, so each side
                                    // can find the other.
                                    var resul = MyContainer.FindRayHits(OriginalTransform3D.Transform(BracketPoints.BasePointCenter), OriginalTransform3D.Transform(BracketPoints.BasePoint1) - OriginalTransform3D.Transform(BracketPoints.AxisPoint))
                                        .Where(p => p.Visual is ToothGalronexVisual3D && ((ToothGalronexVisual3D) p.Visual).ParentTheModel.Arch == ParentTheModel.Arch)
                                        .OrderBy(p => p.Distance).FirstOrDefault();

                                    if (section != 0)
                                        MainViewModel.MoveTo(section);

                                    if (resul != null && resul.Visual is ToothGalronexVisual3D)
                                    {
                                        var mesh = new MeshBuilder();
                                        mesh.AddEllipsoid(resul.Position, 0.2, 0.2, 0.2, 20, 10);

                                        _myTooth = (ToothGalronexVisual3D)resul.Visual;
                                        MyTooth.IdentifyIfBracketIsInverted();
                                        ((ToothGalronexVisual3D)resul.Visual)._myBracket = this;
                                    }
                                }

                                // A bracket not yet fixed to a wire is only attached to its
                                // nearest wire index here (attachToPointOnly), without moving the
                                // tooth.
                                if (!FixedToWire && MyWire != null)
                                    AlignToWire(false, true);

                                Paint();

                                // A pending reset is applied only now, once the landmarks exist,
                                // and the bracket is shown again afterwards.
                                if (ResetWhenPossible)
                                {
                                    MyTooth.ToothResetTransformation();
                                    MyTooth.ResetTransformations();
                                    MyTooth.MyBracket.Show();
                                }
                            }));
                        }
                        catch (Exception e0)
                        {
                            GalronexLog.Instance.LogException("BracketGalronexVisual3D=>DownloadBracket", e0);
                            System.Windows.Forms.MessageBox.Show(e0.Message);
                        }
                    });
                }
                catch (Exception)
                {
                    // ignored
                }

            });

        }
        public override double Opacity => MainViewModel.AttachmentsOpacity / 100;
        public Bracket BracketPointsFromApi { get; set; }
        /// <summary>
        /// A bracket on an extracted tooth is always hidden. Otherwise it needs brackets switched
        /// on, base visibility, the Removed flag cleared and a non-zero attachments opacity.
        /// </summary>
        public override bool ShouldBeOnScreen
            => MyTooth != null && MyTooth.Extracted ? false : MainViewModel.ModelStatus.ShowBrackets && base.ShouldBeOnScreen && !Removed && MainViewModel.AttachmentsOpacity > 0;
        /// <summary>
        /// Selecting the bracket opens the tooth's three views. When bracket precision is enabled
        /// and the tooth has an axis visual, the tooth's box is rebuilt.
        /// </summary>
        public override void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            if (IsSelected)
                MyTooth.Show3Views();

            base.GalronexViewPort_VisualSelected(sender, e);

            if (MyTooth != null && IsSelected && MyTooth.AxisToothVisual != null && GalronexViewPort.ShowBracketPrecision)
            {
                if (MyTooth.AxisVisualBox == null)
                    MyTooth.AddBox(false, false, false, false, false, true, false);
                else
                    MyTooth.AddBox(false, false, false, false, false, true, false);
            }
        }

        /// <summary>
        /// Cache for TotalDistance; the mesh walk runs only on the first read, because nothing in
        /// this class clears the cache.
        /// </summary>
        private int? _totalDistance { get; set; }

        /// <summary>
        /// Sums the distances between consecutive vertices in buffer order, each rounded to 4
        /// decimals, for the pairs starting at index 0 up to Count-3, then truncates the sum to an
        /// int. Example: vertices at x=0, 1.5, 3 and 4 give pairs (0,1) and (1,2), so 1.5 + 1.5 =
        /// 3.
        /// </summary>
        public int TotalDistance
        {
            get
            {
                if (!_totalDistance.HasValue)
                {
                    var positions = Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions;
                    double dis = 0;

                    for (int i = 0; i < positions.Count - 2; i++)
                    {
                        var currentPoint = positions[i];
                        var point2 = positions[i + 1];

                        var d = Math.Round(currentPoint.DistanceTo(point2), 4);
                        dis += d;
                    }

                    _totalDistance = (int)dis;
                }

                return _totalDistance.Value;
            }
        }

        private void ReviseSetupControl_ReapplyTooth(object sender, EventArgs e)
        {
            if (IsSelected)
                MyTooth.ReapplyTooth();
        }
        private ToothGalronexVisual3D GetMyTooth() =>
            _toothGalronexVisual3D;
        /// <summary>
        /// Adds a context item whose handler draws the landmark spheres; it starts collapsed, so it
        /// does not appear until something makes it visible.
        /// </summary>
        protected override void CreateContextMenu()
        {
            base.CreateContextMenu();
            var moveToAdjoiningToothContextMenu = _galronexContextMenu.CreateItem("test");
            moveToAdjoiningToothContextMenu.Click += test_Click;
            moveToAdjoiningToothContextMenu.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Draws green spheres at the transformed landmarks, with the axis point drawn larger, into
        /// the viewport as a separate visual that is not part of this bracket. It throws if
        /// BracketPoints is null.
        /// </summary>
        private void test_Click(object sender, RoutedEventArgs e)
        {
            var mesh1 = new MeshBuilder();
            var positions = Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions;
            var mesh = Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D();

            double dis = 0;

            for (int i = 0; i < positions.Count - 2; i++)
            {
                var currentPoint = positions[i];
                var point2 = positions[i + 1];

                var d = Math.Round(currentPoint.DistanceTo(point2), 4);
                dis += d;
            }

            mesh1.AddEllipsoid(GetFinalTransform3D().Transform(BracketPoints.BasePoint1), 0.2, 0.2, 0.2, 20, 10);
            mesh1.AddEllipsoid(GetFinalTransform3D().Transform(BracketPoints.AxisPoint), 0.3, 0.3, 0.3, 20, 10);
            mesh1.AddEllipsoid(GetFinalTransform3D().Transform(BracketPoints.BasePoint2), 0.2, 0.2, 0.2, 20, 10);
            mesh1.AddEllipsoid(GetFinalTransform3D().Transform(BracketPoints.BasePoint3), 0.2, 0.2, 0.2, 20, 10);
            mesh1.AddEllipsoid(GetFinalTransform3D().Transform(BracketPoints.BasePoint4), 0.2, 0.2, 0.2, 20, 10);
            mesh1.AddEllipsoid(GetFinalTransform3D().Transform(BracketPoints.BasePointCenter), 0.2, 0.2, 0.2, 20, 10);
            mesh1.AddEllipsoid(GetFinalTransform3D().Transform(BracketPoints.BasePoint12), 0.2, 0.2, 0.2, 20, 10);
            mesh1.AddEllipsoid(GetFinalTransform3D().Transform(BracketPoints.BasePoint23), 0.2, 0.2, 0.2, 20, 10);
            mesh1.AddEllipsoid(GetFinalTransform3D().Transform(BracketPoints.BasePoint34), 0.2, 0.2, 0.2, 20, 10);
            mesh1.AddEllipsoid(GetFinalTransform3D().Transform(BracketPoints.BasePoint14), 0.2, 0.2, 0.2, 20, 10);

            GalronexViewPort.Children.Add(mesh1.ToModelVisual3D(Materials.Green));
        }
        private void MoveBracketWithTooth_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllContextMenus();
            CheckContextMenu(sender);
        }

        /// <summary>
        /// Sets last revision to the difference of current position respect to the new position after being modified.
        /// </summary>
        public void AddBracketRevision()
        {
            var model3DGroup = new Transform3DGroup();

            var bracketDiff = (Transform3D)Transform.Clone().Inverse;
            bracketDiff = bracketDiff.CombineTransform(OriginalTransform3D);

            model3DGroup.Children.Add(bracketDiff.CombineTransform((Transform3D)MyTooth.GetFinalTransform3D().Inverse));

            RevisedTransformationList.Add(model3DGroup);
            Transform = GetFinalTransform3D();

            RevisedTransformationList.Remove(LastRevision);
            model3DGroup = new Transform3DGroup();

            bracketDiff = (Transform3D)Transform.Clone().Inverse;
            bracketDiff = bracketDiff.CombineTransform(OriginalTransform3D);

            model3DGroup.Children.Add(bracketDiff.CombineTransform((Transform3D)MyTooth.GetFinalTransform3D().Inverse));

            RevisedTransformationList.Add(model3DGroup);
        }

        /// <summary>
        /// Applies an extra transformation on top of the current final transform and then stores
        /// the result as a tooth-relative revision.
        /// </summary>
        public void AddBracketRevision(Transform3D transformation)
        {
            Transform = GetFinalTransform3D().CombineTransform(transformation);
            AddBracketRevision();
        }

        /// <summary>
        /// Uses the given visual list or, when it is null, every visual. It links the tooth whose
        /// ObjectId matches the ALB file's object and copies the catalogue id; without an ALB file,
        /// the tooth and the catalogue id stay unchanged.
        /// </summary>
        public override void UpdateMyObject(List<GalronexVisual3D> visuals = null)
        {
            base.UpdateMyObject();

            IEnumerable<GalronexVisual3D> existingVisuals;

            if (visuals != null)
                existingVisuals = visuals;
            else
                existingVisuals = MainViewModel.AllVisuals;

            if (ParentTheModel.ALBFile != null && ParentTheModel.ALBFile.MyObject != null)
            {
                var tooth = existingVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ObjectId == ParentTheModel.ALBFile.MyObject);

                if (tooth != null)
                    _myTooth = tooth;
            }

            if (ParentTheModel.ALBFile != null)
                CatalogId = ParentTheModel.ALBFile.CatalogId;
        }

        /// <summary>
        /// Bracket moves go to TransformBracket; any other model type moves the tooth. When "move
        /// tooth with bracket" is checked in pre-treatment, the move runs in the planned-treatment
        /// section and the section is restored afterwards.
        /// </summary>
        public override void ReviseSetupControl_TransformClick(object sender, TransformEventArgs e)
        {
            if (!IsSelected)
                return;

            if (e.ModelType == ModelTypes.Bracket)
            {
                if ((bool)MainWindow.ReviseSetupControl.MoveToothWithBracketCb.IsChecked)
                {
                    var section = MainViewModel.ModelStatus.Section;

                    if (section == ModelSections.PreTreatment)
                        MainViewModel.MoveTo(ModelSections.PlannedTreatment, null, null, null, false);

                    TransformBracket(e);

                    if (section == ModelSections.PreTreatment)
                        MainViewModel.MoveTo(section, null, null, null, false);
                }
                
                else
                    TransformBracket(e);

            }
            else
                MyTooth.TransformTooth(e);

            MyTooth.UpdateSelectedText();
        }
        public override void ReviseSetupControl_ResetTransformations(object sender, EventArgs e)
        {
            if (IsSelected)
                MyTooth.ToothResetTransformation();
        }
        /// <summary>
        /// Opens the mesh editor on this bracket's geometry and sets _refreshPoints.
        /// </summary>
        public void EditBracketOnClick()
        {
            var editorWindow = new Editor(Visual3DModel.ToGeometryModel3D().Geometry as MeshGeometry3D);
            editorWindow.Show();
            _refreshPoints = true;
        }

        public BracketPoints BracketPoints { get; set; }

        void moveBracket_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllContextMenus();
            CheckContextMenu(sender);
        }

        private bool _refreshPoints;

        public ToothGalronexVisual3D _myTooth;

        /// <summary>
        /// Lazily links the nearest tooth of the arch by centre distance when no tooth is set yet;
        /// ties keep the earlier tooth. It returns null when ArchTeeth is empty, and once set, the
        /// link is never recomputed here.
        /// </summary>
        public ToothGalronexVisual3D MyTooth
        {
            get
            {
                if (_myTooth == null)
                {
                    var _ = ArchTeeth.FirstOrDefault();

                    if (_ != null)
                    {
                        var dist = _.Center.DistanceTo(Center);
                        var tooth = ArchTeeth.First();

                        //Finds the nearest Tooth!!
                        foreach (var item in ArchTeeth)
                        {
                            if (item.Center.DistanceTo(Center) < dist)
                            {
                                dist = item.Center.DistanceTo(Center);
                                tooth = item;
                            }
                        }
                        _myTooth = tooth;
                    }
                }

                return _myTooth;
            }
        }

        /// <summary>
        /// In section 0, outside simulate-post mode, the bracket's own placement is returned
        /// without the tooth's transform. In every other case that placement is composed with the
        /// tooth's final transform, so the bracket follows the tooth. ShowDoctorsTransformation
        /// chooses between OriginalTransform3D combined with LastRevision and PrevoiusTransform.
        /// </summary>
        public override Transform3D GetFinalTransform3D(Transform3D toothTransform = null)
        {
            if (!SimulatePostMode && MainViewModel.ModelStatus.Section == 0)
            {
                if (!GalronexViewPort.ShowDoctorsTransformation)
                    return PrevoiusTransform;
                else
                    return OriginalTransform3D.CombineTransform(LastRevision);
            }
            else
            {
                Transform3D doc;
                if (GalronexViewPort.ShowDoctorsTransformation)
                    doc = OriginalTransform3D.CombineTransform(LastRevision);
                else
                    doc = PrevoiusTransform;

                var res = doc.CombineTransform(MyTooth.GetFinalTransform3D());
                return res;
            }

        }

        /// <summary>
        /// Jigs whose MyBracket is this bracket, taken from all visuals each time the property is
        /// read.
        /// </summary>
        public IEnumerable<JigGalronexVisual3D> MyJigs
            => AllVisuals.OfType<JigGalronexVisual3D>().Where(p => Equals(p.MyBracket, this));

        /// <summary>
        /// The tooth is switched and recomputed first, because the bracket's final transform then
        /// includes the tooth's.
        /// </summary>
        public void SimulatePost()
        {
            MyTooth.SimulatePostMode = true;
            MyTooth.Transform = MyTooth.GetFinalTransform3D();

            SimulatePostMode = true;
            Transform = GetFinalTransform3D();
        }
        public void SimulatePre()
        {
            MyTooth.SimulatePostMode = false;
            MyTooth.Transform = MyTooth.GetFinalTransform3D();

            SimulatePostMode = false;
            Transform = GetFinalTransform3D();
        }

        /// <summary>
        /// Jig transforms depend on this bracket, so they are recomputed after any bracket change.
        /// </summary>
        public void UpdateJigsTransformations()
        {
            foreach (var jig in MyJigs)
                jig.Transform = jig.GetFinalTransform3D();
        }

        /// <summary>
        /// Wire options go to TransformWire. Other options are worked out in section 0: with
        /// landmarks, the directional moves become a step of 0.1 along the transformed bracket
        /// direction, and the rotations become 1 degree, or -1, about the transformed axis.
        /// Example: a mesial vector of (1,0,0) under an identity transform moves the bracket by
        /// (0.1,0,0). In section 0 the tooth receives the inverse of the matching tooth move, so
        /// the tooth stays put while the bracket slides over it.
        /// </summary>
        public void TransformBracket(TransformEventArgs e)
        {
            var section = MainViewModel.ModelStatus.Section;

            // Matches by the enum name, so any option whose name contains "wire" is routed to
            // TransformWire.
            if (e.TransformationOption.ToString().ToLower().Contains("wire"))
            {
                TransformWire(e);
                return;
            }

            if (MainViewModel.ModelStatus.Section != 0)
                MainViewModel.MoveTo(0);

            // GetNewTransform3D supplies the move for options not overridden below, or for all
            // options when BracketPoints is null.
            var tM = GetNewTransform3D(e);

            var toothTM = GetNewTransform3D(e);

            if (BracketPoints != null)
            {
                if (e.TransformationOption == TransformationOption.Mesial)
                {
                    tM = new TranslateTransform3D(GetFinalTransform3D().Transform(Mesial) * 0.1);
                    // The tooth's version of the step is first mapped through the tooth's
                    // simulated pre-treatment transform with 100, so it is expressed in the space
                    // where the tooth revision is applied.
                    toothTM = new TranslateTransform3D(MyTooth.SimulatedPreTreatmenTransform3D(100).Transform(GetFinalTransform3D().Transform(Mesial)) * 0.1);
                }

                if (e.TransformationOption == TransformationOption.Distal)
                {
                    tM = new TranslateTransform3D(GetFinalTransform3D().Transform(Distal) * 0.1);
                    toothTM = new TranslateTransform3D(MyTooth.SimulatedPreTreatmenTransform3D(100).Transform(GetFinalTransform3D().Transform(Distal)) * 0.1);
                }

                if (e.TransformationOption == TransformationOption.Intrude)
                {
                    tM = new TranslateTransform3D(GetFinalTransform3D().Transform(Intrude) * 0.1);
                    toothTM = new TranslateTransform3D(MyTooth.SimulatedPreTreatmenTransform3D(100).Transform(GetFinalTransform3D().Transform(Intrude)) * 0.1);
                }

                if (e.TransformationOption == TransformationOption.Extrude)
                {
                    tM = new TranslateTransform3D(GetFinalTransform3D().Transform(Extrude) * 0.1);
                    toothTM = new TranslateTransform3D(MyTooth.SimulatedPreTreatmenTransform3D(100).Transform(GetFinalTransform3D().Transform(Extrude)) * 0.1);
                }

                if (e.TransformationOption == TransformationOption.RotateRight)
                {

                    tM = new RotateTransform3D(new AxisAngleRotation3D(GetFinalTransform3D().Transform(RotateRight) * 0.1, 1), Center);
                    // The tooth rotation turns about this bracket's bounds centre, mapped by its
                    // simulated pre-treatment transform, while the bracket itself turns about
                    // Center.
                    toothTM = new RotateTransform3D(new AxisAngleRotation3D(MyTooth.SimulatedPreTreatmenTransform3D(100).Transform(GetFinalTransform3D().Transform(RotateRight)) * 0.1, 1), SimulatedPreTreatmenTransform3D(100).Transform(Content.Bounds.GetCenter()));
                }

                if (e.TransformationOption == TransformationOption.RotateLeft)
                {
                    tM = new RotateTransform3D(new AxisAngleRotation3D(GetFinalTransform3D().Transform(RotateRight) * 0.1, -1), Center);
                    toothTM = new RotateTransform3D(new AxisAngleRotation3D(MyTooth.SimulatedPreTreatmenTransform3D(100).Transform(GetFinalTransform3D().Transform(RotateRight)) * 0.1, -1), SimulatedPreTreatmenTransform3D(100).Transform(Content.Bounds.GetCenter()));
                }

            }

            Transform = GetFinalTransform3D().CombineTransform(tM);

            if (MainViewModel.ModelStatus.Section == 0)
                MyTooth.AddRevision((Transform3D)toothTM.Inverse);

            AddBracketRevision();

            Transform = GetFinalTransform3D();

            // With "move tooth with bracket" unchecked, the tooth is re-seated on the bracket for
            // the current section.
            if ((bool)!MainWindow.ReviseSetupControl.MoveToothWithBracketCb.IsChecked)
            {
                if (MainViewModel.ModelStatus.Section == ModelSections.PlannedTreatment)
                    ReapplyBracket();

                else if (MainViewModel.ModelStatus.Section == 0)
                    ReapplyTooth();
            }

            // ReNew on both revisions ends this edit's entry, so the next edit starts from a new
            // one.
            LastRevision = LastRevision.ReNew();
            MyTooth.LastRevision = MyTooth.LastRevision.ReNew();

            UpdateJigsTransformations();
            if (section != 0)
                MainViewModel.MoveTo(section);

            MyTooth.AddBox(false, false, false, false, false, true, false);
            MainViewModel.RestartTimers();
        }

        /// <summary>
        /// Every option here is a step of ±100, which Scroll turns into one wire path index and
        /// ApplyTorque into 100/240, about 0.417 degrees. The sign depends on the tooth's quadrant
        /// for scrolling and on the arch for torque, so the same button gives the same direction on
        /// both sides. The bracket-only variants pass bracketOnly so the tooth stays in place.
        /// </summary>
        public void TransformWire(TransformEventArgs e)
        {
            if (e.TransformationOption == TransformationOption.WireToothDistal)
            {
                if (MyTooth.ToothQuadrant == Quadrant.Right)
                    Scroll(-100, false);
                else
                    Scroll(100, false);
            }

            if (e.TransformationOption == TransformationOption.WireToothMesial)
            {
                if (MyTooth.ToothQuadrant == Quadrant.Right)
                    Scroll(100, false);
                else
                    Scroll(-100, false);
            }

            if (e.TransformationOption == TransformationOption.WireTorquePlus)
            {
                if (ParentTheModel.Arch == Arches.Upper)
                    ApplyTorque(100);
                else
                    ApplyTorque(-100);
            }

            if (e.TransformationOption == TransformationOption.WireTorqueMinus)
            {
                if (ParentTheModel.Arch == Arches.Upper)
                    ApplyTorque(-100);
                else
                    ApplyTorque(100);
            }

            if (e.TransformationOption == TransformationOption.WireBracketDistal)
            {
                if (MyTooth.ToothQuadrant == Quadrant.Right)
                    Scroll(-100, false, true);
                else
                    Scroll(100, false, true);
            }
            if (e.TransformationOption == TransformationOption.WireBracketMesial)
            {
                if (MyTooth.ToothQuadrant == Quadrant.Right)
                    Scroll(100, false, true);
                else
                    Scroll(-100, false, true);
            }

            MyTooth.AddBox(false, false, false, false, false, true, false);
            MainViewModel.RestartTimers();
        }

        /// <summary>
        /// Throws when no wire of this arch exists; callers check MyWire first.
        /// </summary>
        public ArchWireVisual3D UpperWireTube3D => MyWire.Drawer.Tube;

        /// <summary>
        /// Works out, in the post-treatment pose, the transform that puts the distal wing on wire
        /// point pathPointIndex and turns the wing line along the wire. First a translation brings
        /// the distal wing onto the point. The search then walks along the path, up for a right
        /// bracket quadrant and down otherwise, for the point whose distance best matches the wing
        /// span. The tooth's post-treatment transform is changed only for the measurement and
        /// restored at the end; the caller applies the returned transform.
        /// </summary>
        public Transform3D AlignToWirePointIndex(int pathPointIndex)
        {
            var newToothTransform = MyTooth.PostTreatmentTransform.Clone();
            SimulatePost();

            var pow = MyWire.Transform.Transform(UpperWireTube3D.Path[pathPointIndex]);

            var wingDistalPoint = GetWingDistalPoint();

            var t1 = new TranslateTransform3D(pow - wingDistalPoint);
            MyTooth.AddTransformationToPostTreatment(t1);
            wingDistalPoint = GetWingDistalPoint();

            var wingMesialPoint = GetWingMesialPoint();

            var wireSize = wingDistalPoint.DistanceTo(wingMesialPoint);
            // diff is the signed gap between the wing span and the distance walked; the start
            // value of 1000 means the first point never stops the walk. Example: a span of 3 and
            // distances 0, 1, 2, 3.2, 4 give diffs 3, 2, 1 and -0.2. At 4, |3-4| = 1 exceeds -0.2,
            // so the walk stops there and the point before it, at 3.2, is used.
            var diff = 1000d;
            int pathIndexOffset;
            
            if (MyTooth.BracketQuadrant == Quadrant.Right)
            {
                for (pathIndexOffset = pathPointIndex; pathIndexOffset < UpperWireTube3D.Path.Count; pathIndexOffset++)
                {
                    var pointSame = MyWire.Transform.Transform(UpperWireTube3D.Path[pathIndexOffset]);
                    var dist = pow.DistanceTo(pointSame);

                    if (Math.Abs(wireSize - dist) > diff)
                        break;

                    diff = wireSize - dist;
                }
            }
            else
            {
                for (pathIndexOffset = pathPointIndex; pathIndexOffset > 0; pathIndexOffset--)
                {
                    var pointSame = MyWire.Transform.Transform(UpperWireTube3D.Path[pathIndexOffset]);
                    var dist = pow.DistanceTo(pointSame);

                    if (Math.Abs(wireSize - dist) > diff)
                        break;

                    diff = wireSize - dist;
                }
            }

            var r1 = Transform3D.Identity;

            // If the walk ran off either end of the path without stopping, no rotation is added
            // and only the translation is returned.
            if (pathIndexOffset > 0 && pathIndexOffset < UpperWireTube3D.Path.Count)
            {
                var pointOffset = MyWire.Transform.Transform(UpperWireTube3D.Path[pathIndexOffset + (MyTooth.BracketQuadrant == Quadrant.Right ? -1 : 1)]);
                // The rotation axis is the cross product of the wing line and the wire segment,
                // and the angle between them is in degrees. Rotating about pow keeps the distal
                // wing on the wire.
                var angleDiff = Vector3D.AngleBetween(wingMesialPoint - wingDistalPoint, pointOffset - pow);
                r1 = new RotateTransform3D(
                    new AxisAngleRotation3D(
                        Vector3D.CrossProduct(wingMesialPoint - wingDistalPoint, pointOffset - pow),
                        angleDiff), pow);

                MyTooth.AddTransformationToPostTreatment(r1);
            }

            SimulatePre();
            MyTooth.PostTreatmentTransform = newToothTransform.Clone();

            return t1.CombineTransform(r1);
        }

        /// <summary>
        /// Both axis getters return the zero vector when there are no landmarks, so wing-point
        /// maths stays defined without them.
        /// </summary>
        public Vector3D GetBracketAxis()
        {
            if (BracketPoints == null)
                return new Vector3D();

            return GetFinalTransform3D().Transform(BracketPoints.AxisVector);
        }
        public Vector3D GetBracketBaseAxis()
        {
            if (BracketPoints == null)
                return new Vector3D();

            return GetFinalTransform3D().Transform(BracketPoints.BaseAxisVector);
        }
        /// <summary>
        /// The wing is pushed along the bracket axis by WingSeparation and along the base axis by
        /// the distal margin before BracketPoints picks the wing point; GetWingMesialPoint does the
        /// same with the mesial margin. The origin is returned when there are no landmarks.
        /// </summary>
        public Point3D GetWingDistalPoint()
        {
            if (BracketPoints == null)
                return new Point3D();

            var tM = GetFinalTransform3D().CombineTransform(new TranslateTransform3D(GetBracketAxis() * WingSeparation));
            tM = tM.CombineTransform(new TranslateTransform3D(GetBracketBaseAxis() * DistalWingMargin));
            return BracketPoints.GetWingDistal(tM);
        }

        public Point3D GetWingMesialPoint()
        {
            if (BracketPoints == null)
                return new Point3D();

            var tM = GetFinalTransform3D().CombineTransform(new TranslateTransform3D(GetBracketAxis() * WingSeparation));
            tM = tM.CombineTransform(new TranslateTransform3D(GetBracketBaseAxis() * MesialWingMargin));
            return BracketPoints.GetWingMesial(tM);
        }

        /// <summary>
        /// When Align to wire, calculates the nearest point to Interpolation. Calculates distance to distal wingPoint.
        /// </summary>
        /// <returns></returns>
        public int NearestPointInWire()
        {
            SimulatePost();
            var dist = MyWire.GetPointInWireByIndex(0).DistanceTo(GetWingDistalPoint());

            var ret = 0;

            for (var i = 0; i < UpperWireTube3D.Path.Count; i++)
            {
                var point = MyWire.GetPointInWireByIndex(i);

                var dist2 = point.DistanceTo(GetWingDistalPoint());

                if (dist2 < dist)
                {
                    dist = dist2;
                    ret = i;
                }

            }

            SimulatePre();
            return ret;

        }

        public WireGalronexVisual3D MyWire
            => MainViewModel.AllVisuals.OfType<WireGalronexVisual3D>()
                .FirstOrDefault(p => p.ParentTheModel.Arch == ParentTheModel.Arch);

        /// <summary>
        /// Fixes the bracket to a wire index, which is either the nearest point or the stored
        /// WireIndex when useExistingWirePoint is set. It records the wire plane transform for
        /// TransformBracketToPlane. With attachToPointOnly it stops there; otherwise the alignment
        /// is applied to the bracket alone (onlyBrackets), with the tooth re-seated unless
        /// noReapplyTooth, or to the tooth.
        /// </summary>
        public void AlignToWire(bool onlyBrackets = false, bool attachToPointOnly = false, bool noReapplyTooth = false, bool useExistingWirePoint = false)
        {
            if (MyWire == null || BracketPoints == null)
                return;

            var pathIndex = WireIndex;

            if(!useExistingWirePoint)
                pathIndex = NearestPointInWire();

            FixedToWire = true;
            PreviousAppliedTransform = MyWire.Plane.Transform.Clone();

            WireIndex = pathIndex;

            if (attachToPointOnly)
                return;

            var wish = AlignToWirePointIndex(pathIndex);

            if (onlyBrackets)
            {
                AddBracketRevision(wish);

                if (!noReapplyTooth)
                    MyTooth.ReapplyTooth();
            }
            else
                MyTooth.AddRevision(wish);

            // The axis visual, tooth and bracket are recomputed in dependency order, and the
            // revisions are then closed with ReNew so later edits start new entries.
            if (MyTooth.AxisToothVisual != null)
                MyTooth.AxisToothVisual.Transform = MyTooth.AxisToothVisual.GetFinalTransform3D();
            MyTooth.Transform = MyTooth.GetFinalTransform3D();
            Transform = GetFinalTransform3D();

            LastRevision = LastRevision.ReNew();
            MyTooth.LastRevision = MyTooth.LastRevision.ReNew();
        }
        public int WireIndex { get; set; }
        public bool FixedToWire { get; set; }
        /// <summary>
        /// Advances Wire point.
        /// </summary>
        public void Scroll(int delta, bool isShiftDown, bool bracketOnly = false)
        {
            DelayGum();
            var section = MainViewModel.ModelStatus.Section;
            if (section != ModelSections.PlannedTreatment)
                MainViewModel.MoveTo(ModelSections.PlannedTreatment);

            if (FixedToWire)
            {
                if ((UpperWireTube3D.Path.Count - 1) < WireIndex + (delta / 100) || WireIndex + (delta / 100) < 0)
                {
                    if (section != ModelSections.PlannedTreatment)
                        MainViewModel.MoveTo(section);
                    return;
                }

                var wish = AlignToWirePointIndex(WireIndex + (delta / 100));
                

                if(!bracketOnly)
                    MyTooth.AddRevision(wish);
                else
                {
                    Show();
                    Transform = Transform.Clone().CombineTransform(wish);
                    AddBracketRevision();
                }

                // The index is advanced only after the alignment has been applied, so
                // AlignToWirePointIndex works from the new target while WireIndex still holds the
                // old one.
                WireIndex += delta / 100;

                Show();
                MyTooth.Show();
            }

            if (isShiftDown)
            {
                var visuals = MainViewModel.Tooths.Where(p => p.ToothIdIndex > MyTooth.ToothIdIndex && p.ToothQuadrant == MyTooth.ToothQuadrant && p.ParentTheModel.Arch == ParentTheModel.Arch);

                foreach (var item in visuals)
                {
                    item.Scroll(delta, false);
                }
            }

            if (section != ModelSections.PlannedTreatment)
                MainViewModel.MoveTo(section);
            else
                MainViewModel.Update(false);

        }

        public Transform3D PreviousAppliedTransform { get; set; }
        /// <summary>
        /// Applies only the change in the wire plane since the last call: the inverse of the
        /// previous plane transform combined with the current one. The current one is then stored,
        /// so repeated calls with an unchanged plane add identity.
        /// </summary>
        public void TransformBracketToPlane()
        {
            var moveTransform = ((Transform3D)PreviousAppliedTransform.Inverse).CombineTransform(MyWire.Plane.Transform);

            MyTooth.AddRevision(moveTransform);
            PreviousAppliedTransform = MyWire.Plane.Transform.Clone();

            MainViewModel.Update();
        }

        /// <summary>
        /// Torque is kept in degrees, and each delta step of 240 adds 1 degree. The bracket axis is
        /// first rotated about the line between the wings, through its midpoint, by ±(90 - current
        /// angle to the wire plane's Y axis). The sign kept is whichever leaves the axis nearest 90
        /// degrees to that Y axis. Example: a current angle of 60 tries ±30. The whole Torque, not
        /// only delta, is then applied on top, because the first rotation has already brought the
        /// axis to that reference angle.
        /// </summary>
        public void ApplyTorque(int? delta = null)
        {
            if (MyWire == null) return;

            if (delta != null)
                Torque += delta.Value / 240d;

            //1º Calculate Rotation Axis
            var point = GetWingMesialPoint().GetCenterPoint3D(GetWingDistalPoint());

            //Angle With Axis N* zero default, torque = 0
            var diffAngle = Vector3D.AngleBetween(GetBracketAxis(), MyWire.Plane.Transform.Transform(new Vector3D(0, 1, 0)));
                

            var r0 = new RotateTransform3D(new AxisAngleRotation3D(GetWingMesialPoint() - GetWingDistalPoint(), 90 - diffAngle), point);
            var r1 = new RotateTransform3D(new AxisAngleRotation3D(GetWingMesialPoint() - GetWingDistalPoint(), (90 - diffAngle) * -1), point);
            var cosA = Vector3D.AngleBetween(r0.Transform(GetBracketAxis()), MyWire.Plane.Transform.Transform(new Vector3D(0, 1, 0)));
            var cosB = Vector3D.AngleBetween(r1.Transform(GetBracketAxis()), MyWire.Plane.Transform.Transform(new Vector3D(0, 1, 0)));
            var tM = Math.Abs(cosA - 90) < Math.Abs(cosB - 90) ? r0 : r1;

            var bracket = tM.CombineTransform(new RotateTransform3D(
                new AxisAngleRotation3D(GetWingMesialPoint() - GetWingDistalPoint(), Torque), point));

            MyTooth.AddRevision(bracket);

            if (MyTooth.AxisToothVisual != null)
                MyTooth.AxisToothVisual.Transform = MyTooth.AxisToothVisual.GetFinalTransform3D();

            MyTooth.Transform = MyTooth.GetFinalTransform3D();
            Transform = GetFinalTransform3D();

            LastRevision = LastRevision.ReNew();
            MyTooth.LastRevision = MyTooth.LastRevision.ReNew();

            UpdateJigsTransformations();
        }

        public double Torque { get; set; }
        public double WingSeparation { get; set; }
        public double MesialWingMargin { get; set; }
        public double DistalWingMargin { get; set; }

        /// <summary>
        /// Copies the local torque and wing values into BracketPointsFromApi and posts them back,
        /// so BracketPointsFromApi must not be null. Only the flag for the tooth's own quadrant is
        /// written. It is true when a forced bracket quadrant is set and differs from the tooth's
        /// quadrant.
        /// </summary>
        public void SaveBracketTorque()
        {
            BracketPointsFromApi.Torque = Torque;
            BracketPointsFromApi.WingSeparation = WingSeparation;
            BracketPointsFromApi.DistalWingMargin = DistalWingMargin;
            BracketPointsFromApi.MesialWingMargin = MesialWingMargin;

            if (MyTooth.ToothQuadrant == Quadrant.Left)
                BracketPointsFromApi.InvertOnLeftQuadrant = MyTooth.ForcedBracketQuadrant != null && MyTooth.ForcedBracketQuadrant != MyTooth.ToothQuadrant;

            if (MyTooth.ToothQuadrant == Quadrant.Right)
                BracketPointsFromApi.InvertOnRightQuadrant = MyTooth.ForcedBracketQuadrant != null && MyTooth.ForcedBracketQuadrant != MyTooth.ToothQuadrant;

            if (CustomJig != null)
            {
                BracketPointsFromApi.CustomJig = new GarroLix.Revision.CustomJigData
                {
                    Slot = "022",
                    OriginalTransform = CustomJig.OriginalTransform3D.Value
                };
            }

            var client = new GalronexApiHttpClient(Settings.Default.GalronexApiBaseAddress);

            try
            {
                // The post's task is not awaited, so this method returns before the upload
                // completes.
                client.PostJsonAsync("/api/BigData/BigData", BracketPointsFromApi, true);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void UnFixToWire()
        {
            FixedToWire = false;
            WireIndex = 0;
        }

        /// <summary>
        /// ToList takes the jig set before any jig is disposed; the tooth's back link to this
        /// bracket is then cleared.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            foreach (var jig in MyJigs.ToList())
                jig.Dispose();

            MyTooth._myBracket = null;
        }
        public bool Removed { get; set; }

        /// <summary>
        /// Flips Removed and disposes in every case, then refreshes the view model.
        /// </summary>
        public void Remove()
        {
            Removed = !Removed;

            Dispose();

            MainViewModel.Update();
        }

        /// <summary>
        /// Only one custom jig is created per bracket. It is first placed by moving its
        /// untransformed centre onto the bracket's untransformed centre; a saved jig matrix from
        /// the API data, when present, replaces that placement.
        /// </summary>
        public void ImportGalronexJig()
        {
            if (CustomJig != null)
                return;

            var ss = new StLReader();

            var acbo = ss.Read(@"C:\GalronexJig.stl");
            var tmb = new TheModelBuilder("Jig", ParentTheModel.Arch, ModelTypes.Jig);
            var caat = new CustomJigGalronexVisual3D(0, tmb.TheModel, GalronexViewPort,
                Model3DHelper.VisualToModel3DGroup(ss.ToModel3D()).Content)
                {
                    Content = acbo.Children[1],
                    MyBracket = this
                };

            var movementBase = new TranslateTransform3D(NotTransformedCenter - caat.NotTransformedCenter);
            caat.OriginalTransform3D = movementBase.Clone() as Transform3D;

            if(BracketPointsFromApi?.CustomJig != null)
                caat.OriginalTransform3D = GarroTors.matrix4fToTransform3D(BracketPointsFromApi.CustomJig.OriginalTransformMatrix);

            CustomJig = caat;

            MainViewModel.AddGalronexVisual(tmb.AddVisualGetFinalTheModel(caat));

        }

        public CustomJigGalronexVisual3D CustomJig { get; set; }

        public int ExtraAngulation { get; set; }

        public bool Coupled { get; set; }
        public bool ResetWhenPossible { get; set; }

        public bool ManuallyImported { get; set; }
        public string CatalogId { get; set; }
        public bool Contact { get; set; }
        public bool Lingual { get; set; }
        //ICloudSaveable Implementation
        public CloudItemRevision GetCloudRevision()
        {
            // wingPoints are got from the object itself, tooth contains the quadrant.
            try
            {
                var ret = new CloudItemRevision()
                {
                    ObjectID = base.ObjectId,
                    Revision = new CloudBracketRevision()
                    {
                        PostTreatmentTransform3D = LastRevision.Value,
                        MyTooth = MyTooth.ObjectId,
                        NearestWirePoint = WireIndex,
                        Quadrant = MyTooth.ForcedBracketQuadrant,
                        Removed = Removed,
                        Torque = Torque,
                        BracketPointsFromCloud = BracketPointsFromApi
                    }
                };

                return ret;

            }
            catch (Exception e0)
            {
                GalronexLog.Instance.LogException("BracketGalronexVisual3D=>GetCloudRevision", e0);
                System.Windows.Forms.MessageBox.Show(e0.Message);
                throw;
            }

        }

        /// <summary>
        /// Accepts either a typed revision or anything whose ToString is its JSON. The saved matrix
        /// is appended as a new revision and the tooth is coupled by object id. Downloaded
        /// landmarks take precedence over the stored ones, and the wing values and torque from
        /// BracketPointsFromApi overwrite the revision's torque. Failures are logged and shown, not
        /// rethrown.
        /// </summary>
        public void LoadCloudRevision(object revision, string objectId = null)
        {
            try
            {
                CloudBracketRevision pocoRevision;

                if (revision is CloudBracketRevision)
                    pocoRevision = (CloudBracketRevision)revision;
                else
                    pocoRevision = JsonConvert.DeserializeObject<CloudBracketRevision>(revision.ToString());

                if (pocoRevision != null)
                {
                    RevisedTransformationList.Add(new Transform3DGroup()
                    {
                        Children = new Transform3DCollection()
                        {
                            new MatrixTransform3D(pocoRevision.PostTreatmentTransform3D),
                        }
                    });

                    var tooth = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ObjectId == pocoRevision.MyTooth);

                    MainViewModel.CoupleToothAndBracket(tooth, this);

                    WireIndex = pocoRevision.NearestWirePoint;
                    Removed = pocoRevision.Removed;
                    Torque = pocoRevision.Torque;

                    // Landmarks are rebuilt from the stored markers only when none were
                    // downloaded, using this mesh's vertices as DownloadBracketPoints does.
                    if (BracketPointsFromApi == null && pocoRevision.BracketPointsFromCloud != null)
                    {
                        BracketPointsFromApi = pocoRevision.BracketPointsFromCloud;
                        BracketPoints = new BracketPoints(
                            BracketPointsFromApi.MarkerPoints,
                            Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions,
                            Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D());
                    }

                    if (BracketPointsFromApi != null)
                    {
                        WingSeparation = BracketPointsFromApi.WingSeparation;
                        DistalWingMargin = BracketPointsFromApi.DistalWingMargin;
                        MesialWingMargin = BracketPointsFromApi.MesialWingMargin;
                        Torque = BracketPointsFromApi.Torque;
                    }

                    Paint();
                }
            }
            catch (Exception e0)
            {
                GalronexLog.Instance.LogException("BracketGalronexVisual3D=>LoadCloudRevision", e0);
                System.Windows.Forms.MessageBox.Show(e0.Message);
            }
        }

        /// <summary>
        /// Resets the revision list to a single empty group, which is an identity placement, and
        /// zeroes the wire index and bracket values.
        /// </summary>
        public void RemoveCloudRevision()
        {
            RevisedTransformationList = new System.Collections.ObjectModel.ObservableCollection<Transform3DGroup>() { new Transform3DGroup() };

            WireIndex = 0;
            Removed = false;

            Torque = 0;
            WingSeparation = 0;
            DistalWingMargin = 0;
            MesialWingMargin = 0;

            Torque = 0;
        }

        //ISurface Interface Implementation
        Transform3D ISurface.Transform
        { 
            // The explicit ISurface member reads and writes the visual's Transform directly,
            // without any revision bookkeeping.
            get { return Transform; } 
            set { Transform = value; }
        }

    }
}
