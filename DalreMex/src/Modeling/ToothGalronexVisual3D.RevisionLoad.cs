/*
 * Holds the saved-plan side of a tooth visual. It finds neighbouring teeth in the same arch and
 * chooses between backup and stripped geometry when the tooth is shown. LoadRevision rebuilds the
 * tooth's transforms, aligner stages, slider sections, attachments and bracket state from one
 * named setup in ToothApiData, then repaints. GetCloudRevision does the reverse, collecting the
 * current aligners, attachments, strippers, delay steps and IPR override into a CloudItemRevision.
 * The axis loaders set the axis visual's transform between a show and a hide of the axis.
 */
using DalreMex.Aligners;
using DalreMex.Extensions;
using DalreMex.Management;
using DalreMex.Presentation.Controls;
using DalreMex.Presentation.ViewModels;
using DalreMex.Processing;
using GalronexAPIWrapper.Models.CloudModels;
using GalronexAPIWrapper.Models.Database;
using GalronexVsiModel;
using DigitalRune.Mathematics;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        /// <summary>
        /// Per-tooth saved data; its SetupList, keyed by setup name, is the source LoadRevision
        /// reads and the dictionary later kept as PreviousSetups.
        /// </summary>
        public ToothAxisData ToothApiData { get; set; }

        /// <summary>
        /// Show uses this only when it is non-null; it is the geometry displayed before StripStage
        /// or when IPR is disabled.
        /// </summary>
        public Geometry3D BackupGeometry { get; set; }
        /// <summary>
        /// First section at which StrippedGeometry replaces BackupGeometry; for StripStage 3,
        /// sections 0–2 show the backup and section 3 onward shows the stripped mesh.
        /// </summary>
        public int StripStage { get; set; }
        public MeshGeometry3D StrippedGeometry { get; set; }

        /// <summary>
        /// Nearest non-extracted tooth with a higher ADA index in the same arch whose ObjectId is a
        /// key of the arch base's LoopTeethPairsInGum; with ADA index 5 and looped teeth at 7 and 9
        /// it returns 7, or null if none qualify.
        /// </summary>
        public ToothGalronexVisual3D NextToothWithLoop
        {
            get
            {
                // The first base visual of this arch supplies the ObjectId used to index
                // MainModelManager.Bases.
                var arch = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == this.ParentTheModel.Arch);
                return AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == this.ParentTheModel.Arch && p.ADAToothIdIndex > this.ADAToothIdIndex && !p.Extracted && this.MainViewModel.MainModelManager.Bases[arch.ObjectId].LoopTeethPairsInGum.ContainsKey(p.ObjectId)).OrderBy(p => p.ADAToothIdIndex).FirstOrDefault();
            }
        }

        /// <summary>
        /// Mirror of NextToothWithLoop: the nearest looped, non-extracted tooth with a lower ADA
        /// index, found by descending order.
        /// </summary>
        public ToothGalronexVisual3D PreviousToothWithLoop
        {
            get
            {
                var arch = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == this.ParentTheModel.Arch);
                return AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == this.ParentTheModel.Arch && p.ADAToothIdIndex < this.ADAToothIdIndex && !p.Extracted && this.MainViewModel.MainModelManager.Bases[arch.ObjectId].LoopTeethPairsInGum.ContainsKey(p.ObjectId)).OrderByDescending(p => p.ADAToothIdIndex).FirstOrDefault();
            }
        }

        /// <summary>
        /// Next tooth along the same quadrant by ToothIdIndex, or null at the last tooth of the
        /// quadrant.
        /// </summary>
        public ToothGalronexVisual3D DistalTooth
        {
            get
            {
                return AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == this.ParentTheModel.Arch && p.ToothQuadrant == ToothQuadrant && p.ToothIdIndex > ToothIdIndex).OrderBy(p => p.ToothIdIndex).FirstOrDefault();
            }
        }

        /// <summary>
        /// Nearest lower ToothIdIndex in the same quadrant; at the first tooth of a quadrant there
        /// is none, so it falls back to the lowest-index tooth of another quadrant in the arch,
        /// crossing the midline.
        /// </summary>
        public ToothGalronexVisual3D MesialTooth
        {
            get
            {
                var toReturn = AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == this.ParentTheModel.Arch && p.ToothQuadrant == ToothQuadrant && p.ToothIdIndex < ToothIdIndex).OrderByDescending(p => p.ToothIdIndex).FirstOrDefault();
                return toReturn ?? AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == this.ParentTheModel.Arch && p.ToothQuadrant != ToothQuadrant).OrderBy(p => p.ToothIdIndex).FirstOrDefault();
            }
        }

        /// <summary>
        /// Refreshes the visual after the base Show: suggestions, stripped or backup geometry, and
        /// the tag.
        /// </summary>
        public override void Show()
        {
            base.Show();

            // Attachment suggestions are recomputed only when this tooth is selected, the
            // suggestions box is checked and edit mode is on.
            if (IsSelected && MainWindow.showSuggestions.IsChecked && MainWindow.edit_mode)
            {
                ProcessAttachmentOptions(false);
            }

            if (BackupGeometry != null)
            {
                // IPR disabled forces the unstripped backup regardless of section; otherwise the
                // current section is compared with StripStage.
                if (MainWindow.MainViewModel.ModelStatus.Section < StripStage || GalronexViewPort.DisableIPR)
                {
                    Content.ToGeometryModel3D().Geometry = BackupGeometry;
                }
                else
                {
                    // At or past StripStage with no stripped mesh, the geometry is left as it was.
                    if(StrippedGeometry != null)
                    {
                        Content.ToGeometryModel3D().Geometry = (Geometry3D)StrippedGeometry;
                    }
                }
            }
            ShowTag(MainWindow.tag_visibility);
        }

        /// <summary>
        /// Rebuilds this tooth's plan from the saved setup named lastSetupName. Each lookup of
        /// SetupList[lastSetupName] is guarded by a ContainsKey check, so a missing setup is
        /// skipped rather than throwing.
        /// </summary>
        public void LoadRevision(string lastSetupName)
        {
            // Both start at identity, so a setup name missing from SetupList leaves the revised
            // transform at identity.
            PostTreatmentTransform = Transform3D.Identity;
            Matrix3D transform = Transform3D.Identity.Value;
            if (ToothApiData.SetupList.ContainsKey(lastSetupName))
            {
                transform = ToothApiData.SetupList[lastSetupName].ToothRevision;
                // Pontic(true) calls Show immediately, before the revised transform list below is
                // rebuilt.
                if (ToothApiData.SetupList[lastSetupName].Pontic) Pontic(true);

                if (ToothApiData.SetupList[lastSetupName].Aligners != null && ToothApiData.SetupList[lastSetupName].Aligners.Keys.Count > 0)
                {
                    // A new list replaces any earlier aligners; entries are appended in ascending
                    // stage key order so the linked list follows stage order.
                    Aligners = new AlignersLinkedList(this);
                    foreach (var item in ToothApiData.SetupList[lastSetupName].Aligners.OrderBy(p => p.Key))
                    {
                        Aligners.AddLast(new Aligner(item.Key, this)
                        {
                            Speed = item.Value.Speed,
                            Transformation = new MatrixTransform3D(item.Value.Aligner)
                        });
                    }
                    // The last stage overrides ToothRevision: with aligner keys 0, 5 and 12, the
                    // matrix saved at key 12 becomes the revised transform.
                    transform = ToothApiData.SetupList[lastSetupName].Aligners[ToothApiData.SetupList[lastSetupName].Aligners.Keys.Max()].Aligner;
                }
            }

            // Index 0 is an empty group and index 1 holds the chosen transform, giving a start and
            // an end pose.
            RevisedTransformationList = new ObservableCollection<Transform3DGroup>()
            {
                new Transform3DGroup(),
                new Transform3DGroup()
                {
                    Children =
                    {
                        new MatrixTransform3D(transform)
                    }
                }
            };
            // PreviousSetups refers to the same dictionary object as ToothApiData.SetupList.
            PreviousSetups = ToothApiData.SetupList;

            // In aligner mode, when the slider still has a tick at 10 and this setup has more than
            // two aligner stages, the ticks are cleared so the loop below rebuilds them from real
            // stage keys.
            if (MainWindow.Aligner && MainWindow.SectionsSlider.Ticks.Contains(10) && ToothApiData.SetupList.ContainsKey(lastSetupName) && ToothApiData.SetupList[lastSetupName].Aligners != null && ToothApiData.SetupList[lastSetupName].Aligners.Count > 2)
            {
                MainWindow.SectionsSlider.Ticks = new DoubleCollection();
                MainWindow.SectionsSlider.TickPlacement = System.Windows.Controls.Primitives.TickPlacement.Both;
            }
            // Each aligner stage key without a slider tick gets a section through AddSection(key,
            // true); keys already present are not added twice.
            foreach (Aligner item in Aligners)
            {
                if(!MainWindow.SectionsSlider.Ticks.Contains(item.Key))
                {
                    MainViewModel.AddSection(item.Key, true);
                }
            }

            if (ToothApiData.SetupList.Keys.Contains(lastSetupName))
            {
                if (ToothApiData.SetupList[lastSetupName].Attachments != null)
                {
                    foreach (var item in ToothApiData.SetupList[lastSetupName].Attachments)
                    {
                        // Attachment files resolve under a Library folder beside the assembly; the
                        // full path is the cache key.
                        string path = System.IO.Path.Combine(MainWindow.AssemblyLocation, "Library", item.File);
                        Model3DGroup geometry = null;
                        // AttachmentGeometry caches parsed STL groups, so each file is read once
                        // and the same group is reused by later teeth.
                        if (MainViewModel.AttachmentGeometry.ContainsKey(path))
                        {
                            geometry = MainViewModel.AttachmentGeometry[path];
                        }
                        else
                        {
                            geometry = (new StLReader(null)).Read(path);
                            MainViewModel.AttachmentGeometry.Add(path, geometry);
                        }

                        Model3DGroup geometryModel3Ds = new Model3DGroup();

                        // Children with empty bounds are dropped, and only each child's Geometry
                        // is copied into a fresh GeometryModel3D, so other properties of the read
                        // models are not carried over.
                        foreach (var geometryModel3D in geometry.Children)
                        {
                            if (geometryModel3D.Bounds != Rect3D.Empty)
                            {
                                geometryModel3Ds.Children.Add(new GeometryModel3D
                                {
                                    Geometry = geometryModel3D.ToGeometryModel3D().Geometry
                                });
                            }
                        }
                        // Each attachment is placed with its saved matrix as pre-treatment
                        // transform and its saved FreeMode, then shown.
                        var vsi = new AttachmentVsiVisual(System.IO.Path.GetFileName(path), this, MainWindow.ViewPort1, MyContainer, geometryModel3Ds)
                        {
                            PreTreatmentTransform3D = new MatrixTransform3D(item.Transform),
                            changedDirection = true,
                            FreeMode = item.FreeMode
                        };

                        vsi.Show();
                    }
                }
            }

            // A bracket, if present, gets its saved revision appended and is either pinned to the
            // wire at the saved point or realigned.
            if (MyBracket != null)
            {
                bool fixedToWire = false;
                if(ToothApiData.SetupList != null && ToothApiData.SetupList.ContainsKey(lastSetupName))
                {
                    if (ToothApiData.SetupList[lastSetupName].BracketRevision.HasValue)
                    {
                        MyBracket.RevisedTransformationList.Add(new Transform3DGroup()
                        {
                            Children =
                            {
                                    new MatrixTransform3D(ToothApiData.SetupList[lastSetupName].BracketRevision.Value)
                            }
                        });
                    }
                    if (ToothApiData.SetupList[lastSetupName].WireInfo != null && MyBracket.MyWire != null)
                    {
                        // Pinning records a clone of the wire plane transform and the saved
                        // nearest wire point instead of recomputing the position.
                        MyBracket.FixedToWire = true;
                        MyBracket.PreviousAppliedTransform = MyBracket.MyWire.Plane.Transform.Clone();
                        MyBracket.WireIndex = ToothApiData.SetupList[lastSetupName].WireInfo.NearestWirePoint;
                        fixedToWire = true;
                    }
                }

                // Reached both when the setup is missing and when it has no wire info or the
                // bracket has no wire.
                if(fixedToWire == false)
                    MyBracket.AlignToWire(false, true, false, false);
            }

            // Repaints once after geometry, aligners, attachments and bracket state are all in
            // place.
            Paint();
        }

        /// <summary>
        /// Evaluated on every enumeration by filtering VsiList for attachments whose MyTooth equals
        /// this tooth.
        /// </summary>
        public IEnumerable<AttachmentVsiVisual> MyAttachments
        {
            get
            {
                return MainViewModel.VsiList.OfType<AttachmentVsiVisual>().Where(p => Equals(p.MyTooth, this));
            }
        }

        /// <summary>
        /// Sets the flag and calls Show so the visual is refreshed at once.
        /// </summary>
        public void Pontic(bool isPontic)
        {
            IsPontic = isPontic;
            Show();
        }

        public bool IsPontic { get; set; }

        public MeshGeometry3D ContactPositionsBk { get; set; }
        public Geometry3D OriginalGeometry { get; set; }
        /// <summary>
        /// Each stripper is saved by GetCloudRevision with its transform, size, section and the
        /// ObjectIds of its two teeth.
        /// </summary>
        public List<Stripper> Strippers { get; set; }

        /// <summary>
        /// Snapshots the tooth's current plan into a cloud revision; aligner data is included only
        /// in aligner mode, otherwise an empty dictionary is saved.
        /// </summary>
        public CloudItemRevision GetCloudRevision()
        {
            // The IPR override is dropped (saved as null) when an original value exists and no
            // longer equals RealMaxPenetration; when kept, its start falls back from
            // OverridenIprStartAt to RealPenetrationStartAt if the former is empty. Objective is
            // saved only as whether one is set.
            CloudItemRevision result = new CloudItemRevision()
            {
                ObjectID = ObjectId,
                UniqueId = GetGeometryId(),
                Revision = new CloudToothRevision()
                {
                    ToothId = this.ToothId,
                    ToothIdIndex = ToothIdIndex,
                    ADAToothIdIndex = ADAToothIdIndex,
                    PostTreatmentTransform3D = LastRevision.Value,
                    Aligners = MainWindow.Aligner ? this.Aligners.ToDictionary(alig => alig.Key, alig => new AlignerSetup()
                    {
                        Aligner = alig.Value.Transformation.Value,
                        Speed = alig.Value.Speed,
                        TranslationSpeed = alig.TranslationSpeed,
                        AngulationRotationSpeed = alig.AngulationRotationSpeed,
                        IsSetup = alig.IsSetup,
                        MaxSpeed = alig.MaxSpeed,
                        MaxRotationAngulationSpeed = alig.MaxRotationAngulationSpeed,
                        MaxTranslationSpeed = alig.MaxTranslationSpeed,
                        TranslationMultiplyer = alig.TranslationMultiplyer,
                        Rotate = alig.Rotate,
                        CrownTip = alig.CrownTip,
                        TorqueUp = alig.TorqueUp,

                        Pontics = alig.Value.Pontics != null ? alig.Value.Pontics.Select(p => new PonticData
                        {
                            Id = p.Id,
                            Transformation = p.Transformation,
                            IsMirror = p.IsMirror,
                            RotateTranslateManipulatorTransform = p.RotateTranslateManipulatorTransform,
                            ScaleXNumber = p.ScaleXNumber,
                            ScaleXYZManipulatorTransform = p.ScaleXYZManipulatorTransform,
                            ScaleXYZNumber = p.ScaleXYZNumber,
                            ScaleYNumber = p.ScaleYNumber,
                            ScaleZNumber = p.ScaleZNumber
                        }).ToList() : null,
                        isEmptyDelay = alig.isEmptyDelay,
                        ToothMovementData = GetToothMovements(alig.Key),
                        MaxSpeedData = alig.MaximumSpeedData,
                        MaximumSpeedDataApplied = alig.MaximumSpeedDataApplied,
                        SequenceData = alig.SequenceData,
                        BiteJumpTransformation = alig.GumTransformation,
                        StartBiteJumpAligner = alig.StartBiteJumpAligner,
                        EndBiteJumpStage = alig.EndBiteJumpStage,
                        Objective = alig.Objective != null
                    }) : new Dictionary<int, AlignerSetup>(),
                    Extracted = this.Extracted,
                    Quadrant = ToothQuadrant.ToString(),
                    IsPontic = IsPontic,
                    AxisTransformation = AxisToothVisual?.OriginalTransform3D.Value,
                    Attachments = MyAttachments.Select(p => new AttachmentModel
                    {
                        File = p.File,
                        Transform = p.PreTreatmentTransform3D.Value,
                        StartStage = p.StartStage,
                        EndStage = p.EndStage,
                        Penetration = p.Penetration,
                        BracketPoints = p.BracketPointsFromApi,
                        IsLingual = p.Lingual,
                        IsPrecisionCut = p.PrecisionCut,
                        FreeMode = p.FreeMode,
                        Inverted = p.Inverted,
                    }).ToList(),
                    MyRootRevisions = MyRootRevisions,

                    Strippers = Strippers.Select(p => new StripperData
                    {
                        Transformation = p.Visual3D.Transform.Value,
                        Center = p.Center,
                        Size = p.Size,
                        Tooth1 = p.Tooth1.ObjectId,
                        Tooth2 = p.Tooth2.ObjectId,
                        Section = p.Section
                    }).ToList(),
                    TagTransform = TagTransform?.Value,
                    DelaySteps = DelaySteps.Select(p => new PocoDelaySteps
                    {
                        AlignerStart = p.alignerStart,
                        AlignerEnd = p.alignerEnd,
                        SetupNumber = p.SetupNumber,
                        fromSequencialization = p.fromSequencialization,
                        inSequencialization = p.inSequencialization,
                        isActive = p.isActive,
                        SpeedBLValue = p.SpeedBLValue,
                        SpeedMDValue = p.SpeedMDValue
                    }).ToList(),
                    OverridenIpr = OverridenIprOriginalValue != null && RealMaxPenetration != OverridenIprOriginalValue ? null : OverridenIpr,
                    OverridenIprStartingAt = OverridenIpr.HasValue && (OverridenIprOriginalValue == null || RealMaxPenetration == OverridenIprOriginalValue) ? !string.IsNullOrEmpty(OverridenIprStartAt) ? OverridenIprStartAt : RealPenetrationStartAt : OverridenIprStartAt,
                    OverridenIprOriginalValue = OverridenIprOriginalValue
                }
            };

            // Runs after the snapshot is built, so the saved revision holds the max-speed data as
            // it was before this call.
            InitiateMaxSpeedData();

            return result;
        }

        /// <summary>
        /// Shows the axis, sets its original transform and recomputes its final transform from it,
        /// then hides both the axis and its manipulator.
        /// </summary>
        public void LoadToothAxisTransform(Matrix3D transform)
        {
            ShowToothAxis();
            AxisToothVisual.OriginalTransform3D = new MatrixTransform3D(transform);
            AxisToothVisual.Transform = AxisToothVisual.GetFinalTransform3D();
            HideToothAxis();
            HideToothAxisManipulator();
        }

        public void LoadToothAxisTransform(int angle)
        {
            ShowToothAxis();
            // A rotation of angle degrees about the Y direction through the tooth Center; 90 gives
            // a quarter turn about a vertical line through the tooth.
            RotateTransform3D transform = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), angle), Center);
            AxisToothVisual.OriginalTransform3D = new MatrixTransform3D(transform.Value);
            AxisToothVisual.Transform = AxisToothVisual.GetFinalTransform3D();
            HideToothAxis();
            HideToothAxisManipulator();
        }
    }
}
