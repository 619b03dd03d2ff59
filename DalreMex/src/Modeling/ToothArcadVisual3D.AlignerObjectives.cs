/*
 * Holds tooth-number lookup tables and the per-tooth aligner objective logic for a tooth visual.
 * Objectives are kept in the Objectives list of the setup aligner that closes their span, and
 * confirming or deleting one edits that list. RebuildAlignersAndObjectives then rewrites the
 * aligners between the two setups from the list, or ActualSplitAligners re-splits them, and
 * MainViewModel's change flags are raised. GetSequenceData reads the same setup spans to report
 * how one movement component is divided over the aligners of a span. Smaller helpers change the
 * rotation center, track CBCT root revisions and show the cameras panel on the UI thread.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DalreMex.Aligners;
using DalreMex.Controls;
using DalreMex.ControlThemes;
using DalreMex.Modeling;
using HelixToolkit.Wpf;
using Newtonsoft.Json;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        /// <summary>
        /// Maps tooth keys to the numbers 1 to 32: UR8 down to UR1 take 1 to 8, UL1 up to UL8 take
        /// 9 to 16, LL8 down to LL1 take 17 to 24, and LR1 up to LR8 take 25 to 32, so the count
        /// runs around one arch and back around the other.
        /// </summary>
        public static readonly Dictionary<string, int> ADATeethNumering = new Dictionary<string, int>
        {
            {"UR8", 1},
            {"UR7", 2},
            {"UR6", 3},
            {"UR5", 4},
            {"UR4", 5},
            {"UR3", 6},
            {"UR2", 7},
            {"UR1", 8},


            {"UL1", 9},
            {"UL2", 10},
            {"UL3", 11},
            {"UL4", 12},
            {"UL5", 13},
            {"UL6", 14},
            {"UL7", 15},
            {"UL8", 16},

            {"LL8", 17},
            {"LL7", 18},
            {"LL6", 19},
            {"LL5", 20},
            {"LL4", 21},
            {"LL3", 22},
            {"LL2", 23},
            {"LL1", 24},

            {"LR1", 25},
            {"LR2", 26},
            {"LR3", 27},
            {"LR4", 28},
            {"LR5", 29},
            {"LR6", 30},
            {"LR7", 31},
            {"LR8", 32}

        };

        /// <summary>
        /// Maps object id strings to the same 32 tooth keys used in ADATeethNumering, so an id can
        /// be looked up here and then numbered there; an unknown id throws KeyNotFoundException
        /// through the indexer.
        /// </summary>
        public static readonly Dictionary<string, string> ObjectId2TeethId = new Dictionary<string, string>
        {
            {"4372F10A-81E8-42BC-940F-AB575AFEF7B6", "UR8"},
            {"CF36FE7C-7C4D-41B3-A5FC-958FCFE33622", "UR7"},
            {"FCE289A6-BD30-4501-A3C5-052E5E28B427", "UR6"},
            {"A4046967-0302-4563-887D-798A19D264F4", "UR5"},
            {"77258BD1-90E1-46E9-803C-4AB5E651F230", "UR4"},
            {"8815AF46-E75B-4F0C-B149-357A7E99BF06", "UR3"},
            {"5375E393-D839-4407-94B6-73B1EE4E2301", "UR2"},
            {"3285C3AA-071D-43B7-9EB9-DA01340F364A", "UR1"},

            {"111D33CE-ED97-425F-9F08-86E7964D3C24", "UL1"},
            {"C8A6A15E-4435-4BE5-A580-AACC6ADFBB62", "UL2"},
            {"973071FC-6837-4879-9BBE-7C9D7EAB7066", "UL3"},
            {"1F80DC31-35B7-4025-81C0-612078D0A8F7", "UL4"},
            {"879F067E-0ADB-4A93-9818-9614342CEADB", "UL5"},
            {"FC92F95E-336A-4622-B972-C62C0F3D7FEC", "UL6"},
            {"D6338077-583A-4169-86AF-196DEB0CC746", "UL7"},
            {"284533B5-3C40-4E64-AB62-77E48333CB9A", "UL8"},

            {"CAF4567B-6623-4AA1-B703-8964C4CEAEAD", "LL8"},
            {"FB1C4608-5F3A-45DC-AEEB-B512FA33C02D", "LL7"},
            {"163A965B-522D-4D16-A04D-1B7737B34192", "LL6"},
            {"EF379BEB-EDD4-496E-8F3D-ADE6E3F818DF", "LL5"},
            {"D6703C90-96E0-45DD-8F4D-551C56A6FE77", "LL4"},
            {"C175FFEA-7DFB-4BB9-B3D7-881CBE1F23B5", "LL3"},
            {"890F4A57-C58C-4FE8-9C61-B8DAD0DB6AFD", "LL2"},
            {"3BC30C05-4DCC-44AF-9F5B-EACAB6D2B07A", "LL1"},

            {"BA8476C3-EE7D-4B9F-ACAA-9EFB79B701E0", "LR1"},
            {"61A74E35-4482-4E82-9E68-1707E4537DD3", "LR2"},
            {"AA8A1258-113A-49F8-946D-4E5F87A30E15", "LR3"},
            {"6D264785-E74A-4AD2-90FA-A582758882A2", "LR4"},
            {"9F628B47-C2C5-44B7-8BE5-245941112A18", "LR5"},
            {"E6B575BD-27C8-4740-92FA-2EDFBF449CA8", "LR6"},
            {"C73A8C8A-4326-4D4C-A8D9-693D12F78AA2", "LR7"},
            {"55E5BC03-9C27-4F50-BBBE-38C052F6A98C", "LR8"}
        };

        /// <summary>
        /// Builds the rows for one movement component over the span from the previous setup to key,
        /// measuring both ends with MainViewModel.TableOfMovementsRotationCenter rather than this
        /// tooth's own RotationCenter. TotalAmount is the signed change across the span and
        /// AlignerAmount is its absolute value per aligner; an enum value with no case returns an
        /// empty list.
        /// </summary>
        public List<SequenceMovementData> GetSequenceData(int key, DelaysAlignerBar bar, SequenceDataType seqDataType)
        {

            // The nearest setup strictly before key. A key with no earlier setup has no span, so
            // an empty list is returned.
            var prevSetup = Aligners.OrderByDescending(p => p.Key).Where(p => p.IsSetup && p.Key < key).FirstOrDefault();
            if (prevSetup == null)
            {
                return new List<SequenceMovementData>();
            }

            // Aligners is read both by index key and by each element's Key, so key must be a valid
            // index into it.
            var currentAligner = Aligners[key];

            var prevMovements = GetToothMovements(prevSetup.Key, MainViewModel.TableOfMovementsRotationCenter);
            var movements = GetToothMovements(key, MainViewModel.TableOfMovementsRotationCenter);
            var result = new List<SequenceMovementData>();

            int totalAligners = 0;

            if (bar != null)
            {
                // Step ids are keys divided by 100 with integer division, and only steps with
                // Speed above zero are counted, taken from the half-open range (prev, key].
                // Example: prevSetup.Key 200 and key 500 give step ids 3, 4 and 5; if step 4 has
                // Speed 0 the count is 2. With no bar the count stays 0.
                totalAligners = bar.AlignerSteps.Content.Where(p => (p.StepId > (prevSetup.Key / 100) && !(p.StepId > key / 100))).Count(p => p.Speed > 0);
            }

           

            switch (seqDataType)
            {
                case SequenceDataType.IntrudeExtrude:
                    // Without stored sequence data the whole span is one row starting at aligner
                    // 0. Example: a component at 3.0 now and 1.0 at the setup, over 4 aligners,
                    // gives AlignerAmount 0.5 and TotalAmount 2.0.
                    if (currentAligner.SequenceData == null)
                    {
                        result.Add(new SequenceMovementData
                        {
                            StartAligner = 0,
                            TotalAligners = totalAligners,
                            AlignerAmount = Math.Abs(movements.IntrudeExtrudeValueNoAbs - prevMovements.IntrudeExtrudeValueNoAbs) / totalAligners,
                            TotalAmount = movements.IntrudeExtrudeValueNoAbs - prevMovements.IntrudeExtrudeValueNoAbs
                        });
                      
                    }
                    else
                    {
                        // With stored data each saved phase becomes a row that keeps its own
                        // StartAligner and TotalAligners, and its per-aligner share is scaled by
                        // Percentage; a null Percentage counts as 1. Example: change 2.0, phase of
                        // 4 aligners, Percentage 0.5 gives 0.25.
                        result = currentAligner.SequenceData.IntrudeExtrude.Select(p => new SequenceMovementData
                        {
                            Percentage = p.Percentage,
                            RunningPercentage = p.RunningPercentage,
                            AlignerAmount = Math.Abs(movements.IntrudeExtrudeValueNoAbs - prevMovements.IntrudeExtrudeValueNoAbs) / p.TotalAligners * (p.Percentage ?? 1),
                            StartAligner = p.StartAligner,
                            TotalAligners = p.TotalAligners,
                            TotalAmount = movements.IntrudeExtrudeValueNoAbs - prevMovements.IntrudeExtrudeValueNoAbs,
                        }).ToList();
                    }
                    break;
                case SequenceDataType.TranslateBuccalLingual:
                    if (currentAligner.SequenceData == null)
                    {
                        result.Add(new SequenceMovementData
                        {
                            StartAligner = 0,
                            TotalAligners = totalAligners,
                            AlignerAmount = Math.Abs(movements.TranslationInOutValueNoAbs - prevMovements.TranslationInOutValueNoAbs) / totalAligners,
                            TotalAmount = movements.TranslationInOutValueNoAbs - prevMovements.TranslationInOutValueNoAbs
                        });
                      
                    }
                    else
                    {
                        result = currentAligner.SequenceData.TranslationBuccalLingual.Select(p => new SequenceMovementData
                        {
                            Percentage = p.Percentage,
                            RunningPercentage = p.RunningPercentage,
                            AlignerAmount = Math.Abs(movements.TranslationInOutValueNoAbs - prevMovements.TranslationInOutValueNoAbs) / p.TotalAligners * (p.Percentage ?? 1),
                            StartAligner = p.StartAligner,
                            TotalAligners = p.TotalAligners,
                            TotalAmount = movements.TranslationInOutValueNoAbs - prevMovements.TranslationInOutValueNoAbs,
                        }).ToList();
                    }
                    break;
                case SequenceDataType.TranslateMesialDistal:
                    if (currentAligner.SequenceData == null)
                    {
                        result.Add(new SequenceMovementData
                        {
                            StartAligner = 0,
                            TotalAligners = totalAligners,
                            AlignerAmount = Math.Abs(movements.TranslationMesialDistalValueNoAbs - prevMovements.TranslationMesialDistalValueNoAbs) / totalAligners,
                            TotalAmount = movements.TranslationMesialDistalValueNoAbs - prevMovements.TranslationMesialDistalValueNoAbs
                        });
                      
                    }
                    else
                    {
                        result = currentAligner.SequenceData.TranslationMesialDistal.Select(p => new SequenceMovementData
                        {
                            Percentage = p.Percentage,
                            RunningPercentage = p.RunningPercentage,
                            AlignerAmount = Math.Abs(movements.TranslationMesialDistalValueNoAbs - prevMovements.TranslationMesialDistalValueNoAbs) / p.TotalAligners * (p.Percentage ?? 1),
                            StartAligner = p.StartAligner,
                            TotalAligners = p.TotalAligners,
                            TotalAmount = movements.TranslationMesialDistalValueNoAbs - prevMovements.TranslationMesialDistalValueNoAbs,
                        }).ToList();
                    }
                    break;
                case SequenceDataType.Rotation:
                    if (currentAligner.SequenceData == null)
                    {
                        result.Add(new SequenceMovementData
                        {
                            StartAligner = 0,
                            TotalAligners = totalAligners,
                            AlignerAmount = Math.Abs(movements.RotationValueNoAbs - prevMovements.RotationValueNoAbs) / totalAligners,
                            TotalAmount = movements.RotationValueNoAbs - prevMovements.RotationValueNoAbs
                        });
                      
                    }
                    else
                    {
                        result = currentAligner.SequenceData.Rotation.Select(p => new SequenceMovementData
                        {
                            Percentage = p.Percentage,
                            RunningPercentage = p.RunningPercentage,
                            AlignerAmount = Math.Abs(movements.RotationValueNoAbs - prevMovements.RotationValueNoAbs) / p.TotalAligners * (p.Percentage ?? 1),
                            StartAligner = p.StartAligner,
                            TotalAligners = p.TotalAligners,
                            TotalAmount = movements.RotationValueNoAbs - prevMovements.RotationValueNoAbs,
                        }).ToList();
                    }
                    break;
                case SequenceDataType.Angulation:
                    if (currentAligner.SequenceData == null)
                    {
                        result.Add(new SequenceMovementData
                        {
                            StartAligner = 0,
                            TotalAligners = totalAligners,
                            AlignerAmount = Math.Abs(movements.AngulationValueNoAbs - prevMovements.AngulationValueNoAbs) / totalAligners,
                            TotalAmount = movements.AngulationValueNoAbs - prevMovements.AngulationValueNoAbs
                        });
                      
                    }
                    else
                    {
                        result = currentAligner.SequenceData.Angulation.Select(p => new SequenceMovementData
                        {
                            Percentage = p.Percentage,
                            RunningPercentage = p.RunningPercentage,
                            AlignerAmount = Math.Abs(movements.AngulationValueNoAbs - prevMovements.AngulationValueNoAbs) / p.TotalAligners * (p.Percentage ?? 1),
                            StartAligner = p.StartAligner,
                            TotalAligners = p.TotalAligners,
                            TotalAmount = movements.AngulationValueNoAbs - prevMovements.AngulationValueNoAbs,
                        }).ToList();
                    }
                    break;
                // The Inclination rows are computed from the torque values, not from a value named
                // for inclination.
                case SequenceDataType.Inclination:
                    if (currentAligner.SequenceData == null)
                    {
                        result.Add(new SequenceMovementData
                        {
                            StartAligner = 0,
                            TotalAligners = totalAligners,
                            AlignerAmount = Math.Abs(movements.TorqueValueNoAbs - prevMovements.TorqueValueNoAbs) / totalAligners,
                            TotalAmount = movements.TorqueValueNoAbs - prevMovements.TorqueValueNoAbs
                        });
                      
                    }
                    else
                    {
                        result = currentAligner.SequenceData.Inclination.Select(p => new SequenceMovementData
                        {
                            Percentage = p.Percentage,
                            RunningPercentage = p.RunningPercentage,
                            AlignerAmount = Math.Abs(movements.TorqueValueNoAbs - prevMovements.TorqueValueNoAbs) / p.TotalAligners * (p.Percentage ?? 1),
                            StartAligner = p.StartAligner,
                            TotalAligners = p.TotalAligners,
                            TotalAmount = movements.TorqueValueNoAbs - prevMovements.TorqueValueNoAbs,
                        }).ToList();
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Stores the new center first so that the manipulator and the table of movements,
        /// refreshed right after, both use it.
        /// </summary>
        internal void ChangeCenterOfRotation(RotationCenterOptions option)
        {
            RotationCenter = option;
            UpdateManipulator();
            UpdateTableOfMovements();
        }

        /// <summary>
        /// Returns the revision to use for a root visual. It reuses one with the same Center,
        /// otherwise recycles a slot once the list holds as many entries as this tooth has root
        /// visuals, and only otherwise appends a new one.
        /// </summary>
        internal CBCTRootRevision AddRootRevision(CbctRootVsiVisual cbctRootVsiVisual)
        {

            // The list is created lazily, so the first call on a tooth starts it empty.
            if (MyRootRevisions == null)
            {
                MyRootRevisions = new List<CBCTRootRevision>();
            }

            var existingRevision = MyRootRevisions.FirstOrDefault(p => p.Center == cbctRootVsiVisual.OriginalCenter);
            if (existingRevision != null)
            {
                return existingRevision;
            }

            // Counts the root visuals in MainViewModel.AllVisuals2 that belong to this tooth; this
            // count caps how many revisions are appended.
            var webGlCounter = MainViewModel.AllVisuals2.OfType<CbctRootVsiVisual>().Where(p => p.MyTooth == this).Count();

            if (MyRootRevisions.Count() >= webGlCounter)
            {
                // Skip(count - 1) picks the entry at position count in the list. Example: 2 root
                // visuals and 2 stored revisions select the second one, whose Center is
                // overwritten.
                var lastElement = MyRootRevisions.Skip(webGlCounter - 1).FirstOrDefault();
                lastElement.Center = cbctRootVsiVisual.OriginalCenter;
                return lastElement;
            }

            var newRevision = new CBCTRootRevision { Center = cbctRootVsiVisual.OriginalCenter };
            MyRootRevisions.Add(newRevision);
            return newRevision;
        }

        /// <summary>
        /// Records the current transformation of the aligner at alignerKey as an objective in the
        /// Objectives list of the setup that closes its span, then refreshes the manipulator, the
        /// objectives table and the bar. Objectives is used as a linked list, so the position of
        /// the node sets the order in which objectives fill the aligners.
        /// </summary>
        internal void ConfirmAlignerObjective(int alignerKey)
        {
            var currentAligner = Aligners[alignerKey];
            // The first setup at or after alignerKey in enumeration order; when the current
            // aligner is itself a setup this can be that same aligner.
            var nextAligner = Aligners.Where(p => p.IsSetup && p.Key >= alignerKey).First();

            // The previous setup is found relative to MainViewModel.ModelStatus.Section, the
            // current section, not relative to alignerKey.
            var prevAligner = Aligners.Where(p => p.Key < MainViewModel.ModelStatus.Section && p.IsSetup).OrderByDescending(p => p.Key).FirstOrDefault();
            // The transformation is cloned so that later edits to the aligner do not change the
            // stored objective.
            var alignerObjective = new Objectives() { Transformation = currentAligner.Transformation.Clone() };
            if (currentAligner.IsSetup)
            {
                if (prevAligner == null)
                {
                    // With no earlier setup, the current setup becomes the start of the span, and
                    // the objective opens the list of the setup strictly after it.
                    prevAligner = nextAligner;
                    nextAligner = Aligners.Where(p => p.IsSetup && p.Key > alignerKey).First();

                    nextAligner.Objectives.AddFirst(alignerObjective);
                    RebuildAlignersAndObjectives(prevAligner, nextAligner);
                    // After the rebuild the objective has been written onto some aligner in the
                    // span; the view then moves to that aligner, and First throws if none holds
                    // it.
                    var alignerOrDefault = Aligners.First(p => p.Objective == alignerObjective);
                    MainViewModel.MoveTo(alignerOrDefault.Key);

                }
                else
                {
                    // With an earlier setup the objective is appended to the list of nextAligner,
                    // so it becomes the last step before that setup.
                    nextAligner.Objectives.AddLast(alignerObjective);
                    RebuildAlignersAndObjectives(prevAligner, nextAligner);
                    var alignerOrDefault = Aligners.First(p => p.Objective == alignerObjective);
                    MainViewModel.MoveTo(alignerOrDefault.Key);
                }
            }
            else if (currentAligner.Objective != null)
            {
                // An aligner that already holds an objective gets the new one placed right after
                // its own node, so it fills the following aligner on rebuild.
                var objectiveNode = nextAligner.Objectives.Find(currentAligner.Objective);
                nextAligner.Objectives.AddAfter(objectiveNode, alignerObjective);
                RebuildAlignersAndObjectives(prevAligner, nextAligner);
                var alignerOrDefault = Aligners.First(p => p.Objective == alignerObjective);
                MainViewModel.MoveTo(alignerOrDefault.Key);

            }
            else if (prevAligner != null)
            {
              
                // Looks for the earliest aligner in the span, before alignerKey, that already
                // holds an objective; the new node goes after that one, or first in the list if
                // there is none.
                var firstObjective =
                       Aligners.FirstOrDefault(p => p.Key > prevAligner.Key && p.Key < nextAligner.Key && p.Objective != null && p.Key < alignerKey);
                if (firstObjective == null)
                {
                    nextAligner.Objectives.AddFirst(alignerObjective);
                }
                else
                {
                    var firstObjectiveNode = nextAligner.Objectives.Find(firstObjective.Objective);
                    nextAligner.Objectives.AddAfter(firstObjectiveNode, alignerObjective);
                }
                // This branch links the objective to the current aligner directly and does not
                // rebuild the span.
                currentAligner.Objective = alignerObjective;
            }

            MainWindow.SelectedToothBorder.Visibility = Visibility.Visible;

            UpdateManipulator();
            UpdateObjectivesTable();
            MainWindow.Actual_update_bar_tableofmovements();
            
        }

        /// <summary>
        /// Rewrites every aligner strictly between prevAligner and nextAligner from nextAligner's
        /// Objectives list, then re-splits the aligners and raises MainViewModel's change flags.
        /// </summary>
        private void RebuildAlignersAndObjectives(Aligner prevAligner, Aligner nextAligner)
        {
            foreach (var aligner in Aligners.Where(p => p.Key > prevAligner.Key && p.Key < nextAligner.Key))
            {

                if (aligner.Objective != null)
                {
                    // An aligner's current transformation is copied back into its objective before
                    // the reset, so edits made on that aligner remain in the list.
                    aligner.Objective.Transformation = aligner.Transformation;
                }

                // Each aligner in the span is reset to zero speed with the previous setup's
                // transformation and no objective, clearing the slots before they are refilled.
                aligner.Speed = 0;
                aligner.Transformation = prevAligner.Transformation;
                aligner.RotationAngulationTransformation = null;
                aligner.TranslationTransformation = null;
                aligner.Objective = null;
            }

            // Walks forward from prevAligner with Next(), giving each objective, in list order,
            // its own aligner.
            var objToCompareWith = prevAligner;
            foreach (var objective in nextAligner.Objectives)
            {
                if (objToCompareWith.Next() == nextAligner)
                {
                    // When the following aligner is already nextAligner, a section is added at the
                    // walker's key plus 10 before the slot is filled. Example: with prev 300, next
                    // 400, only 310 between and objectives A and B, A goes to 310 and then a
                    // section is added at 320.
                    MainViewModel.AddSection(objToCompareWith.Key + 10, false);
                }

                objToCompareWith.Next().Speed = 0;
                // Each filled aligner gets a clone of the objective's transformation, so the
                // aligner and the objective do not share one instance.
                objToCompareWith.Next().Transformation = objective.Transformation.Clone();
                objToCompareWith.Next().Objective = objective;
                objToCompareWith = objToCompareWith.Next();
            }

            MainViewModel.ActualSplitAligners(this, false, false);
            MainViewModel.something2update = true;
            MainViewModel.something_change = true;
        }

        /// <summary>
        /// Removes the objective held by the aligner at alignerKey from the Objectives list of the
        /// closing setup, which is that aligner itself when it is a setup. It then re-splits the
        /// aligners, raises the change flags and moves the view to that setup before refreshing the
        /// table.
        /// </summary>
        internal void DeleteAlignerObjective(int alignerKey)
        {
            var currentAligner = Aligners[alignerKey];
            var nextAligner = Aligners.Where(p => p.IsSetup && p.Key >= alignerKey).First();

            nextAligner.Objectives.Remove(currentAligner.Objective);
            currentAligner.Objective = null;

            MainViewModel.ActualSplitAligners(this, false, false);
            MainViewModel.something2update = true;
            MainViewModel.something_change = true;
            MainViewModel.MoveTo(nextAligner.Key);

            UpdateObjectivesTable();
        }

        private bool IsAttachmentOfThisTooth(AttachmentVsiVisual p)
        {
            // object.Equals returns false when MyTooth is null and otherwise compares it with this
            // tooth.
            return object.Equals(p.MyTooth, this);
        }

        private void ShowCamerasPanel()
        {
            // Dispatcher.Invoke runs the body synchronously on the visual's UI thread, so the
            // method can be called from another thread and returns only after the panel is shown.
            Dispatcher.Invoke(new Action(() =>
            {
                MainWindow.CamerasPanel.Visibility = Visibility.Visible;
                // A one-star row height lets the cameras panel take the remaining space of its
                // grid.
                MainWindow.CamerasPanelGrid.Height = new GridLength(1, GridUnitType.Star);
                // The bracket movements grid is shown outside aligner mode, or in aligner mode
                // when a bracket is selected; the cast to object makes the null test a plain
                // reference check that skips any overloaded ==.
                if (!MainWindow.Aligner || (object)ArcadViewPort.SelectedBracket != null)
                {
                    MainWindow.BracketMovementsGrid.Visibility = Visibility.Visible;
                }
            }));
        }

        private bool BelongsToThisTooth(AttachmentVsiVisual p)
        {
            // Same test as IsAttachmentOfThisTooth: false for a null MyTooth, otherwise object
            // equality with this tooth.
            return object.Equals(p.MyTooth, this);
        }
    }
}
