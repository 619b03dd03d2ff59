/*
 * Handles the tooth movement table and spacing in the main view model. Highlighted table cells
 * carry a tooth movement and a "tooth-movement" key. Multi_MouseDown toggles those highlights, and
 * GetActiveToothMovements collects them. TransferToNext then makes sure a later setup section
 * exists, adding one through InsertSetupAfter if needed, and undoes each highlighted movement on
 * the current section with MoveTooth before splitting aligners and refreshing the table.
 * GetToothForTag and HasTag look up tag placement on an arch. SpaceDistribution measures the gaps
 * along a run of teeth and returns, per tooth, how far and in which direction to shift it so each
 * gap approaches the run's average.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Diagnostics;

using GarroLix;
using GarroLix.Modeling;
using GarroLix.Tools;
using DalreMex.Modeling;
using DalreMex.Scene3D;
using DalreMex.Annotations;
using DalreMex.Extensions;
using g3;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        #region "transfer"

        /// <summary>
        /// A cell counts as active when its Tag is set and its Background is non-null;
        /// Multi_MouseDown sets that background. The Tag is cast to a (ToothMovementData, string)
        /// pair, so an active cell must carry that tuple type.
        /// </summary>
        internal List<(ToothMovementData, string, System.Windows.Controls.TextBlock)> GetActiveToothMovements()
        {
            List<(ToothMovementData, string, System.Windows.Controls.TextBlock)> activeToothMovements = new List<(ToothMovementData, string, System.Windows.Controls.TextBlock)>();

            // ToList takes a snapshot of the grid's children before the loop reads from it.
            foreach(var txt in mainWindow.TableOfMovementsInternalGrid.Children.OfType<System.Windows.Controls.TextBlock>().Where(p => p.Tag != null && !(p.Background is null)).ToList())
            {
                var tag = ((ToothMovementData, string))txt.Tag;
                var activeMovement = (tag.Item1, tag.Item2, txt);
                activeToothMovements.Add(activeMovement);
            }
            return activeToothMovements;
        }

        internal void TransferToNext()
        {
            // The active cells are read before DeselectAllVisuals runs, so the loop only selects
            // the tooth it is working on.
            var activeMovements = GetActiveToothMovements();
            DeselectAllVisuals();
            // Keys have the form "tooth-movement", so grouping by the text before '-' gives one
            // pass per tooth, with all of its highlighted movement types.
            foreach (var section in activeMovements.GroupBy(p => p.Item2.Split('-')[0]))
            {
                // Expects a tooth visual whose ToothId equals the key prefix exactly.
                var tooth = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ToothId == section.Key);
                // The tooth stays selected through all of its reverse movements and is deselected
                // only after them.
                tooth.IsSelected = true;
                var current_section = tooth.MainViewModel.ModelStatus.Section;
                // Remembers the section the transfer starts from, so it can be restored after
                // sections are added or moved.
                var curr_aligner = tooth.Aligners[tooth.MainViewModel.ModelStatus.Section];

                // find suppoused next section
                var next_aligner = tooth.Aligners.Where(p => p.IsSetup && p.Key > current_section).FirstOrDefault();

                // if is null then isn't setup and needs to be added
                var current_part = new ToothMovementData();
                // No later aligner is marked as setup, so a section is added first. The status
                // section is then set back to the starting key so the movements are undone on the
                // original section.
                if (next_aligner is null)
                {
                    // insert previous setup
                    InsertSetupAfter();
                    // get current part
                    current_part = tooth.GetToothMovements(tooth.MainViewModel.ModelStatus.Section);
                    tooth.MainViewModel.ModelStatus.Section = curr_aligner.Key;
                }
                else
                {
                    // get refinement part
                    current_part = tooth.GetToothMovements(next_aligner.Key);
                }

                // apply
                foreach (var movementType in section)
                {
                    // Undoes a movement in at most five passes. Each pass re-reads the tooth's
                    // current movements and applies the negated amount, stopping once the amount
                    // rounds to zero at two decimals. For example, 0.004 rounds to 0.00 and ends
                    // the loop, while 1.5 applies -1.5 and the next pass checks what remains.
                    for(int i = 0; i < 5; i++)
                    {
                        var movements = tooth.GetToothMovements();
                        // The second part of the key names the movement type. The result pairs a
                        // text (Item1) with a numeric amount (Item2).
                        var movementAmount = GetToothMovementAmount(movements, movementType.Item2.Split('-')[1]);
                        var rounded = Math.Round(movementAmount.Item2, 2);
                        if (rounded == 0)
                            break;
                        
                        var val = movementAmount.Item2 * -1;
                        // When the text contains a degree sign, the negated amount is divided by
                        // ten before it is applied. For example, an amount of 3 is applied as
                        // -0.3, and the remainder is left for later passes.
                        if (movementAmount.Item1.Contains("°"))
                            val = val / 10;
                        // reverse apply
                        MoveTooth(movementType.Item2.Split('-')[0], movementType.Item2.Split('-')[1], val, true);
                    }
                }

                tooth.IsSelected = false;
                // Aligners are split for this tooth after its movements have been reversed and it
                // has been deselected.
                ActualSplitAligners(tooth);

                // Restores the starting section again before the table is rebuilt, so the table
                // shows the section the user was on.
                tooth.MainViewModel.ModelStatus.Section = curr_aligner.Key;
                UpdateTableOfMovementsData();
            }
        }

        /// <summary>
        /// Uses the first tooth visual only to reach the shared model status, and pins the section
        /// to the current aligner key. It then calls the window's add-section handler with a null
        /// sender and null args, so that handler has to work without them.
        /// </summary>
        private void InsertSetupAfter()
        {
            var tooth = AllVisuals.OfType<ToothGalronexVisual3D>().First();
            var curr_aligner = tooth.Aligners[tooth.MainViewModel.ModelStatus.Section];
            tooth.MainViewModel.ModelStatus.Section = curr_aligner.Key;
            mainWindow.AddSection_OnClick(null, null);
        }
        #endregion

        /// <summary>
        /// Only acts in edit mode. It considers tuple-tagged cells whose movement type matches and
        /// whose tooth is selected.
        /// </summary>
        internal void Multi_MouseDown(string movementType, MouseButtonEventArgs e)
        {
            if (!mainWindow.edit_mode)
                return;

            // Only cells with a non-null Tag are considered; the type check inside the loop
            // narrows them further.
            var selected_teeth_on_aligner_ids = mainWindow.TableOfMovementsInternalGrid.Children.OfType<System.Windows.Controls.TextBlock>().Where(p => p.Tag != null);

            // mark_all stays null while matching cells are already highlighted, and those cells
            // are cleared. The first unhighlighted match sets it to false, which means "mark", and
            // from then on every match is highlighted. If every match was highlighted, the click
            // clears them all; if the first match was plain, the click highlights them all.
            bool? mark_all = null;
            mainWindow.TableOfMovementsInternalGrid.Focus();
            foreach (var txt in selected_teeth_on_aligner_ids)
            {
                var tag = txt.Tag;
                // Cells tagged with a bare ToothMovementData are skipped because the tuple cast
                // below would fail on them.
                if (tag is ToothMovementData)
                    continue;
                var tag_tuple = ((ToothMovementData, string))tag;
                if (tag_tuple.Item2.Split('-')[1] != movementType || !tag_tuple.Item1.ToothGalronexVisual.IsSelected)
                    continue;

                if (mark_all is null && txt.Background is null)
                {
                    mark_all = false;
                }

                if (mark_all == false)
                {
                    // mark
                    txt.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
                } else
                {
                    // unmark
                    txt.Background = null;
                }
            }
            // The transfer buttons are shown exactly while at least one tagged cell remains
            // highlighted.
            if (mainWindow.TableOfMovementsInternalGrid.Children.OfType<System.Windows.Controls.TextBlock>().Where(p => p.Tag != null && !(p.Background is null)).Count() > 0)
            {
                mainWindow.TransferButtonsGrid.Visibility = System.Windows.Visibility.Visible;
            } else
            {
                mainWindow.TransferButtonsGrid.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Walks TagOrderTeeth in order, where each entry pairs a tooth number text with a lingual
        /// flag. It returns the first non-extracted tooth on the arch whose ToothId contains the
        /// arch letter plus that number, and whose attachments all have Lingual equal to the flag.
        /// A tooth with no attachments also qualifies. If nothing matches, the result is (null,
        /// true).
        /// </summary>
        public Tuple<ToothGalronexVisual3D, bool> GetToothForTag(Arches arc)
        {
            Tuple<ToothGalronexVisual3D, bool> tooth = new Tuple<ToothGalronexVisual3D, bool>(null, true);

            bool found = false;
            int tag_tooth_id = 0;
            var arc_prefix = arc == Arches.Upper ? "U" : "L";
            while (!found && tag_tooth_id < Tools.Tools.TagOrderTeeth.Count)
            {
                // Contains is a substring match on ToothId, not an exact comparison.
                var current_tooth = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ToothId.Contains(arc_prefix + Tools.Tools.TagOrderTeeth[tag_tooth_id].Item1) && !p.Extracted);
                if (current_tooth != null)
                {
                    // Any(mismatch) == false means every attachment agrees with the entry's
                    // lingual flag.
                    if (current_tooth.MyAttachments.Any(q => q.Lingual != Tools.Tools.TagOrderTeeth[tag_tooth_id].Item2) == false)
                    {
                        found = true;
                        tooth = new Tuple<ToothGalronexVisual3D, bool>(current_tooth, Tools.Tools.TagOrderTeeth[tag_tooth_id].Item2);
                    }
                }
                tag_tooth_id++;
            }

            return tooth;
        }

        public bool HasTag(Arches arch)
        {
            // TagTransform is compared by reference with the shared Transform3D.Identity instance,
            // so a separate identity transform counts as a tag.
            return AllVisuals.OfType<ToothGalronexVisual3D>().Any(p => p.ParentTheModel.Arch == arch && p.TagTransform != null && p.TagTransform != System.Windows.Media.Media3D.Transform3D.Identity);
        }

        /// <summary>
        /// Runs two passes over the teeth between the two ids. The first pass averages the measured
        /// gaps to get a target. The second pass assigns each following tooth a magnitude and unit
        /// direction that moves its gap toward that target. The first tooth in the run never gets
        /// an entry.
        /// </summary>
        public IDictionary<string, Tuple<double, Vector3d>> SpaceDistribution(string toothObjId1, string toothObjId2, Arches arch, int section, bool exact = true)
        {
            IDictionary<string, Tuple<double, Vector3d>> output_distances = new Dictionary<string, Tuple<double, Vector3d>>();

            var all_teeth_on_arch = AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch);
            var teeth_1_id = all_teeth_on_arch.First(p => p.ObjectId == toothObjId1).ADAToothIdIndex;
            var teeth_2_id = all_teeth_on_arch.First(p => p.ObjectId == toothObjId2).ADAToothIdIndex;
            // Orders the pair by ADA index, so the walk always starts from the lower-index tooth
            // and follows NextTooth.
            var first_visual_3d = teeth_1_id < teeth_2_id ? AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ObjectId == toothObjId1) : AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ObjectId == toothObjId2);
            var first_tooth_id = teeth_1_id < teeth_2_id ? toothObjId1 : toothObjId2;
            var second_tooth_id = teeth_1_id < teeth_2_id ? toothObjId2 : toothObjId1;
            var teeth_distance = double.MinValue;
            if (first_visual_3d != null)
            {
                List<string> teethId = new List<string>();
                teethId.Add(first_tooth_id);

                // If the second tooth is never reached, the walk stops at the end of the NextTooth
                // chain and collects every tooth along the way.
                while(first_visual_3d != null && first_visual_3d.ObjectId != second_tooth_id)
                {
                    first_visual_3d = first_visual_3d.NextTooth;

                    if (first_visual_3d != null)
                    {
                        teethId.Add(first_visual_3d.ObjectId);
                    }
                }
                double teethDistance = 0;

                // First - obtain teeth distances
                for (int i = 0; i < teethId.Count - 1; i++)
                {
                    var fmodel = MainModelManager.Teeth.FirstOrDefault(p => p.Key == teethId[i]).Value;
                    var smodel = MainModelManager.Teeth.FirstOrDefault(p => p.Key == teethId[i + 1]).Value;
                    var normal = new Tuple<Vector3d, Vector3d>(Vector3d.Zero, Vector3d.Zero);

                    // Works on copies of the meshes, preferring the reduced model when one exists.
                    var f = fmodel.ReducedModel != null ? new DMesh3(fmodel.ReducedModel, false, true, true, true) : new DMesh3((DMesh3)fmodel.Model, false, true, true, true);
                    var s = smodel.ReducedModel != null ? new DMesh3(smodel.ReducedModel, false, true, true, true) : new DMesh3((DMesh3)smodel.Model, false, true, true, true);

                    var first_visual_3d_f = all_teeth_on_arch.First(p => p.ObjectId == teethId[i]);
                    var first_visual_3d_s = all_teeth_on_arch.First(p => p.ObjectId == teethId[i + 1]);

                    // Both teeth are placed with their transformations for the requested section.
                    var positionf = new System.Windows.Media.Media3D.MatrixTransform3D(first_visual_3d_f.Aligners[section].Transformation.Value);
                    var positions = new System.Windows.Media.Media3D.MatrixTransform3D(first_visual_3d_s.Aligners[section].Transformation.Value);
                    var axis_transform = new System.Windows.Media.Media3D.MatrixTransform3D(first_visual_3d_s.GetAxisTransform3D(section).Value);
                    // The ray runs along the second tooth's local -Z axis. Upper teeth above index
                    // 8 and lower teeth above index 24 flip it to +Z.
                    Vector3d sdir = ((System.Windows.Media.Media3D.Vector3D)(axis_transform.Transform(new System.Windows.Media.Media3D.Vector3D(0, 0, -1)))).ToVector3d();

                    if ((arch == Arches.Upper) && first_visual_3d_s.ADAToothIdIndex > 8 || arch == Arches.Lower && first_visual_3d_s.ADAToothIdIndex > 24)
                    {
                        sdir = ((System.Windows.Media.Media3D.Vector3D)(axis_transform.Transform(new System.Windows.Media.Media3D.Vector3D(0, 0, 1)))).ToVector3d();
                    }
                    // Item1 is a signed distance, and Item2 and Item3 are points; the second pass
                    // uses their difference as a direction.
                    var distances = GarroTor.GarroTors.GetRayTeethDistance(f, positionf, s, positions, sdir, exact);
                    Console.WriteLine($"Current distance between {first_visual_3d_f.ToothId} and {first_visual_3d_s.ToothId} is {distances}");
                    teethDistance += distances.Item1;
                }

                // get the avarage and distribute the remaining space to each tooth to the direction to the lesser distance
                teeth_distance = teethDistance / (teethId.Count - 1);
                Console.WriteLine($"Target Distance {teeth_distance}");

                // This pass measures each pair again, but first shifts the first tooth by any
                // offset already assigned to it, so each correction carries down the run.
                for (int i = 0; i < teethId.Count - 1; i++)
                {
                    var fmodel = MainModelManager.Teeth.FirstOrDefault(p => p.Key == teethId[i]).Value;
                    var smodel = MainModelManager.Teeth.FirstOrDefault(p => p.Key == teethId[i + 1]).Value;
                    Stopwatch w = new Stopwatch();
                    var normal = new Tuple<Vector3d, Vector3d>(Vector3d.Zero, Vector3d.Zero);
                    var f = fmodel.ReducedModel != null ? new DMesh3(fmodel.ReducedModel, false, true, true, true) : new DMesh3((DMesh3)fmodel.Model, false, true, true, true);
                    var s = smodel.ReducedModel != null ? new DMesh3(smodel.ReducedModel, false, true, true, true) : new DMesh3((DMesh3)smodel.Model, false, true, true, true);
                    var first_visual_3d_f = all_teeth_on_arch.First(p => p.ObjectId == teethId[i]);
                    var first_visual_3d_s = all_teeth_on_arch.First(p => p.ObjectId == teethId[i + 1]);
                    var positionf = new System.Windows.Media.Media3D.MatrixTransform3D(first_visual_3d_f.Aligners[section].Transformation.Value);
                    var positions = new System.Windows.Media.Media3D.MatrixTransform3D(first_visual_3d_s.Aligners[section].Transformation.Value);
                    var totalMatrix = new System.Windows.Media.Media3D.Transform3DGroup();
                    totalMatrix.Children.Add(positionf);
                    // The earlier offset becomes a translation of magnitude times direction in the
                    // matrix's last row, applied after the tooth's own position.
                    if (output_distances.ContainsKey(first_visual_3d_f.ObjectId))
                    {
                        var ltv = output_distances[first_visual_3d_f.ObjectId];

                        System.Windows.Media.Media3D.MatrixTransform3D matLater = new System.Windows.Media.Media3D.MatrixTransform3D(new System.Windows.Media.Media3D.Matrix3D(1, 0, 0, 0,
                        0, 1, 0, 0,
                        0, 0, 1, 0,
                        ltv.Item2.x * ltv.Item1, ltv.Item2.y * ltv.Item1, ltv.Item2.z * ltv.Item1, 1));

                        totalMatrix.Children.Add(matLater);
                    }
                    var axis_transform = new System.Windows.Media.Media3D.MatrixTransform3D(first_visual_3d_s.GetAxisTransform3D(section).Value);
                    Vector3d sdir = ((System.Windows.Media.Media3D.Vector3D)(axis_transform.Transform(new System.Windows.Media.Media3D.Vector3D(0, 0, -1)))).ToVector3d();
                    
                    if ((arch == Arches.Upper) && first_visual_3d_s.ADAToothIdIndex > 8 || arch == Arches.Lower && first_visual_3d_s.ADAToothIdIndex > 24)
                    {
                        sdir = ((System.Windows.Media.Media3D.Vector3D)(axis_transform.Transform(new System.Windows.Media.Media3D.Vector3D(0, 0, 1)))).ToVector3d();
                    }
                    var distances = GarroTor.GarroTors.GetRayTeethDistance(f, new System.Windows.Media.Media3D.MatrixTransform3D(totalMatrix.Value), s, positions, sdir, exact);

                    Vector3d dir = Vector3d.Zero;
                    // The entry's magnitude is the difference between the measured gap and the
                    // target. Its direction is the normalized difference of the two points, and
                    // the sign of the two values decides which way it points.
                    if (distances.Item1 < 0)
                    {
                        // The measured gap and the target are both negative. For example, target
                        // -0.3 and gap -0.1 give magnitude 0.2 along Item3 minus Item2.
                        if (teeth_distance < 0 && Math.Abs(teeth_distance) > Math.Abs(distances.Item1))
                        {
                            dir = distances.Item3 - distances.Item2;
                            dir.Normalize();
                            Tuple<double, Vector3d> gap = new Tuple<double, Vector3d>(Math.Abs(teeth_distance) - Math.Abs(distances.Item1), dir);
                            output_distances.Add(first_visual_3d_s.ObjectId, gap);
                        }
                        else if (teeth_distance < 0 && Math.Abs(teeth_distance) < Math.Abs(distances.Item1))
                        {
                            dir = distances.Item2 - distances.Item3;
                            dir.Normalize();
                            Tuple<double, Vector3d> gap = new Tuple<double, Vector3d>(Math.Abs(distances.Item1) - Math.Abs(teeth_distance), dir);
                            output_distances.Add(first_visual_3d_s.ObjectId, gap);
                        }
                        else if (teeth_distance > 0)
                        {
                            dir = distances.Item2 - distances.Item3;
                            dir.Normalize();
                            Tuple<double, Vector3d> gap = new Tuple<double, Vector3d>(Math.Abs(distances.Item1) + Math.Abs(teeth_distance), dir);
                            output_distances.Add(first_visual_3d_s.ObjectId, gap);
                        }
                        else
                        {
                            Console.WriteLine("It shouldn't be here or be happen");
                        }
                    }
                    else
                    {
                        // Non-negative gap with a positive target. For example, gap 0.3 and target
                        // 0.1 give 0.2 along Item2 minus Item3.
                        if (teeth_distance > 0 && teeth_distance < distances.Item1)
                        {
                            dir = distances.Item2 - distances.Item3;
                            dir.Normalize();
                            Tuple<double, Vector3d> gap = new Tuple<double, Vector3d>(distances.Item1 - teeth_distance, dir);
                            output_distances.Add(first_visual_3d_s.ObjectId, gap);
                        }
                        else if (teeth_distance > 0 && teeth_distance > distances.Item1)
                        {
                            dir = distances.Item3 - distances.Item2;
                            dir.Normalize();
                            Tuple<double, Vector3d> gap = new Tuple<double, Vector3d>(teeth_distance - distances.Item1, dir);
                            output_distances.Add(first_visual_3d_s.ObjectId, gap);
                        }
                        else if (teeth_distance < 0)
                        {
                            dir = distances.Item2 - distances.Item3;
                            dir.Normalize();
                            Tuple<double, Vector3d> gap = new Tuple<double, Vector3d>(distances.Item1 + Math.Abs(teeth_distance), dir);
                            output_distances.Add(first_visual_3d_s.ObjectId, gap);
                        }
                        else
                        {
                            Console.WriteLine("It shouldn't be here or be happen");
                        }
                    }
                }
            }

            // Keys are the object ids of every tooth after the first one that received a
            // correction.
            return output_distances;
        }
    }
}
