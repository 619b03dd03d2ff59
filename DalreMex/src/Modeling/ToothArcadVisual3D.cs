/*
 * Represents one tooth in the 3D arch viewport and works out the transform it is drawn with for
 * the current treatment section. It also holds the tooth's per-tooth data: aligners keyed by
 * section, penetration and delay lists, and speed limits. The constructor builds the collections,
 * subscribes to the revise-setup reapply events and loads any stored section-100 transform for
 * this file, index and model version. GetFinalTransform3D is the hub. In aligner mode it reads the
 * section's aligner; otherwise it blends the original and post-treatment transforms and caches
 * in-between sections. MoveToBracket seats the tooth on its bracket by appending steps to
 * LastRevision and redrawing after each one so later ray casts see the moved tooth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalreMex.Extensions;
using DalreMex.Aligners;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Helpers;
using HelixToolkit.Wpf;
using System.IO;
using DalreMex.FilesHandling;
using DalreMex.Tools;
using DalreMex.ViewModel;
using DalreMex.Modifications;
using DynamicProperty;
using GarroTor.BlockInfrastructure;
using geometry3Sharp;
using Colors = System.Windows.Media.Colors;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Rect3D = System.Windows.Media.Media3D.Rect3D;
using RotateTransform3D = System.Windows.Media.Media3D.RotateTransform3D;
using GarroTor;
using System.Windows.Controls;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using GarroTor.Portals;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        /// <summary>
        /// Cached bracket for this tooth, filled by UpdateMyObject or lazily by the MyBracket
        /// getter; MyBracket only hands it out while the bracket's MyTooth is this tooth.
        /// </summary>
        public BracketArcadVisual3D _myBracket;
        public System.Windows.Media.Media3D.Transform3D _previousTransform;

        /// <summary>
        /// Cache for in-between sections, keyed by the matrix value of the blended post-treatment
        /// transform; Matrix3D compares by value, so any two sections whose blended matrices are
        /// equal share one entry.
        /// </summary>
        private IDictionary<Matrix3D, Transform3D> CalculatedTransformations { get; set; } = new Dictionary<Matrix3D, Transform3D>();
        private Matrix3D sgModelTransform;

        public List<Visual3D> OrientationPointVisuals { get; set; } = new List<Visual3D>();

        public List<Tools.OrientationPoint> OrientationPoints { get; set; } = new List<Tools.OrientationPoint>();

        public ToothGalronexVisual3D()
        {
        }
        
        /// <summary>
        /// Sets up empty per-tooth collections before loading stored transforms, so later code can
        /// add to them without null checks.
        /// </summary>
        public ToothGalronexVisual3D(int index, TheModel parentTheModel, ArcadViewPort arcadViewPort, Model3D content) 
            : base(index, parentTheModel, arcadViewPort, content)
        {
            PenetrationData = new List<ToothPenetrationData>();
            Strippers = new List<Stripper>();
            MovementsCalculator = new MovementsCalculator(this);
            Aligners = new AlignersLinkedList(this);
            StripStage = -1;
            SequencingDelay = 0;
            DelaySteps = new List<DelayStep>();

            StoredOcclussionPoint = new List<StoredOcclussionPoint>();
            Intersections = new List<Intersection>();
            GumPoints = new List<int>();
            // Viewport drag events reach ToothArcadVisual3D_Transformed, which splits them into
            // translations and rotations.
            Transformed += (sender, args) => ToothArcadVisual3D_Transformed(sender, args);
            PostTreatmentTransform = new MatrixTransform3D();

            // Both reapply handlers check IsSelected, so every tooth subscribes but only selected
            // teeth react.
            MainWindow.ReviseSetupControl.ReapplyBracket += ReviseSetupControl_ReapplyBracket;
           
            MainWindow.ReviseSetupControl.ReapplyTooth += ReviseSetupControl_ReapplyTooth;

            ToothIdIndex = -1;
            ADAToothIdIndex = -1;
            // Looks for a stored post-treatment transform matching this file name (directory
            // stripped), this tooth Index, section 100 and the model's current Version; if several
            // entries match, the last one read wins.
            if (MainViewModel.Transformations != null)
            {
                foreach (DataProperty postTreatmentTransforms in MainViewModel.Transformations.ExtendedProperties)
                {
                    if (postTreatmentTransforms.ExtendedProperties["Filename"].Value == Path.GetFileName(ParentTheModel.Path))
                    {
                        if (int.Parse(postTreatmentTransforms.ExtendedProperties["Index"].Value) == Index)
                        {
                            foreach (DataProperty transformationsCollection in postTreatmentTransforms.ExtendedProperties["TransformationsCollection"].ExtendedProperties)
                            {
                                if (int.Parse(transformationsCollection.ExtendedProperties["Section"].Value) == 100)
                                    if (int.Parse(transformationsCollection.ExtendedProperties["Revision"].Value) == ParentTheModel.Version)
                                    {
                                        // Both properties are built from the same stored entry, so
                                        // before any edit PostTreatmentTransform and
                                        // OriginalPostTreatmentTransform describe the same
                                        // transform.
                                        PostTreatmentTransform =
                                        transformationsCollection.ExtendedProperties["Transformation"].ExtendedProperties.ToTransform3D();
                                        OriginalPostTreatmentTransform =
                                        transformationsCollection.ExtendedProperties["Transformation"].ExtendedProperties.ToTransform3D();
                                    }
                            }

                        }
                    }
                }
            }
            showTag = true;

            // Painting runs last, after the transforms above are in place.
            Paint();


        }



        /// <summary>
        /// Builds a lighter copy holding a cloned parent model, cloned aligners and the id fields.
        /// Mesh, brackets and collections are not copied.
        /// </summary>
        public override object SimpleClone()
        {
            var result = new ToothArcadVisual3D
            {
                ParentTheModel = (TheModel)ParentTheModel.Clone(),
                ObjectId = ObjectId,
                ADAToothIdIndex = ADAToothIdIndex,
                Extracted = Extracted,
                Aligners = Aligners.Clone(),
            };
            // Axis transforms are rebuilt per cloned aligner key by reading this tooth's own axis
            // transforms; keys with no axis transform are left out of the dictionary.
            result.AxisTransformations = new Dictionary<int, Matrix3D>();
            foreach (var aligner in result.Aligners)
            {
                var axisTransform = GetAxisTransform3D(aligner.internal_key);
                if (axisTransform != null)
                {
                    var matrix = axisTransform.Clone().Value;
                    result.AxisTransformations.Add(aligner.internal_key, matrix);
                }


            }
            return result;
        }


        /// <summary>
        /// Replaces MaxSpeedData with a fresh object, then copies limits from the first portal
        /// speed entry whose Tooth equals ToothId. With no speed list or no match, the fresh
        /// defaults stay.
        /// </summary>
        private void InitiateMaxSpeedData()
        {
            MaxSpeedData = new MaxSpeedData();
           

           


            if (this.MainWindow._portalConfig.MovementSpeeds!=null) {
                var _toothMaxSpeed = this.MainWindow._portalConfig.MovementSpeeds.FirstOrDefault(p => p.Tooth == ToothId);
                if (_toothMaxSpeed != null)
                {

                    MaxSpeedData.Speed = _toothMaxSpeed.Speed;
                    MaxSpeedData.SpeedRatio = _toothMaxSpeed.SpeedRatio;
                    MaxSpeedData.TranslationSpeed = _toothMaxSpeed.TranslationSpeed;
                    MaxSpeedData.RotationSpeed = _toothMaxSpeed.RotationSpeed;

                    MaxSpeedData.AngulationDistal = _toothMaxSpeed.ADistal;
                    MaxSpeedData.AngulationMesial = _toothMaxSpeed.AMesial;
                    MaxSpeedData.Extrude = _toothMaxSpeed.Extrude;
                    //extrude intrude ExtrudeIntrude
                    MaxSpeedData.Intrude = _toothMaxSpeed.Intrude;
                    //BuccoLingula InclinationBuccalLingual
                    MaxSpeedData.InclinationBuccal = _toothMaxSpeed.IBuccal;
                    MaxSpeedData.InclinationLingual = _toothMaxSpeed.ILingual;
                    //Distomesial RotationDistalMesial
                    MaxSpeedData.RotationDistal = _toothMaxSpeed.RDistal;
                    MaxSpeedData.RotationMesial = _toothMaxSpeed.RMesial;
                    // buccalingula TranslationBuccalLingual
                    MaxSpeedData.TranslationBuccal = _toothMaxSpeed.TBuccal;
                    MaxSpeedData.TranslationLingual = _toothMaxSpeed.TLingual;
                    //distomesial MaxTranslationDistalMesial
                    MaxSpeedData.TranslationDistal = _toothMaxSpeed.TDistal;
                    MaxSpeedData.TranslationMesial = _toothMaxSpeed.TMesial;
                    

                    // Only aligners with a positive key that are marked IsSetup and have not yet
                    // had speed data applied receive the limits. ToList takes a snapshot before
                    // the loop writes to the aligners.
                    foreach (var aligner in Aligners.Where(p=>p.Key>0 && p.IsSetup).ToList())
                    {
                        if (!aligner.MaximumSpeedDataApplied)
                        {
                            aligner.MaxSpeed = _toothMaxSpeed.Speed;
                            aligner.TranslationMultiplyer = _toothMaxSpeed.SpeedRatio;
                            aligner.MaxTranslationSpeed = _toothMaxSpeed.TranslationSpeed;
                            aligner.MaxRotationAngulationSpeed = _toothMaxSpeed.RotationSpeed;

                            aligner.MaximumSpeedData.Speed = _toothMaxSpeed.Speed;
                            aligner.MaximumSpeedData.SpeedRatio = _toothMaxSpeed.SpeedRatio;
                            aligner.MaximumSpeedData.TranslationSpeed = _toothMaxSpeed.TranslationSpeed;
                            aligner.MaximumSpeedData.RotationSpeed = _toothMaxSpeed.RotationSpeed;
                            //ANGULATION
                            aligner.MaximumSpeedData.AngulationDistal = _toothMaxSpeed.ADistal;
                            aligner.MaximumSpeedData.AngulationMesial = _toothMaxSpeed.AMesial;
                            aligner.MaximumSpeedData.Extrude = _toothMaxSpeed.Extrude;
                            aligner.MaximumSpeedData.Intrude = _toothMaxSpeed.Intrude;
                            //BuccoLingula InclinationBuccalLingual
                            aligner.MaximumSpeedData.InclinationBuccal = _toothMaxSpeed.IBuccal;
                            aligner.MaximumSpeedData.InclinationLingual = _toothMaxSpeed.ILingual;
                            //Distomesial RotationDistalMesial
                            aligner.MaximumSpeedData.RotationDistal = _toothMaxSpeed.RDistal;
                            aligner.MaximumSpeedData.RotationMesial = _toothMaxSpeed.RMesial;
                            // buccalingula TranslationBuccalLingual
                            aligner.MaximumSpeedData.TranslationBuccal = _toothMaxSpeed.TBuccal;
                            aligner.MaximumSpeedData.TranslationLingual = _toothMaxSpeed.TLingual;
                            //distomesial MaxTranslationDistalMesial
                            aligner.MaximumSpeedData.TranslationDistal = _toothMaxSpeed.TDistal;
                            aligner.MaximumSpeedData.TranslationMesial = _toothMaxSpeed.TMesial;
                        }
                    }
                }

            }
        }


     

        public int SequencingDelay { get; set; }
        public List<DelayStep> DelaySteps { get; set; }
        public List<ToothPenetrationData> PenetrationData { get; set; }
        public ToothCollision ToothCollision { get; set; }
        public MovementsCalculator MovementsCalculator { get; set; }

        /// <summary>
        /// Recomputed on every read; nothing is cached.
        /// </summary>
        public Rect3D ToothBox
        {
            get
            {
                return this.CalculateBox(null, true);
            }
        }


        public bool showTag { get; set; }

        public MaxSpeedData MaxSpeedData { get; set; }

        public void CalculateEdgePoints()
        {
            
            return;
        }

        /// <summary>
        /// Taken from the content model's bounds, so the visual's own Transform, which
        /// GetFinalTransform3D feeds, does not move this point.
        /// </summary>
        public Point3D PreTreatmentCenter
        {
            get
            {

                return Content.Bounds.GetCenter();
            }

        }

        public List<Point3D> EdgePoints { get; set; }

        public IDictionary<int, Point3D> ReChargedEdgePoints { get; set; }

        /// <summary>
        /// Returns the identity transform for a section with no aligner, so callers never get null.
        /// </summary>
        public Transform3D FinalTransform3DBySection(int section)
        {
            if (!Aligners.ContainsKey(section))
            {
                return Transform3D.Identity;
            }
            else
            {
                return Aligners[section].Transformation;
            }
        }

        /// <summary>
        /// Aligner mode: uses the aligner for GetSection(this); failing that, blends
        /// OriginalTransform3D toward aligner 100 at the current section (100 in post simulation);
        /// failing that, identity. Otherwise it combines PostTreatmentTransform with LastRevision
        /// or PrevoiusTransform, depending on ShowDoctorsTransformation, and blends that by section
        /// out of 100. Sections 1 to 99 go through the cache; section 0, section 100 and values
        /// outside that range return the blend directly.
        /// </summary>
        public override Transform3D GetFinalTransform3D(Transform3D toothTransform = null)
        {
            if (MainWindow.Aligner)
            {
                if (Aligners.ContainsKey(MainViewModel.ModelStatus.GetSection(this)))
                {
                    return Aligners[MainViewModel.ModelStatus.GetSection(this)].Transformation;
                }
                else if (Aligners.ContainsKey(100))
                {
                    return GarroTors.GetDividedTransform3DGroup(OriginalTransform3D, Aligners[100].Transformation, 100,
                        SimulatePostMode ? 100 : MainViewModel.ModelStatus.Section);
                }
                else return Transform3D.Identity;
            }
            else
            {
                var section = SimulatePostMode ? 100 : MainViewModel.ModelStatus.Section;
                var postTreatmentTransform = GarroTors.GetDividedTransform3DGroup(OriginalTransform3D,
                    Transform3DHelper.CombineTransform(PostTreatmentTransform,
                    ArcadViewPort.ShowDoctorsTransformation ? LastRevision : PrevoiusTransform), 100, section);
                // For example section 40: the blended matrix is looked up first, and only on a
                // miss is GetTransformationForSimulatedSection(40) computed and stored.
                if (section > 0 && section < 100)
                {
                    if (CalculatedTransformations.ContainsKey(postTreatmentTransform.Value))
                    {
                        return CalculatedTransformations[postTreatmentTransform.Value];
                    }
                    Transform3D newFinalTransform = GetTransformationForSimulatedSection(section);
                    CalculatedTransformations.Add(postTreatmentTransform.Value, newFinalTransform);
                    return newFinalTransform;
                }
                return postTreatmentTransform;
            }
        }

        private void ReviseSetupControl_ReapplyTooth(object sender, EventArgs e)
        {
            if (IsSelected)
            {
                ReapplyTooth();
            }
        }

        /// <summary>
        /// Does nothing without a bracket. The tooth is seated while in post simulation, the
        /// bracket records a revision, and pre simulation is restored before both transforms are
        /// refreshed.
        /// </summary>
        public void ReapplyTooth()
        {
            if (MyBracket != null)
            {               
                    SimulatePost();

                    this.MoveToBracket(); MyBracket.AddBracketRevision();

                    SimulatePre();

                    if (MyBracket != null)
                        MyBracket.Transform = MyBracket.GetFinalTransform3D();

                // LastRevision is renewed before Transform is recomputed, so the redraw uses the
                // renewed group.
                LastRevision = GarroTors.ReNew(LastRevision);

                Transform = this.GetFinalTransform3D();
                
            }
        }

        /// <summary>
        /// Reads ModelStatus.Section directly, while GetFinalTransform3D in aligner mode uses
        /// GetSection(this); the two can pick different aligners. Returns null when the section has
        /// no aligner.
        /// </summary>
        public Aligner CurrentAligner
        {
            get
            {
                return Aligners.ContainsKey(MainViewModel.ModelStatus.Section) ? Aligners[MainViewModel.ModelStatus.Section] : null;
            }

        }

        /// <summary>
        /// Only the ToothNormal colour is replaced: it turns yellow while the T key is held on a
        /// tooth with no id (index -1 or empty id), and FloralWhite otherwise. Any other base
        /// colour passes through.
        /// </summary>
        public override System.Windows.Media.Color Color
        {
            get
            {
                if (base.Color == ToothNormal)
                {
                    if ((ToothIdIndex == -1 || ToothId == "") && Keyboard.IsKeyDown(Key.T))
                    {
                        return Colors.Yellow;
                    }
                }

                var aligner = MainWindow.ShowAlignerControls ? CurrentAligner : null;

                if (base.Color == ToothNormal)
                {

                    if (Aligners.ContainsKey(MainViewModel.ModelStatus.Section))
                    {
                        var tooth = Aligners[MainViewModel.ModelStatus.Section].Speed;
                    }
                    return Colors.FloralWhite;
                }

                return base.Color;
            }

        }

        public void ReviseSetupControl_ReapplyBracket(object sender, EventArgs e)
        {
            if (IsSelected)
            {
                if (MyBracket != null)
                {
                    MyBracket.ReapplyBracket();
                }
            }
        }

        /// <summary>
        /// Stores a plain matrix snapshot, so later changes to the live transform groups do not
        /// alter it.
        /// </summary>
        internal void BackupCurrentTransformation()
        {
            CurrentTransformation = GetFinalTransform3D().Value;
        }

        /// <summary>
        /// Seats the tooth on the bracket in three phases: translate a hit point onto the bracket
        /// base centre, tilt about four edge midpoints, then shift along the bracket axis by the
        /// deepest box-point offset plus penetration. All bracket points are bracket-local and go
        /// through bracket.Transform first.
        /// </summary>
        public void MoveToBracket(ISurface bracket = null, double penetration = 0)
        {
            if (bracket == null)
                bracket = MyBracket;
            if (bracket?.BracketPoints == null)
            {
                return;
            }
            //lastRevision keeps parameters

            var temp = LastRevision.Clone();
            // Aligner mode is switched off for the duration, so GetFinalTransform3D takes the
            // LastRevision path. LastRevision restarts from the current section's aligner, which
            // must exist or the indexer throws. The flag is restored at the end.
            bool modelInAlignerMode = false;
            if (MainWindow.Aligner)
            {
                modelInAlignerMode = true;
                MainWindow.Aligner = false;
                LastRevision = new Transform3DGroup();

                LastRevision.Children.Add(Aligners[MainViewModel.ModelStatus.Section].Transformation);
            }
            bool contact = true;
            // Cast from the bracket base centre, with the axis point and BasePoint1 giving the
            // direction, against this tooth.
            var ray = MyContainer.GetNearestHitPoint(this, bracket.Transform.Transform(bracket.BracketPoints.BasePointCenter), bracket.Transform.Transform(bracket.BracketPoints.AxisPoint), bracket.Transform.Transform(bracket.BracketPoints.BasePoint1));
            if (ray != null)
            {
                // Moves the tooth so the hit point lands on the base centre. The hit position is
                // mapped through the hit visual's final transform because ray positions are in
                // model space.
                LastRevision.Children.Add(new TranslateTransform3D(bracket.Transform.Transform(bracket.BracketPoints.BasePointCenter) - ((ArcadVisual3D)ray.Visual).GetFinalTransform3D().Transform(ray.Position)));
                Transform = this.GetFinalTransform3D();
            }

            // Probe points sit at the four base-edge midpoints. Points 14 and 23 tilt about the
            // axis between the 3-4 and 1-2 midpoints; points 12 and 34 tilt about the axis between
            // the 2-3 and 1-4 midpoints. The 23 and 34 probes use half the angle.
            List<Modifications.SurfacePoints> surfacepoints = new List<Modifications.SurfacePoints>();
            surfacepoints.Add(new Modifications.SurfacePoints { Point3D = bracket.Transform.Transform(bracket.BracketPoints.BasePoint14), RotationAxis = bracket.Transform.Transform(bracket.BracketPoints.BasePoint1).GetCenterPoint3D(bracket.Transform.Transform(bracket.BracketPoints.BasePoint2)) - bracket.Transform.Transform(bracket.BracketPoints.BasePoint3).GetCenterPoint3D(bracket.Transform.Transform(bracket.BracketPoints.BasePoint4)) });
            surfacepoints.Add(new Modifications.SurfacePoints { Point3D = bracket.Transform.Transform(bracket.BracketPoints.BasePoint23), Half = true, RotationAxis = bracket.Transform.Transform(bracket.BracketPoints.BasePoint1).GetCenterPoint3D(bracket.Transform.Transform(bracket.BracketPoints.BasePoint2)) - bracket.Transform.Transform(bracket.BracketPoints.BasePoint3).GetCenterPoint3D(bracket.Transform.Transform(bracket.BracketPoints.BasePoint4)) });
            surfacepoints.Add(new Modifications.SurfacePoints { Point3D = bracket.Transform.Transform(bracket.BracketPoints.BasePoint12), RotationAxis = bracket.Transform.Transform(bracket.BracketPoints.BasePoint1).GetCenterPoint3D(bracket.Transform.Transform(bracket.BracketPoints.BasePoint4)) - bracket.Transform.Transform(bracket.BracketPoints.BasePoint2).GetCenterPoint3D(bracket.Transform.Transform(bracket.BracketPoints.BasePoint3)) });
            surfacepoints.Add(new Modifications.SurfacePoints { Point3D = bracket.Transform.Transform(bracket.BracketPoints.BasePoint34), Half = true, RotationAxis = bracket.Transform.Transform(bracket.BracketPoints.BasePoint1).GetCenterPoint3D(bracket.Transform.Transform(bracket.BracketPoints.BasePoint4)) - bracket.Transform.Transform(bracket.BracketPoints.BasePoint2).GetCenterPoint3D(bracket.Transform.Transform(bracket.BracketPoints.BasePoint3)) });

            // Each probe tries rotating by minus the angle about the base centre. If that
            // increases the distance to the new hit, the step is replaced by plus the angle.
            // Example: angle 6°, Half probe: tries -3°; if the gap grows from 0.4 to 0.7 the step
            // becomes +3°.
            foreach (Modifications.SurfacePoints point in surfacepoints)
            {
                Point3D p = point.Point3D;
                var ray2 = MyContainer.GetNearestHitPoint(this, p, bracket.Transform.Transform(bracket.BracketPoints.AxisPoint), bracket.Transform.Transform(bracket.BracketPoints.BasePoint1));
                // A miss ends the probing, so later probes in the list are skipped.
                if (ray2 == null)
                {
                    break;
                }
                double dist = p.DistanceTo(((ArcadVisual3D)ray2.Visual).GetFinalTransform3D().Transform(ray2.Position));
                double rotationangle = Vector3D.AngleBetween(bracket.Transform.Transform(bracket.BracketPoints.BasePointCenter) - p, bracket.Transform.Transform(bracket.BracketPoints.BasePointCenter) - ((ArcadVisual3D)ray2.Visual).GetFinalTransform3D().Transform(ray2.Position));
                LastRevision.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(point.RotationAxis, (point.Half ? rotationangle / 2 : rotationangle) * (-1)), bracket.Transform.Transform(bracket.BracketPoints.BasePointCenter)));
                // Redrawn after each step so the next ray cast sees the rotated tooth.
                Transform = this.GetFinalTransform3D();
                if (dist < p.DistanceTo(((ArcadVisual3D)ray2.Visual).GetFinalTransform3D().Transform(ray2.Position)))
                {
                    LastRevision.Children.RemoveAt(LastRevision.Children.Count - 1);
                    LastRevision.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(point.RotationAxis, (point.Half ? rotationangle / 2 : rotationangle) * (1)), bracket.Transform.Transform(bracket.BracketPoints.BasePointCenter)));
                    Transform = this.GetFinalTransform3D();
                }
            }
            if (contact)
            {
                List<Point3D> bracketBox = new List<Point3D>();
                bracketBox.Add(bracket.BracketPoints.BasePoint12);
                bracketBox.Add(bracket.BracketPoints.BasePoint23);
                bracketBox.Add(bracket.BracketPoints.BasePoint34);
                bracketBox.Add(bracket.BracketPoints.BasePoint14);
                bracketBox.Add(bracket.BracketPoints.BasePoint1);
                bracketBox.Add(bracket.BracketPoints.BasePoint2);
                bracketBox.Add(bracket.BracketPoints.BasePoint3);
                bracketBox.Add(bracket.BracketPoints.BasePoint4);

                // Starts at 1000 so any real hit replaces it. If no box point hits, no shift
                // along the axis is applied.
                double minDistance = 1000;
                bool anyHit = false;
                foreach (Point3D p in bracketBox)
                {
                    // Box corners and edge midpoints are bracket-local and are mapped to world
                    // space before casting.
                    Point3D point = bracket.Transform.Transform(p);
                    var ray2 = MyContainer.GetNearestHitPoint(this, point, bracket.Transform.Transform(bracket.BracketPoints.AxisPoint), bracket.Transform.Transform(bracket.BracketPoints.BasePoint1));
                    if (ray2 != null)
                    {
                        anyHit = true;
                        double dist = point.DistanceTo(((ArcadVisual3D)ray2.Visual).GetFinalTransform3D().Transform(ray2.Position));
                        // Hits not flagged Inverse count as negative, and the minimum keeps the
                        // most negative. Example: 0.3 with Inverse and 0.5 without give 0.3 and
                        // -0.5, so -0.5 is kept.
                        if (!ray2.Inverse)
                        {
                            dist *= -1;
                        }
                        if (dist < minDistance)
                        {
                            minDistance = dist;
                        }
                    }
                }
                // Unit vector from BasePoint1 toward the axis point. With the example above and
                // penetration 0.1 the tooth moves -0.4 along it.
                Vector3D Axis = bracket.Transform.Transform(bracket.BracketPoints.AxisPoint) - bracket.Transform.Transform(bracket.BracketPoints.BasePoint1);
                Axis.Normalize();

                minDistance += penetration;
                if (anyHit)
                    LastRevision.Children.Add(new TranslateTransform3D(Axis * minDistance));
                // The seated result is written back to the current section's aligner when one
                // exists.
                if (Aligners.ContainsKey(MainViewModel.ModelStatus.Section))
                    Aligners[MainViewModel.ModelStatus.Section].Transformation = LastRevision;
            }
            else
            {
                LastRevision = temp;
            }
            if (modelInAlignerMode) { MainWindow.Aligner = true; }
            if (MyBracket != null)
                MyBracket.Contact = contact;
        }
        public Transform3D PostTreatmentTransform { get; set; }
        public Transform3D OriginalPostTreatmentTransform { get; set; }
        /// <summary>
        /// After the base update, links the bracket whose ObjectId equals the ALB file's MyObject,
        /// searching the given visuals or all visuals. A match that is not a BracketArcadVisual3D
        /// caches null, so MyBracket falls back to the nearest bracket.
        /// </summary>
        public override void UpdateMyObject(List<ArcadVisual3D> visuals = null)
        {
            base.UpdateMyObject();
            var myvisuals = visuals ?? MainViewModel.AllVisuals;
            if (ParentTheModel.ALBFile != null && ParentTheModel.ALBFile.MyObject != null)
            {
                var _myBracket = myvisuals.FirstOrDefault(p => p.ObjectId == ParentTheModel.ALBFile.MyObject);
                if (_myBracket != null)
                {
                    this._myBracket = _myBracket as BracketArcadVisual3D;
                }
            }
        }
        /// <summary>
        /// On first use picks the arch bracket whose Center is nearest this tooth's Center; on a
        /// tie the earlier bracket stays. With no arch brackets it returns null.
        /// </summary>
        public BracketArcadVisual3D MyBracket
        {
            get
            {
                if (_myBracket == null)
                {
                    var brackettemp = ArchBrackets.FirstOrDefault();
                    if (brackettemp != null)
                    {
                        var dist = brackettemp.Center.DistanceTo(this.Center);
                        var best = ArchBrackets.First();
                        foreach (BracketArcadVisual3D bracket in ArchBrackets)
                        {
                            if (bracket.Center.DistanceTo(this.Center) < dist)
                            {
                                dist = bracket.Center.DistanceTo(this.Center);
                                best = bracket;
                            }
                        }
                        _myBracket = best;
                    }
                    else { return null; }
                }

                // The cached bracket is returned only while its MyTooth is this tooth; otherwise
                // null is returned but the cache is kept.
                if (Equals(_myBracket.MyTooth, this))
                    return _myBracket;

                return null;
            }
        }
        /// <summary>
        /// Translations go through ApplyTransform and stop there. Rotations are composed onto
        /// Content.Transform instead of the visual's Transform.
        /// </summary>
        private void ToothArcadVisual3D_Transformed(object sender, TransformEventArgs e)
        {
            TranslateTransform3D track;
            if (e.TransformType == TransformType.Translate)
            {
                track = new TranslateTransform3D(e.TranslateVector3D);
                ApplyTransform(track);
                return;
            }
            var axis = e.TranslateVector3D;
            // For left or right drags in an orthographic view, the camera's look direction
            // replaces the event vector as the rotation axis.
            if (e.Direction == Direction.Right || e.Direction == Direction.Left)
            {
                if (ArcadViewPort.Camera is OrthographicCamera camera)
                {
                    axis = camera.LookDirection;
                }
            }

            // Rotates about the centre of the content bounds.
            var center = Helpers.RevisionHelper.GetCenterfromBounds(Content.Bounds);
            var newTransformation = new RotateTransform3D(new AxisAngleRotation3D(axis, e.RotationAngle))
            {
                CenterX = center.X,
                CenterY = center.Y,
                CenterZ = center.Z
            };

            // The previous content transform is kept as the first child, so each rotation nests
            // one more group around the earlier ones.
            var transforms = new Transform3DGroup();
            transforms.Children.Add(Content.Transform);
            transforms.Children.Add(newTransformation);
            Content.Transform = transforms;
        }

        /// <summary>
        /// Adds a collapsed "Test" menu item wired to test_Click.
        /// </summary>
        protected override void CreateContextMenu()
        {
            base.CreateContextMenu();
            var editinAbutmentDesigner = this._galronexContextMenu.CreateItem("Test");
            editinAbutmentDesigner.Click += new RoutedEventHandler(test_Click);
            editinAbutmentDesigner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Adds a blue bounding box of the content bounds, line thickness 1, to the viewport as a
        /// separate visual.
        /// </summary>
        void test_Click(object sender, RoutedEventArgs e)
        {
            var builder = new MeshBuilder();

            builder.AddBoundingBox(Content.Bounds, 1);

            ArcadViewPort.Children.Add(builder.ToModelVisual3D(Materials.Blue));
        }

        /// <summary>
        /// Each box is taken in its own container's transform, so teeth in differently placed
        /// containers are compared in their placed positions.
        /// </summary>
        public IEnumerable<ToothArcadVisual3D> GetIntersectingOpositArchVisual3Ds()
        {
            var visuals = GetOpositArchVisual3Ds();
            var myBounds = this.FindBounds(MyContainer.Transform);
            return visuals.Where(visual => myBounds.IntersectsWith(visual.FindBounds(visual.MyContainer.Transform)));
        }

        /// <summary>
        /// Keeps teeth of exactly this runtime type, not subclasses, whose parent model is on the
        /// other arch.
        /// </summary>
        public IEnumerable<ToothArcadVisual3D> GetOpositArchVisual3Ds()
        {
            return MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.GetType() == GetType()).Where(p => p.ParentTheModel.Arch != ParentTheModel.Arch);
        }

        /// <summary>
        /// Returns +Y for any arch other than Upper and -Y for Upper.
        /// </summary>
        public Vector3D GetOpositArchRayVector()
        {
            // downJaw and righ Jaw normal ray
            return ParentTheModel.Arch != GarroLix.Tools.Arches.Upper ?
                new Vector3D(0, 1, 0) :
                new Vector3D(0, -1, 0);
        }
    }
}
