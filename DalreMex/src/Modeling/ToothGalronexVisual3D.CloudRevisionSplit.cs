/*
 * Loads a tooth's cloud revision into this visual and splits a movement across aligner stages.
 * LoadCloudRevision accepts a CloudToothRevision or its JSON. It sets the tooth identity, the
 * start and post-treatment transforms and the axis, rebuilds the Aligners list and registers its
 * sections, loads attachment meshes from the Library folder, then appends strippers and delay
 * steps. RemoveCloudRevision undoes the identity, transform, axis and attachment part of that
 * state. AlignerSplit works on the loaded Aligners list: it spreads the rotation and translation
 * between an earlier setup or objective stage and the current stage over intermediate stages,
 * closing a stage whenever a speed limit is reached, and holds the remaining stages up to the next
 * setup.
 */
using DalreMex.Aligners;
using DalreMex.Extensions;
using GarroTor;
using GarroLix.Revision;
using TorviLio;
using HelixToolkit.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Diagnostics;
using DalreMex.Properties;
using System.Reflection;
using System.Dynamic;
using System.Windows.Media;
using System.Xml.Serialization;
using System.IO;
using System.Linq.Expressions;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        /// <summary>
        /// Fills this tooth from a revision given either as a CloudToothRevision or as anything
        /// whose ToString() is its JSON. objectId is only used when the revision carries an empty
        /// ToothId. The Aligners list is replaced, while DelaySteps, CloudStrippers and the section
        /// slider are only added to in this method. A null result from deserialization leaves the
        /// tooth unchanged.
        /// </summary>
        public void LoadCloudRevision(dynamic revision, string objectId = null)
        {

            try
            {
                CloudToothRevision modelupdates = null;
                if (revision is CloudToothRevision)
                {
                    modelupdates = revision;
                }
                else
                {
                    // A value that is not already the typed revision is turned into text and
                    // parsed, so a JSON string or a Newtonsoft token both work.
                    modelupdates = JsonConvert.DeserializeObject<CloudToothRevision>(revision.ToString());
                }

                if (modelupdates != null)
                {
                    // Only an exactly empty ToothId falls back to the objectId map, and the lookup
                    // key is upper-cased first.
                    if (modelupdates.ToothId == "" && objectId != null)
                    {
                        ToothId = ObjectId2TeethId[objectId.ToUpper()];
                    }
                    else
                    {
                        ToothId = modelupdates.ToothId;
                    }

                    ToothIdIndex = modelupdates.ToothIdIndex;
                    // ADA numbers 1 to 32 stored in the revision are kept as they are. Any other
                    // value, including 0, is derived from ToothId through ADATeethNumering. A
                    // stored 5 on tooth UR5 is rewritten to 4.
                    if (modelupdates.ADAToothIdIndex > 0 && modelupdates.ADAToothIdIndex < 33)
                    {
                        ADAToothIdIndex = modelupdates.ADAToothIdIndex;
                        if (modelupdates.ADAToothIdIndex == 5 && ToothId == "UR5")
                            ADAToothIdIndex = 4;
                    }
                    else
                    {
                        ADAToothIdIndex = ADATeethNumering[ToothId];
                    }
                    // Index 0 is the untransformed start and index 1 the post-treatment pose, so
                    // after a load the list holds exactly these two entries.
                    RevisedTransformationList = new System.Collections.ObjectModel.ObservableCollection<Transform3DGroup>
                    {
                        //initial transformation
                        new Transform3DGroup(),
                        //last transformation
                        new Transform3DGroup {
                            Children = new Transform3DCollection {
                                new MatrixTransform3D(
                                    modelupdates.PostTreatmentTransform3D)
                            }
                        }
                    };

                    Extracted = modelupdates.Extracted;
                    IsPontic = modelupdates.IsPontic;

                    // A revision without an axis still calls LoadToothAxisTransform with the
                    // identity matrix, so the axis state is reloaded in both cases.
                    if (modelupdates.AxisTransformation.HasValue)
                    {
                        LoadToothAxisTransform(modelupdates.AxisTransformation.Value);
                    }
                    else
                    {
                        LoadToothAxisTransform(Matrix3D.Identity);
                    }

                    // A fresh list is created even when the revision has no aligners, which drops
                    // any stages from a previous load.
                    Aligners = new AlignersLinkedList(this);
                    List<GarroLix.Revision.AttachmentModel> newAttachments = new List<GarroLix.Revision.AttachmentModel>();
                    if (modelupdates.Aligners != null)
                    {
                        // Collects objectives seen since the last setup stage. They are handed to
                        // the next setup stage, so each setup owns the objectives of the stages
                        // before it.
                        LinkedList<Objectives> objectives = new LinkedList<DalreMex.Modeling.Objectives>();
                        // Keys are sorted ascending so the linked list is in stage order whatever
                        // the dictionary order is; the objective grouping below relies on that
                        // order.
                        foreach (var modelAligners in modelupdates.Aligners.OrderBy(p => p.Key))
                        {
                            // Each stored stage becomes an Aligner keyed by its stage number.
                            // Non-positive maximum speeds fall back to 0.25 and a non-positive
                            // TranslationMultiplyer falls back to 1, so AlignerSplit never divides
                            // by a zero multiplier. Missing nullable speeds become 0, pontics are
                            // copied field by field into new PonticData objects, and
                            // BiteJumpTransformation goes into GumTransformation.
                            var aligner = new Aligner(modelAligners.Key, this)
                            {
                                Speed = modelAligners.Value.Speed,
                                TranslationSpeed = modelAligners.Value.TranslationSpeed.GetValueOrDefault(),
                                AngulationRotationSpeed = modelAligners.Value.AngulationRotationSpeed.GetValueOrDefault(),

                                Transformation = new MatrixTransform3D(modelAligners.Value.Aligner),
                                IsSetup = modelAligners.Value.IsSetup,
                                MaxSpeed =  modelAligners.Value.MaxSpeed > 0 ?  modelAligners.Value.MaxSpeed : 0.25,
                                MaxRotationAngulationSpeed = modelAligners.Value.MaxRotationAngulationSpeed > 0 ? modelAligners.Value.MaxRotationAngulationSpeed : 0.25,
                                MaxTranslationSpeed = modelAligners.Value.MaxTranslationSpeed > 0 ? modelAligners.Value.MaxTranslationSpeed : 0.25,
                                TranslationMultiplyer = modelAligners.Value.TranslationMultiplyer > 0 ? modelAligners.Value.TranslationMultiplyer : 1,
                                Rotate = modelAligners.Value.Rotate,
                                CrownTip = modelAligners.Value.CrownTip,
                                TorqueUp = modelAligners.Value.TorqueUp,
                                Pontics = modelAligners.Value.Pontics != null ? modelAligners.Value.Pontics.Select(p => new PonticData()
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
                                isEmptyDelay = modelAligners.Value.isEmptyDelay,
                                MaximumSpeedDataApplied = modelAligners.Value.MaximumSpeedDataApplied,
                                SequenceData = modelAligners.Value.SequenceData,
                                GumTransformation = modelAligners.Value.BiteJumpTransformation,
                                StartBiteJumpAligner = modelAligners.Value.StartBiteJumpAligner,
                                EndBiteJumpStage = modelAligners.Value.EndBiteJumpStage,
                            };
                            // Stored speed data is attached only when the revision says it was
                            // applied and the data is present.
                            if (modelAligners.Value.MaximumSpeedDataApplied && modelAligners.Value.MaxSpeedData != null)
                            {
                                aligner.MaximumSpeedData = modelAligners.Value.MaxSpeedData;
                            }

                            // An objective stage gets its own Objectives holding the same matrix
                            // as the stage, and it is queued for the next setup.
                            if (modelAligners.Value.Objective)
                            {
                                var objective = new Objectives()
                                {
                                    Transformation = new MatrixTransform3D(modelAligners.Value.Aligner)
                                };
                                aligner.Objective = objective;
                                objectives.AddLast(objective);
                            }
                            // This check runs after the objective step, so a setup stage that is
                            // also an objective keeps its own objective in its list. Example:
                            // setups at 0 and 30 with objectives at 10 and 20 give stage 30 the
                            // objectives of 10 and 20. Objectives after the last setup are not
                            // assigned to any setup.
                            if (modelAligners.Value.IsSetup)
                            {
                                aligner.Objectives = objectives;
                                objectives = new LinkedList<Objectives>();
                            }
                            Aligners.AddLast(aligner);
                        }
                    }
                    //add technical aligners
                    foreach (var aligner in Aligners)
                    {
                        // Each stage key not yet on the window's section slider gets a section, so
                        // keys from several teeth end up on the one slider.
                        if (!this.MainWindow.SectionsSlider.Ticks.Contains(aligner.Key))
                        {
                            MainViewModel.AddSection(aligner.Key, true);
                        }
                        // Any key above 100 sets MoreThanTwoAligners on the window; nothing in
                        // this method clears it.
                        if (aligner.Key > 100)
                        {
                            this.MainWindow.MoreThanTwoAligners = true;
                        }
                    }

                    // Aligner status is marked only when at least one stage was loaded.
                    if (Aligners.Any()) //aici marcheaza status aligner in sectiuni
                    {
                        MainWindow.Aligner = true;
                        MainViewModel.UpdateAlignerStatus(true);
                    }

                    if (modelupdates.MyRootRevisions != null)
                    {
                        MyRootRevisions = modelupdates.MyRootRevisions;
                    }

                    //load attachments
                    foreach (var item in modelupdates.Attachments)
                    {
                        // Attachments whose transform fails the limit check against 15000 are
                        // skipped without any log or message.
                        if (GarroTors.TransformationIntoLimits(item.Transform, 15000))
                        {
                            var stlReader = new StLReader(null);
                            // item.File is first looked up directly under Library. If it is
                            // missing, every subfolder of the Library folder named after the
                            // portal id is searched and the first match is taken, so copies in
                            // several subfolders resolve to whichever one GetFiles returns first.
                            var filePath = System.IO.Path.Combine(this.MainWindow.AssemblyLocation, "Library", item.File);
                            var doctorPath = System.IO.Path.Combine(this.MainWindow.AssemblyLocation, "Library", this.MainWindow._portalConfig.PortalId.ToString());
                            if (!System.IO.File.Exists(filePath) && System.IO.Directory.Exists(doctorPath))
                            {
                                string[] filesdir = System.IO.Directory.GetFiles(doctorPath, item.File, System.IO.SearchOption.AllDirectories);
                                if (filesdir.Any())
                                {
                                    filePath = filesdir.First();
                                }
                            }

                            if (!System.IO.File.Exists(filePath))
                            {
                                // In automatic processing a missing file is only logged at INFO
                                // level, so no dialog blocks the run. Interactively a message box
                                // is shown. Either way the attachment is skipped.
                                if (this.MainWindow.AutomaticProces)
                                {
								GalronexLog.Instance.Log("Missing Attachment File: " + Path.GetFileNameWithoutExtension(filePath), LoggingLevel.INFO, false);
								}
                                else
                                {
									MessageBox.Show("Missing Attachment File: " + Path.GetFileNameWithoutExtension(filePath));
								}
                            }
                            else
                            {
                                Model3DGroup model;
                                // Parsed STL meshes are cached per full path in
                                // MainViewModel.AttachmentGeometry, so each file is read once and
                                // reused by later attachments and teeth.
                                if (MainViewModel.AttachmentGeometry.ContainsKey(filePath))
                                {
                                    model = MainViewModel.AttachmentGeometry[filePath];
                                }
                                else
                                {
                                    model = stlReader.Read(filePath);
                                    MainViewModel.AttachmentGeometry.Add(filePath, model);
                                }

                                // Only parts with non-empty bounds are kept. Each is wrapped in a
                                // new GeometryModel3D that carries just the geometry, so materials
                                // of the cached parts are not carried over and the cached group
                                // itself is never placed in this visual.
                                var rd = new Model3DGroup();
                                foreach (var item3 in model.Children)
                                {
                                    if (item3.Bounds != Rect3D.Empty)
                                    {
                                        rd.Children.Add(new GeometryModel3D() { Geometry = item3.ToGeometryModel3D().Geometry });
                                    }
                                }

                                // The visual is named after the resolved path's file name, which
                                // may come from the portal folder rather than item.File.
                                // changedDirection is set to true on every loaded attachment.
                                var attachment = new AttachmentVsiVisual(
                                   System.IO.Path.GetFileName(filePath),
                                   this,
                                   this.MainWindow.ViewPort1,
                                   MyContainer,
                                   rd)
                                {
                                    PreTreatmentTransform3D = new MatrixTransform3D(item.Transform),
                                    StartStage = item.StartStage,
                                    EndStage = item.EndStage,
                                    changedDirection = true,
                                    Penetration = item.Penetration,
                                    Lingual = item.IsLingual,
                                    PrecisionCut = item.IsPrecisionCut,
                                    FreeMode = item.FreeMode,
                                    Inverted = item.Inverted,
                                    BracketPointsFromApi = item.BracketPoints
                                };
                                attachment.Show();

                                // A lighter record of each shown attachment is kept for
                                // MainModelManager; EndStage and the lingual, cut, free and
                                // inverted flags are not part of it.
                                GarroLix.Revision.AttachmentModel newAttachment = new GarroLix.Revision.AttachmentModel()
                                {
                                    Transform = GarroTors.GeneralTransform3DToMatrix4f(item.Transform),
                                    StartStage = item.StartStage,
                                    Penetration = item.Penetration,
                                    File = item.File
                                };

                                newAttachments.Add(newAttachment);

                            }
                        }

                    }
                    // This tooth's attachments are registered under the model's ALB object id only
                    // when no entry exists yet, so an existing list for that id is kept, not
                    // extended.
                    if (newAttachments.Count > 0 && MainViewModel.MainModelManager != null &&
                        !MainViewModel.MainModelManager.Attachments.ContainsKey(this.ParentTheModel.ALBFile.ObjectId))
                        MainViewModel.MainModelManager.Attachments.Add(this.ParentTheModel.ALBFile.ObjectId, newAttachments);

                    // The first stage (key 0) and the last stage are forced to be setups, which
                    // AlignerSplit relies on when it looks for the next setup after a stage.
                    var lastAligner = Aligners.Last;
                    foreach (var item in Aligners.Where(p => p.Key == 0 || p.Key == lastAligner.Value.Key))
                    {
                        item.IsSetup = true;
                    }

                    //load strippers
                    if (modelupdates.Strippers != null && modelupdates.Strippers.Any())
                    {
                        // Strippers are appended to a list shared on the view model, not kept per
                        // tooth.
                        MainViewModel.CloudStrippers.AddRange(modelupdates.Strippers);
                    }
                    if (modelupdates.TagTransform != null)
                    {
                        TagTransform = new MatrixTransform3D() { Matrix = (Matrix3D)modelupdates.TagTransform };
                    }

                    this.OverridenIpr = modelupdates.OverridenIpr;
                    this.OverridenIprStartAt = modelupdates.OverridenIprStartingAt;

                    if (modelupdates.DelaySteps != null)
                    {
                        // Delay steps that start and end on the same stage are dropped, and a
                        // SetupNumber of 0 is read as 1. Example: AlignerStart 3 with AlignerEnd 3
                        // produces no DelayStep.
                        foreach (var delayFromPoco in modelupdates.DelaySteps.Where(p => p.AlignerStart != p.AlignerEnd))
                        {
                            DelaySteps.Add(new DelayStep(this)
                            {
                                alignerStart = delayFromPoco.AlignerStart,
                                alignerEnd = delayFromPoco.AlignerEnd,
                                SetupNumber = delayFromPoco.SetupNumber == 0 ? 1 : delayFromPoco.SetupNumber,
                                fromSequencialization = delayFromPoco.fromSequencialization,
                                inSequencialization = delayFromPoco.inSequencialization,
                                isActive = delayFromPoco.isActive,
                                SpeedBLValue = delayFromPoco.SpeedBLValue,
                                SpeedMDValue = delayFromPoco.SpeedMDValue
                            });
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }



        /// <summary>
        /// Undoes the tooth-specific part of LoadCloudRevision: identity, the transform list (left
        /// with only the initial identity group), flags, axis and attachments. Aligners, delay
        /// steps and sections are left as they are.
        /// </summary>
        public void RemoveCloudRevision()
        {
            ToothId = "";
            ToothIdIndex = 0;
            //initial transformation
            RevisedTransformationList = new System.Collections.ObjectModel.ObservableCollection<Transform3DGroup> { new Transform3DGroup() };


            Extracted = false;
            IsPontic = false;

            ShowToothAxis();
            // OriginalTransform3D is reset before Transform is recomputed, because the recomputed
            // value comes from GetFinalTransform3D after the reset.
            AxisToothVisual.OriginalTransform3D = Transform3D.Identity;
            AxisToothVisual.Transform = AxisToothVisual.GetFinalTransform3D();
            RemoveToothAxis();

            // Disposal runs over a copy of MyAttachments, so the loop does not depend on the
            // collection staying unchanged while each attachment is disposed.
            foreach (var item in MyAttachments.ToList())
            {
                item.Dispose();
            }
        }
      
		/// <summary>
		/// Returns the lowest-keyed stage that has zero speed and is not a setup, with a key from
		/// key up to, but not including, the first setup after key. Example: setups at 0 and 50 and
		/// zero-speed stages at 20 and 30; key 10 gives stage 20.
		/// </summary>
		private Aligner getAlignersFree(int key)
		{
            var next_setup = Aligners.Where(p => p.IsSetup && p.Key > key).OrderBy(p => p.Key).FirstOrDefault();
			return Aligners.Where(p => p.Speed == 0 && !p.IsSetup && p.Key >= key && p.Key < next_setup.Key).OrderBy(p => p.Key).FirstOrDefault();
		}


		/// <summary>
		/// Spreads the move from the nearest earlier setup or objective stage (the source) to the
		/// stage at the current section. Step counts come from the source's speed, and each step
		/// gets an equal share of the rotation angles and the centre distance. Steps are added to
		/// an open stage until a speed limit is met, then that stage closes and the next one opens.
		/// Stages left before the next setup hold the previous pose. Stages with SequenceData go to
		/// SplitBySequence instead.
		/// </summary>
		public void AlignerSplit()
		{
			if (AxisToothVisual == null)
			{
				return;
			}

			// The current stage is looked up by the selected section key. nextSetup is the current
			// stage itself when that stage is a setup.
			var currAligner = Aligners[MainViewModel.ModelStatus.Section];
			var nextSetup = Aligners.First(p => p.Key >= currAligner.Key && p.IsSetup);

			if (currAligner.SequenceData != null)
			{
				SplitBySequence();
				return;
			}


			double? maxSpeed;
			double? rotationMaxSpeed;
			double? translationMaxSpeed;


            // The source is the highest-keyed stage below the section that is a setup or has an
            // objective. Its split components are cleared so earlier results do not mix into this
            // split.
            Aligner sourceAligner = Aligners.OrderByDescending(p => p.Key)
				.Where(p => p.Key < MainViewModel.ModelStatus.Section && (p.IsSetup || p.Objective != null))
				.First();
			//clean the transformations of sourceAligner
			sourceAligner.RotationAngulationTransformation = null;
			sourceAligner.TranslationTransformation = null;

			// The tooth's bounds centre is placed once by the source and once by the current
			// stage; the distance between these two points is the total translation.
			var centerPointOnStable = sourceAligner.Transformation.Transform(Content.Bounds.GetCenter());
			var centerPointOnStableDestination = currAligner.Transformation.Transform(Content.Bounds.GetCenter());
			var toothSourceTransform3D = AxisToothVisual.OriginalTransform3D;
			var toothDestinationTransform3D = AxisToothVisual.OriginalTransform3D;
			// The tooth's local Y (main) and X (second) axes are passed through the axis transform
			// and each stage's transform, giving the axis directions at the source and at the
			// destination.
			var ToothSourceMainAxis = Transform3DHelper.CombineTransform(toothSourceTransform3D, sourceAligner.Transformation).Transform(new Vector3D(0, 1, 0));
			var ToothDestinationMainAxis = Transform3DHelper.CombineTransform(toothDestinationTransform3D, currAligner.Transformation).Transform(new Vector3D(0, 1, 0));
			var ToothSourceSecondAxis = Transform3DHelper.CombineTransform(toothSourceTransform3D, sourceAligner.Transformation).Transform(new Vector3D(1, 0, 0));
			var ToothDestinationSecondAxis = Transform3DHelper.CombineTransform(toothDestinationTransform3D, currAligner.Transformation).Transform(new Vector3D(1, 0, 0));

			// Each triangle is the centre plus points 10 units along the main and second axes, one
			// at the source and one at the destination. GetTransform3D4's result supplies the
			// translation, the two angles and their rotation axes used below.
			var aMainAxisPoint30Source = centerPointOnStable + ToothSourceMainAxis * 10;
			var aMainAxisPoint30Destination = centerPointOnStable + ToothSourceSecondAxis * 10;
			var bMainAxisPoint30Source = centerPointOnStableDestination + ToothDestinationMainAxis * 10;
			var bMainAxisPoint30Destination = centerPointOnStableDestination + ToothDestinationSecondAxis * 10;

			var triTransform3D = Extensions.Extensions.GetTransform3D4(centerPointOnStable, aMainAxisPoint30Source, aMainAxisPoint30Destination, centerPointOnStableDestination, bMainAxisPoint30Source, bMainAxisPoint30Destination);

			triTransform3D.Translation.Normalize();
			var translationVect = triTransform3D.Translation;

			// Normalizing a zero translation gives NaN components. In that case the raw vector is
			// used, so the translation offsets below stay finite.
			translationVect.Normalize();
			if (double.IsNaN(translationVect.X))
			{
				translationVect = triTransform3D.Translation;

			}

			// The limits start from the current stage and are read again at the top of each pass,
			// so a delay's override lasts only for the pass that applies it.
			maxSpeed = currAligner.MaxSpeed;
			rotationMaxSpeed = currAligner.MaxRotationAngulationSpeed;
			translationMaxSpeed = currAligner.MaxTranslationSpeed;

			// Step counts are the source's speed in units of 0.005, rounded up. The first count,
			// divided by TranslationMultiplyer, drives translation; the second drives both
			// rotations. Example: a speed of 0.12 gives 24 steps for both counts, and with a
			// multiplier of 2 the translation count becomes 12.
			double angulationAndRotationSpeed = (Math.Ceiling(CurrentAligner.CalculateSpeed(sourceAligner) / 0.005)) / currAligner.TranslationMultiplyer;
			// Each step's share is the total divided by the count plus one. Example: a 2.5 centre
			// distance over 24 steps gives 2.5 / 25 = 0.1 per step, so the last step reaches 2.4
			// and the remaining 0.1 is covered by the current stage itself.
			double translationAlignersValue = sourceAligner.Transformation.Transform(Content.Bounds.GetCenter()).DistanceTo(currAligner.Transformation.Transform(Content.Bounds.GetCenter())) / (angulationAndRotationSpeed + 1) * 1;
			double rotationAustralAndMesialAngulationSpeed = (Math.Ceiling(CurrentAligner.CalculateSpeed(sourceAligner) / 0.005));
			// Both rotation angles are split the same way over the rotation count.
			double rotationAustralAndMesialAngulationAlignersValue = (triTransform3D.AngleBetweenPoint1AndPoint2SourceDest) / (rotationAustralAndMesialAngulationSpeed + 1) * 1;
			double rotationGingivalAndOccAlignersValue = (triTransform3D.SecondAngle) / (rotationAustralAndMesialAngulationSpeed + 1) * 1;
			int currentAngleAndRotationAligner = 0, currentAustralAndMesialAligner = 0;


		

			// lastAligner is the open stage being filled. It starts at the source and moves
			// forward as stages close.
			Aligner lastAligner = sourceAligner;



			// Opens the stage after the source. If the next stage is already the next setup, a
			// section is added at source key + 10. If the next stage is the current one, a new
			// stage is inserted after the source and the stage before the next setup is removed,
			// keeping the number of stages before that setup. The opened stage starts at speed 0
			// with the previous pose.
			if (lastAligner.Next() == nextSetup)
			{

				MainViewModel.AddSection(lastAligner.Key + 10, false);
			}
			else if (lastAligner.Next() == currAligner)
			{

				MainViewModel.AddSection(nextSetup.Key - 10, false);

				Aligners.AddAfter(Aligners.Find(lastAligner), new Aligner(lastAligner.Key + 10, this));
				Aligners.Remove(nextSetup.Previous());
			}
		
			lastAligner.Next().Speed = 0;
			lastAligner.Next().Transformation = lastAligner.Transformation.Clone();
			lastAligner = lastAligner.Next();


			// Each pass rebuilds the open stage from the source pose at the current step counts,
			// so that stage keeps growing until one of its speeds reaches a limit; it then closes
			// and a new one opens. Once both counts are done, an open stage still under the limit
			// is reset to a zero-speed copy of the previous stage and the loop ends.
			while ((currentAngleAndRotationAligner < angulationAndRotationSpeed || currentAustralAndMesialAligner < rotationAustralAndMesialAngulationSpeed) ||
					lastAligner.Speed < maxSpeed)
			{
				if (((currentAngleAndRotationAligner >= angulationAndRotationSpeed) && (currentAustralAndMesialAligner >= rotationAustralAndMesialAngulationSpeed)) &&
						lastAligner.Speed < maxSpeed)
				{
					lastAligner.Speed = 0;
					lastAligner.Transformation = lastAligner.Previous().Transformation.Clone();
					lastAligner.isEmptyDelay = false;
					break;
				}

				maxSpeed = currAligner.MaxSpeed;
				rotationMaxSpeed = currAligner.MaxRotationAngulationSpeed;
				translationMaxSpeed = currAligner.MaxTranslationSpeed;

                // delay index
				var delayIndex = hasActiveDelayIn(lastAligner.Key);

				// An active delay covering the open stage does one of two things. If it has a
				// speed (SpeedMDValue), that value caps the stage and replaces this pass's limits.
				// If its speed is 0, empty held stages are inserted instead.
				if (delayIndex >= 0 && DelaySteps[delayIndex].isActive)
				{
					if (DelaySteps[delayIndex].SpeedMDValue != 0)
					{
						lastAligner.Speed = DelaySteps[delayIndex].SpeedMDValue;
						lastAligner.MaxRotationAngulationSpeed = DelaySteps[delayIndex].SpeedMDValue;
						lastAligner.MaxTranslationSpeed = DelaySteps[delayIndex].SpeedMDValue;
						lastAligner.MaxSpeed = DelaySteps[delayIndex].SpeedMDValue;
						lastAligner.isEmptyDelay = false;
						maxSpeed = (double)DelaySteps[delayIndex].SpeedMDValue;
						rotationMaxSpeed = (double)DelaySteps[delayIndex].SpeedMDValue;
						translationMaxSpeed = (double)DelaySteps[delayIndex].SpeedMDValue;
					}
					else
					{
						//creates empty delay stages when the delay has no speed
						for (int i = DelaySteps[delayIndex].AlignerStart; i < DelaySteps[delayIndex].AlignerEnd; i++)
						{
							// One empty stage is made for each stage in the delay's range,
							// AlignerStart inclusive to AlignerEnd exclusive, and each keeps the
							// previous split components at zero speed. Example: AlignerStart 3 and
							// AlignerEnd 5 give two empty stages before the move resumes.
							lastAligner.CloneLastAligner();
							lastAligner.Speed = 0;
							lastAligner.isEmptyDelay = true;

							lastAligner.TranslationTransformation = lastAligner.PreviousAligner.TranslationTransformation;
							lastAligner.RotationAngulationTransformation = lastAligner.PreviousAligner.RotationAngulationTransformation;
							if (lastAligner.Next() == nextSetup)
							{
								MainViewModel.AddSection(lastAligner.Key + 10, false);
							}
							else if (lastAligner.Next() == currAligner)
							{
								MainViewModel.AddSection(nextSetup.Key - 10, false);

								Aligners.AddAfter(Aligners.Find(lastAligner), new Aligner(lastAligner.Key + 10, this));
								Aligners.Remove(nextSetup.Previous());
							}
							lastAligner.Next().Speed = 0;
							lastAligner.Next().Transformation = lastAligner.Transformation.Clone();
							lastAligner = lastAligner.Next();
						}
					}
				}

				// Each count stops at its total, so the shorter count holds its final value while
				// the other keeps going.
				if (currentAngleAndRotationAligner < angulationAndRotationSpeed)
				{
					currentAngleAndRotationAligner++;
				}
				if (currentAustralAndMesialAligner < rotationAustralAndMesialAngulationSpeed)
				{
					currentAustralAndMesialAligner++;
				}

				// Both rotations pivot on the tooth centre as placed by the source, not by the
				// open stage.
				var rotationCenterPoint = sourceAligner.Transformation.Transform(Content.Bounds.GetCenter());


				// The first rotation is the per-step angle times the rotation count, about
				// FirstRotationAxis, applied after the source transform. The second, about
				// SecondRotationAxis, uses the same count.
				var rotationValueForMesiodistalAngulation = rotationAustralAndMesialAngulationAlignersValue * currentAustralAndMesialAligner;
				var mesiodistalRotation = Transform3DHelper.CombineTransform(sourceAligner.Transformation, new RotateTransform3D(new AxisAngleRotation3D(triTransform3D.FirstRotationAxis, rotationValueForMesiodistalAngulation), rotationCenterPoint));
				var rotationRotationMatrix3D = Transform3DHelper.CombineTransform(Transform3D.Identity, mesiodistalRotation);

				var rotationValueForGingivoOcclusalAngulation = rotationGingivalAndOccAlignersValue * currentAustralAndMesialAligner;
				rotationRotationMatrix3D = Transform3DHelper.CombineTransform(rotationRotationMatrix3D, new RotateTransform3D(new AxisAngleRotation3D(triTransform3D.SecondRotationAxis, rotationValueForGingivoOcclusalAngulation), rotationCenterPoint));

				lastAligner.RotationAngulationTransformation = new MatrixTransform3D(rotationRotationMatrix3D.Value);
				lastAligner.Transformation = new MatrixTransform3D(rotationRotationMatrix3D.Value);
				// Each component is measured alone by putting it into Transformation and calling
				// CalculateSpeed, then reading Speed. The order matters because each component
				// overwrites Transformation before the combined pose is set.
				lastAligner.CalculateSpeed(SpeedType.RotationAngulation);
				var rotationAngulationSpeed = lastAligner.Speed;
				lastAligner.AngulationRotationSpeed = lastAligner.Speed;

				//aici se aplica translatia pe axul vectorului
				var translationValue = translationVect * (translationAlignersValue * (currentAngleAndRotationAligner));
				// The offset is the unit direction times the per-step distance times the
				// translation count. It is applied after the source pose alone, without the
				// rotation.
				var translate = new TranslateTransform3D(translationValue);
				var aplyTransformation = Transform3DHelper.CombineTransform(sourceAligner.Transformation.Clone(), translate);
				lastAligner.TranslationTransformation = new MatrixTransform3D(aplyTransformation.Value);


				lastAligner.Transformation = new MatrixTransform3D(aplyTransformation.Value);

				lastAligner.CalculateSpeed(SpeedType.Translation);
				double translatationSpeed = lastAligner.Speed;
				lastAligner.TranslationSpeed = lastAligner.Speed;


				// The combined pose is the rotation followed by the same translation, and it is
				// the pose the stage keeps.
				var finalTransform = Transform3DHelper.CombineTransform(rotationRotationMatrix3D, translate);
				lastAligner.Transformation = new MatrixTransform3D(finalTransform.Value);
				lastAligner.CalculateSpeed(SpeedType.Combined);
				// The stage closes when the combined, rotation or translation speed reaches its
				// own limit, or when rotation or translation alone reaches the overall maxSpeed.
				if (lastAligner.Speed >= maxSpeed || rotationAngulationSpeed >= rotationMaxSpeed ||
					translatationSpeed >= translationMaxSpeed || translatationSpeed >= maxSpeed ||
					rotationAngulationSpeed >= maxSpeed || translatationSpeed >= maxSpeed)
				{
					// Speed becomes the largest of the three. Example: rotation 0.20, translation
					// 0.26 and combined 0.24 give 0.26.
					lastAligner.Speed = (rotationAngulationSpeed >= lastAligner.Speed &&
						rotationAngulationSpeed >= translatationSpeed) ? rotationAngulationSpeed : (translatationSpeed >= lastAligner.Speed
						&& translatationSpeed >= rotationAngulationSpeed) ? translatationSpeed : lastAligner.Speed;
					lastAligner.isEmptyDelay = false;
					// Opens the next stage the same way as before the loop.
					if (lastAligner.Next() == nextSetup)
					{
						MainViewModel.AddSection(lastAligner.Key + 10, false);
					}
					else if (lastAligner.Next() == currAligner)
					{
						MainViewModel.AddSection(nextSetup.Key - 10, false);

						Aligners.AddAfter(Aligners.Find(lastAligner), new Aligner(lastAligner.Key + 10, this));
						Aligners.Remove(nextSetup.Previous());
					}
					lastAligner.Next().Speed = 0;
					lastAligner.Next().Transformation = lastAligner.Transformation.Clone();
					lastAligner = lastAligner.Next();
				}

			}

			// The split speeds are copied forward onto the following stage, and the combined speed
			// is recalculated for the stage the loop left open.
			lastAligner.Next().TranslationSpeed = lastAligner.TranslationSpeed;
			lastAligner.Next().AngulationRotationSpeed = lastAligner.AngulationRotationSpeed;
			lastAligner.CalculateSpeed(SpeedType.Combined);

			lastAligner = lastAligner.Next();
			// When the current stage has an objective, each pass removes the stage before the
			// walker and adds an empty stage at nextSetup key - 10. This pulls the current stage
			// up to follow the generated ones while keeping the number of stages up to nextSetup.
			// The stage right after the source is kept.
			while (currAligner.Objective != null && lastAligner != currAligner && lastAligner != nextSetup)
			{
				if (lastAligner == currAligner)
				{
					break;
				}
				if (sourceAligner == lastAligner.Previous())
				{
					lastAligner = lastAligner.Next();
					continue;
				}
				Aligners.Remove(lastAligner.Previous());
				Aligners.AddBefore(Aligners.Find(nextSetup), new Aligner(nextSetup.Key - 10, this));
				lastAligner = lastAligner.Next();
			}

            //last aligner treatment of the curve
			if (lastAligner == currAligner && lastAligner != nextSetup)
			{
				Aligners.Remove(lastAligner.Previous());
				currAligner.CalculateSpeed(SpeedType.Combined);
				lastAligner.Next().TranslationSpeed = lastAligner.TranslationSpeed;

				lastAligner.Next().AngulationRotationSpeed = lastAligner.AngulationRotationSpeed;

				lastAligner = lastAligner.Next(); //I know this aligner will not be setup since we are going in the next branch
				Aligners.AddBefore(Aligners.Find(nextSetup), new Aligner(nextSetup.Key - 10, this));
			}
			// Remaining stages up to the next setup hold the previous pose at zero speed, except
			// those with an objective.
			while (!Equals(lastAligner, nextSetup))
			{
				if (lastAligner.Objective == null)
				{
					lastAligner.Speed = 0;
					lastAligner.Transformation = lastAligner.Previous().Transformation.Clone();
					lastAligner.isEmptyDelay = false;
				}
				lastAligner = lastAligner.Next();
			}

			// The current stage's speed is recalculated last, after every stage before it has been
			// changed.
			currAligner.CalculateSpeed(SpeedType.Combined);

		}




	}
}
