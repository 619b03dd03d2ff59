/*
 * Stages a tooth's movement across aligners and keeps its delay steps in order.
 * SplitByNumberOfAligners spreads the rotation and translation between two aligner poses evenly
 * over the aligners in between. GetTransformationForSimulatedSection builds a fraction of the move
 * toward the post-treatment pose. The delay helpers treat an aligner key divided by 100 as an
 * aligner number, and they match, shift, deactivate or remove DelaySteps entries on that basis.
 * GetContactPositions collects the triangles near the tooth's axial extremes, and
 * addPenetrationIndicator shows an indicator on the UI dispatcher.
 */
using DalreMex.Aligners;
using DalreMex.Ui.Controls;
using DigitalRune.Areas;
using DigitalRune.Collections;
using FontAwesome.WPF;
using HelixToolkit.Wpf;
using GCore;
using RP.Math.Vector3;
using System.Windows.Media.Media3D;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows;
using System.Linq;
using System.Windows.Media.Effects;
using DalreMex.Extensions;
using GarroLix.Aligners;
using DalreMex.Helpers;
using DalreMex.ViewModels.VirtualTools;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        /// <summary>
        /// Splits the movement of a tooth between two positions based on the number of aligners so that
        /// the aligners in between do not stray away from the plane between the two positions (Prev and Curr aligners).
        /// </summary>
        /// <param name="aligners"></param>
        /// <param name="prevAligner"></param>
        /// <param name="currAligner"></param>
        public Aligner SplitByNumberOfAligners(int aligners, Aligner prevAligner = null, Aligner currAligner = null, Aligner setupAligner = null)
        {
            // With no previous aligner given, the nearest setup aligner below the displayed
            // section is taken as the start; First throws if there is none.
            if (prevAligner == null)
            {
                prevAligner = (from p in Aligners where p.Key < MainViewModel.ModelStatus.Section && p.IsSetup orderby p.Key descending select p).First();
            }
            if (currAligner == null)
            {
                // With no current aligner given, the aligner at the displayed section serves as
                // both the end pose and the setup aligner used at the end of the method.
                currAligner = Aligners[MainViewModel.ModelStatus.Section];
                setupAligner = currAligner;
            }

            // Both endpoints are the tooth's bounds center mapped by each aligner's
            // transformation, and the split moves the tooth between these two points.
            Point3D p1A = prevAligner.Transformation.Transform(DalreMex.Extensions.Extensions.GetCenter(Content.Bounds));
            Point3D p2A = currAligner.Transformation.Transform(DalreMex.Extensions.Extensions.GetCenter(Content.Bounds));

            //use initial visual normals1
            Vector3D n1 = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(this.AxisToothVisual.OriginalTransform3D, prevAligner.Transformation).Transform(new Vector3D(0, 1, 0));
            // n and x are the tooth's local Y and X axes under the axis visual's original
            // transform combined with each aligner's transformation, which gives an orientation
            // frame at each end.
            Vector3D n2 = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(this.AxisToothVisual.OriginalTransform3D, currAligner.Transformation).Transform(new Vector3D(0, 1, 0));
            Vector3D x1 = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(this.AxisToothVisual.OriginalTransform3D, prevAligner.Transformation).Transform(new Vector3D(1, 0, 0));
            Vector3D x2 = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(this.AxisToothVisual.OriginalTransform3D, currAligner.Transformation).Transform(new Vector3D(1, 0, 0));

            // Each end contributes a center and two points 10 units along its Y and X axes.
            // GetTransform3D4 compares the two triangles to get the two rotations and the
            // translation used below.
            Point3D p1B = p1A + (n1 * 10);
            Point3D p2B = p1A + (x1 * 10);
            Point3D p3A = p2A + (n2 * 10);
            Point3D p3B = p2A + (x2 * 10);

            var tri1 = DalreMex.Extensions.Extensions.GetTransform3D4(p1A, p1B, p2B, p2A, p3A, p3B);
            tri1.Translation.Normalize();

            // The translation direction is reduced to a unit vector. A zero translation normalizes
            // to NaN, so the raw zero vector is kept instead and the translation step below adds
            // nothing.
            var firstXdl = tri1.Translation;
            firstXdl.Normalize();
            if (double.IsNaN(firstXdl.X))
                firstXdl = tri1.Translation;

            // This is the same point as p2A, so distance is the full straight-line move between
            // the two aligner centers.
            Point3D center = currAligner.Transformation.Transform(DalreMex.Extensions.Extensions.GetCenter(Content.Bounds));
            var tSteps = (aligners - 1);

            // The move is divided evenly by the aligner count. For example, aligners = 4 and a 2
            // mm move give 0.5 mm per step: the three loop aligners reach 0.5, 1.0 and 1.5, and
            // the final aligner copies currAligner for 2.0.
            var distance = (p1A.DistanceTo(center) / (tSteps + 1)) * 1f;

            var aSteps = (aligners - 1);
            // Both rotation angles are divided the same way, so each step adds an equal share of
            // each rotation.
            double angle = (tri1.AngleBetweenPoint1AndPoint2SourceDest / (aSteps + 1)) * 1f;
            double angle2 = (tri1.SecondAngle / (aSteps + 1)) * 1f;

            int newSteps = 0;
            int s = 0;
            Aligner first = prevAligner;
            // The loop walks forward from prevAligner with Next(). Each next aligner first gets
            // speed 0 and its predecessor's transformation, so it holds still unless the movement
            // branch overwrites it.
            for (var i = 0; i < aligners - 1; i++)
            {
                // When the next aligner is already the target, a section keyed 10 above the
                // current one is added before the walk steps forward.
                if (first.Next() == currAligner)
                    MainViewModel.AddSection(first.Key + 10, false);


                first.Next().Speed = 0;
                first.Next().Transformation = first.Transformation.Clone();
                first = first.Next();

                // When both the per-step distance and the second angle are zero, the copied
                // transformation is kept and CalculateSpeed decides whether this is an empty
                // delay.
                if (distance != 0 || angle2 != 0)
                {
                    newSteps++;
                    s++;
                    // The pivot is the tooth center at the previous aligner's pose. Transforming
                    // by Identity leaves the point unchanged.
                    var targetCenter = Transform3D.Identity.Transform(prevAligner.Transformation.Transform(DalreMex.Extensions.Extensions.GetCenter(Content.Bounds)));
                    var nangle = angle * s;
                    // Every step is rebuilt from prevAligner using s times the per-step angle, not
                    // chained from the last step. The first rotation, then the second rotation,
                    // then distance*newSteps of translation are applied on top of the previous
                    // pose.
                    var mT = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(prevAligner.Transformation, new RotateTransform3D(new AxisAngleRotation3D(tri1.FirstRotationAxis, nangle), targetCenter));
                    var x = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(Transform3D.Identity, mT);
                    var nangle2 = angle2 * s;
                    RotateTransform3D transform = new RotateTransform3D(new AxisAngleRotation3D(tri1.SecondRotationAxis, nangle2), targetCenter);
                    Transform3D mT2 = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(HelixToolkit.Wpf.Transform3DHelper.CombineTransform(x, transform), new TranslateTransform3D(firstXdl * (distance * newSteps)));
                    first.Transformation = new MatrixTransform3D(mT2.Value);
                }
                // isEmptyDelay follows the speed recomputed from the new pose: zero speed marks an
                // empty delay.
                first.CalculateSpeed();
                if (first.Speed == 0)
                    first.isEmptyDelay = true;
                else
                    first.isEmptyDelay = false;
            }
            // The aligner after the loop takes currAligner's exact transformation, so rounding in
            // the steps never leaves the tooth short. It is the value returned.
            first = first.Next();
            var lastAligner = first;


            first.Transformation = currAligner.Transformation.Clone();
            first.CalculateSpeed();
            if (first.Speed == 0)
                first.isEmptyDelay = true;
            else
                first.isEmptyDelay = false;

            // Aligners after the last step, up to the setup aligner, are frozen at their
            // predecessor's pose with zero speed. The setup aligner's speed is then recomputed
            // because its predecessor changed.
            first = first.Next();
            if (first != null && first.Key <= setupAligner.Key)
            {
                while (!object.Equals(first, setupAligner))
                {
                    first.Speed = 0;
                    first.Transformation = first.Previous().Transformation.Clone();
                    first.isEmptyDelay = false;
                    first = first.Next();
                }

                //update
                setupAligner.CalculateSpeed();
            }
            return lastAligner;
        }


        /// <summary>
        /// Builds the same two-triangle comparison between the untransformed tooth and its
        /// PostTreatmentTransform combined with LastRevision. It returns that motion scaled by
        /// section/100: distance D/10 * section/10. For example, D = 3 mm and section 40 gives 1.2
        /// mm, and section 100 gives the full move.
        /// </summary>
        public Transform3D GetTransformationForSimulatedSection(int section)
        {
            var toothAnatomicCenter = DalreMex.Extensions.Extensions.GetCenter(Content.Bounds);
            // The destination is the bounds center mapped by PostTreatmentTransform combined with
            // LastRevision.
            var toothAnatomicCenterAtPrevPos = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(this.PostTreatmentTransform, this.LastRevision).Value.Transform(DalreMex.Extensions.Extensions.GetCenter(Content.Bounds));

            var ptOrigAxis = this.AxisToothVisual.OriginalTransform3D.Transform(new Vector3D(0, 1, 0));
            var ptPrevAxis = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(this.AxisToothVisual.OriginalTransform3D, HelixToolkit.Wpf.Transform3DHelper.CombineTransform(this.PostTreatmentTransform, this.LastRevision)).Transform(new Vector3D(0, 1, 0));
            var ptOrigAxis2 = this.AxisToothVisual.OriginalTransform3D.Transform(new Vector3D(1, 0, 0));
            var ptPrevAxis2 = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(this.AxisToothVisual.OriginalTransform3D, HelixToolkit.Wpf.Transform3DHelper.CombineTransform(this.PostTreatmentTransform, this.LastRevision)).Transform(new Vector3D(1, 0, 0));


            // The source triangle uses the untransformed center and axes, and the destination
            // triangle uses the post-treatment ones.
            var pt1 = toothAnatomicCenter + (ptOrigAxis * 10);
            var pt2 = toothAnatomicCenter + (ptOrigAxis2 * 10);

            var pt3 = toothAnatomicCenterAtPrevPos + (ptPrevAxis * 10);
            var pt4 = toothAnatomicCenterAtPrevPos + (ptPrevAxis2 * 10);

            var tri1 = DalreMex.Extensions.Extensions.GetTransform3D4(toothAnatomicCenter, pt1, pt2, toothAnatomicCenterAtPrevPos, pt3, pt4);
            tri1.Translation.Normalize();
            var firstXdl = tri1.Translation;
            firstXdl.Normalize();
            // A zero translation would normalize to NaN, so the raw zero vector is kept.
            if (double.IsNaN(firstXdl.X))
                firstXdl = tri1.Translation;


            var center = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(this.PostTreatmentTransform, this.LastRevision).Transform(DalreMex.Extensions.Extensions.GetCenter(Content.Bounds));
            var tSteps = (10 - 1);

            var distance = (toothAnatomicCenter.DistanceTo(center) / (tSteps + 1)) * 1f * section / 10;
            var aSteps = (10 - 1);
            double angle = (tri1.AngleBetweenPoint1AndPoint2SourceDest / (aSteps + 1)) * 1f * section / 10;
            double angle2 = (tri1.SecondAngle / (aSteps + 1)) * 1f * section / 10;

            Point3D position = DalreMex.Extensions.Extensions.GetCenter(Content.Bounds);
            // Both rotations pivot on the untransformed bounds center, since the result starts
            // from the tooth's original pose. The result applies the first rotation, then the
            // second rotation, then the translation, as one matrix.
            RotateTransform3D transform = new RotateTransform3D(new AxisAngleRotation3D(tri1.FirstRotationAxis, angle), position);
            Transform3D mT1 = HelixToolkit.Wpf.Transform3DHelper.CombineTransform(Transform3D.Identity, transform);

            RotateTransform3D transform2 = new RotateTransform3D(new AxisAngleRotation3D(tri1.SecondRotationAxis, angle2), position);
            return new MatrixTransform3D(HelixToolkit.Wpf.Transform3DHelper.CombineTransform(HelixToolkit.Wpf.Transform3DHelper.CombineTransform(mT1, transform2), new TranslateTransform3D(firstXdl * (distance))).Value);
        }


        /// <summary>
        /// Compares each movement component at section with section - 100, the aligner before it. A
        /// limit applies only when it is positive and the component's direction suffix matches.
        /// Both values are rounded to 2 decimals and their signed difference is compared with
        /// &gt;=. For example, intrusion 0.37 against 0.12 with a limit of 0.25 gives 0.25 and
        /// returns true. A decreasing value never trips, and the first matching branch wins.
        /// </summary>
        private bool ExceedsAlignerLimitsPerMovements(int section, MaxSpeedData maximumSpeedData)
        {
            ToothMovementData movementData = GetToothMovements(section);
            ToothMovementData movementDataPrev = GetToothMovements(section - 100);

            if (maximumSpeedData.Intrude > 0 && movementData.IntrudeExtrude.EndsWith("I") && ((Math.Round(Math.Round(movementData.IntrudeExtrudeValue, 2) - Math.Round(movementDataPrev.IntrudeExtrudeValue, 2), 2)) >= maximumSpeedData.Intrude))
            {
                return true;
            }
            else if (maximumSpeedData.Extrude > 0 && movementData.IntrudeExtrude.EndsWith("E") && ((Math.Round(Math.Round(movementData.IntrudeExtrudeValue, 2) - Math.Round(movementDataPrev.IntrudeExtrudeValue, 2), 2)) >= maximumSpeedData.Extrude))
            {
                return true;

            }
            else if (maximumSpeedData.TranslationBuccal > 0 && movementData.TranslationInOut.EndsWith("B") && ((Math.Round(Math.Round(movementData.TranslationInOutValue, 2) - Math.Round(movementDataPrev.TranslationInOutValue, 2), 2)) >= maximumSpeedData.TranslationBuccal))
            {
                return true;

            }
            else if (maximumSpeedData.TranslationLingual > 0 && movementData.TranslationInOut.EndsWith("L") && ((Math.Round(Math.Round(movementData.TranslationInOutValue, 2) - Math.Round(movementDataPrev.TranslationInOutValue, 2), 2)) >= maximumSpeedData.TranslationLingual))
            {
                return true;

            }
            else if (maximumSpeedData.TranslationMesial > 0 && movementData.TranslationMesialDistal.EndsWith("M") && ((Math.Round(Math.Round(movementData.TranslationMesialDistalValue, 2) - Math.Round(movementDataPrev.TranslationMesialDistalValue, 2), 2)) >= maximumSpeedData.TranslationMesial))
            {
                return true;

            }
            else if (maximumSpeedData.TranslationDistal > 0 && movementData.TranslationMesialDistal.EndsWith("D") && ((Math.Round(Math.Round(movementData.TranslationMesialDistalValue, 2) - Math.Round(movementDataPrev.TranslationMesialDistalValue, 2), 2)) >= maximumSpeedData.TranslationDistal))
            {
                return true;

            }
            else if (maximumSpeedData.RotationMesial > 0 && movementData.Rotation.EndsWith("M") && ((Math.Round(Math.Round(movementData.RotationValue, 2) - Math.Round(movementDataPrev.RotationValue, 2), 2)) >= maximumSpeedData.RotationMesial))
            {
                return true;

            }
            else if (maximumSpeedData.RotationDistal > 0 && movementData.Rotation.EndsWith("D") && ((Math.Round(Math.Round(movementData.RotationValue, 2) - Math.Round(movementDataPrev.RotationValue, 2), 2)) >= maximumSpeedData.RotationDistal))
            {
                return true;

            }
            else if (maximumSpeedData.AngulationMesial > 0 && movementData.Angulation.EndsWith("M") && ((Math.Round(Math.Round(movementData.AngulationValue, 2) - Math.Round(movementDataPrev.AngulationValue, 2), 2)) >= maximumSpeedData.AngulationMesial))
            {
                return true;

            }
            else if (maximumSpeedData.AngulationDistal > 0 && movementData.Angulation.EndsWith("D") && ((Math.Round(Math.Round(movementData.AngulationValue, 2) - Math.Round(movementDataPrev.AngulationValue, 2), 2)) >= maximumSpeedData.AngulationDistal))
            {
                return true;

            }
            else if (maximumSpeedData.InclinationBuccal > 0 && movementData.Torque.EndsWith("B") && ((Math.Round(Math.Round(movementData.TorqueValue, 2) - Math.Round(movementDataPrev.TorqueValue, 2), 2)) >= maximumSpeedData.InclinationBuccal))
            {
                return true;

            }
            else if (maximumSpeedData.InclinationLingual > 0 && movementData.Torque.EndsWith("L") && ((Math.Round(Math.Round(movementData.TorqueValue, 2) - Math.Round(movementDataPrev.TorqueValue, 2), 2)) >= maximumSpeedData.InclinationLingual))
            {
                return true;

            }
            return false;
        }

        /// <summary>
        /// Returns the index of the first delay step whose inclusive AlignerStart..AlignerEnd range
        /// holds aligner_key / 100, or -1. Integer division maps key 250 to aligner 2.
        /// </summary>
        public int hasDelayIn(int aligner_key)
        {
            if (this.DelaySteps == null || this.DelaySteps.Count == 0)
                return -1;
            int c = 0;
            foreach (DelayStep delayStep in this.DelaySteps)
            {
                if (aligner_key / 100 >= delayStep.AlignerStart && aligner_key / 100 <= delayStep.AlignerEnd)
                    return c;
                ++c;
            }
            return -1;
        }

        /// <summary>
        /// Same as hasDelayIn, but only active steps count and the start aligner itself is
        /// excluded. Key 300 does not match a step starting at 3.
        /// </summary>
        public int hasActiveDelayIn(int aligner_key)
        {
            if (this.DelaySteps == null || this.DelaySteps.Count == 0)
                return -1;
            int c = 0;
            foreach (DelayStep delayStep in DelaySteps)
            {
                if (delayStep.isActive && aligner_key / 100 > delayStep.AlignerStart && aligner_key / 100 <= delayStep.AlignerEnd)
                    return c;
                ++c;
            }

            return -1;
        }

        /// <summary>
        /// index is one-based. Only aligners strictly between the step's start and end are checked
        /// for a setup flag.
        /// </summary>
        public bool isInSetup(int index)
        {
            if (DelaySteps == null || this.DelaySteps.Count == 0)
                return false;
            for (int index1 = DelaySteps[index - 1].AlignerStart + 1; index1 < this.DelaySteps[index - 1].AlignerEnd; ++index1)
            {
                if (this.Aligners.ContainsKey(index1 * 100) && this.Aligners[index1 * 100].IsSetup)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// For each delay step with zero SpeedMDValue and a positive end, every aligner from
        /// start+1 through end that moves or is a setup is pushed back, so an empty delay takes its
        /// place.
        /// </summary>
        public void addEmptyDelays(bool move_setup = true)
        {
            foreach (DelayStep item in (from p in DelaySteps where p.SpeedMDValue == 0 && p.AlignerEnd > 0 select p))
            {
                int index = item.AlignerStart + 1;
                while (index <= item.AlignerEnd)
                {
                    // Aligner numbers in the delay step become keys by multiplying by 100.
                    Aligner aligner = (from p in Aligners where p.Key == index * 100 select p).First();
                    if (aligner != null && (aligner.Speed > 0 || aligner.IsSetup))
                    {
                        // When a free aligner exists further on, content shifts up by one from
                        // that free aligner back down to just above this one.
                        Aligner aligner2 = getAlignersFree(aligner.Key);
                        if (aligner2 != null && (aligner2.Key > 0))
                        {
                            // The walk goes from the highest key down, so each aligner copies a
                            // predecessor that has not yet been overwritten. Visuals of the same
                            // arch clone their previous section at the same key to stay aligned.
                            for (; aligner2.Key > aligner.Key; aligner2 = aligner2.PreviousAligner)
                            {
                                aligner2.CloneLastAligner();
                                aligner2.Speed = aligner2.PreviousAligner.Speed;
                                if (move_setup)
                                    aligner2.IsSetup = aligner2.PreviousAligner.IsSetup;
                                foreach (BaseGalronexVisual3D item2 in from p in this.AllVisuals.OfType<BaseGalronexVisual3D>() where p.ParentTheModel.Arch == this.ParentTheModel.Arch select p)
                                    item2.ClonePreviousSection(aligner2.Key);


                            }
                            // The vacated aligner becomes an empty delay with a fixed speed of
                            // 0.25.
                            aligner.CloneLastAligner();
                            aligner.Speed = 0.25;

                            aligner.isEmptyDelay = true;
                        }
                        else
                        {
                            // With no free aligner, a delay section is inserted at key - 10. The
                            // predecessor transformation saved before the insertion is reassigned
                            // afterwards to whatever Previous() then returns, which also takes
                            // this aligner's speed and the empty-delay flag.
                            Transform3D transform = aligner.Previous().Transformation;
                            this.MainViewModel.AddDelaySection(aligner.Key - 10, this);
                            aligner.Previous().Speed = aligner.Speed;
                            aligner.Previous().isEmptyDelay = true;
                            aligner.Previous().Transformation = transform;
                        }
                    }
                    index++;
                }
            }
        }


        /// <summary>
        /// Adds counter to SequencingDelay and moves both ends of every delay step not created by
        /// sequencialization by counter aligners; a negative counter moves them earlier.
        /// </summary>
        public void organize_delay_steps(int counter)
        {
            this.SequencingDelay = this.SequencingDelay + counter;
            for (int index = 0; index < this.DelaySteps.Count<DelayStep>(); ++index)
            {
                if (!this.DelaySteps[index].fromSequencialization)
                {
                    int num1 = this.DelaySteps[index].AlignerStart + counter;
                    this.DelaySteps[index].AlignerStart = num1;
                    int num2 = this.DelaySteps[index].AlignerEnd + counter;
                    this.DelaySteps[index].AlignerEnd = num2;
                }
            }
        }

        /// <summary>
        /// Moves only steps starting at or after aligner number key, again skipping steps created
        /// by sequencialization.
        /// </summary>
        public void organize_delay_steps(int key, int counter)
        {
            foreach (DelayStep item in (from p in DelaySteps where p.AlignerStart >= key select p))
            {

                if (!item.fromSequencialization)
                {
                    item.AlignerStart = item.AlignerStart + counter;
                    item.AlignerEnd = item.AlignerEnd + counter;
                }
            }
        }

        /// <summary>
        /// key is an aligner number and is scaled by 100 for hasDelayIn. The matching step is kept
        /// but marked inactive, so hasActiveDelayIn no longer reports it.
        /// </summary>
        public void split_delay(int key)
        {
            int index = this.hasDelayIn(key * 100);
            if (index == -1)
                return;
            this.DelaySteps[index].isActive = false;

        }

        /// <summary>
        /// Indices are gathered first and then removed in descending order, so each RemoveAt leaves
        /// the remaining indices valid.
        /// </summary>
        public void delete_sequencedelay_steps()
        {
            List<int> list = new List<int>();
            for (int index = 0; index < this.DelaySteps.Count<DelayStep>(); ++index)
            {
                if (this.DelaySteps[index].inSequencialization)
                    list.Add(index);
            }
            using (List<int>.Enumerator enumerator = (from p in list orderby p descending select p).ToList<int>().GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    int current = enumerator.Current;
                    this.DelaySteps.RemoveAt(current);
                }
            }
        }


        /// <summary>
        /// Within keys above prevAligner up to lastAligner, the first non-delay aligner with zero
        /// speed takes lastAligner's speed and transformation, provided lastAligner moves. Every
        /// later aligner in the range, lastAligner included, is then cloned with speed 0. For
        /// example, with prev 100 and last 400, aligner 200 takes the move and 300 and 400 hold.
        /// </summary>
        public void FixNewAligners(Aligner prevAligner, Aligner lastAligner)
        {
            bool flag = false;
            int key = lastAligner.Key;
            foreach (Aligner item in from p in Aligners where p.Key > prevAligner.Key && p.Key <= key orderby p.Key select p)
            {
                if (flag)
                {
                    item.CloneLastAligner();
                    item.Speed = 0.0;
                }
                else if (Aligners.ContainsKey(key) && item.Speed == 0.0 && Aligners[key].Value.Speed > 0.0 && !item.isEmptyDelay)
                {
                    item.Speed = Aligners[key].Value.Speed;
                    item.Transformation = Aligners[key].Value.Transformation.Clone();
                    flag = true;
                }
            }
        }



        /// <summary>
        /// Works in the tooth's axis space through the inverse axis transform, so Z runs along the
        /// tooth axis. A triangle is kept when any of its vertices lies within 1 unit of the lowest
        /// or highest Z. With zmin 0 and zmax 10, vertices at 0.8 or 9.5 qualify, while a triangle
        /// lying wholly between 1 and 9 is dropped.
        /// </summary>
        public void GetContactPositions()
        {
            ContactPositions = new MeshGeometry3D();
            var axisTransform = GetAxisTransform3D();


            var axisModel = Geometry.Positions.ToList().TransformGeometry((Transform3D)axisTransform.Inverse);
            var axisPositions = axisModel.Geometry.ToMeshGeometry3D().Positions;
            var zmin = axisPositions.OrderBy(p => p.Z).First().Z;
            var zmax = axisPositions.OrderByDescending(p => p.Z).First().Z;
            var eps = 1;
            var c = 0;
            // Each vertex is read through TriangleIndices, so shared vertices are found correctly.
            for (int i = 0; i < Geometry.TriangleIndices.Count; i = i + 3)
            {
                int i0 = Geometry.TriangleIndices[i];
                int i1 = Geometry.TriangleIndices[i + 1];
                int i2 = Geometry.TriangleIndices[i + 2];
                if ((axisModel.Geometry.ToMeshGeometry3D().Positions[i0].Z - zmin) <= eps ||
                    (axisModel.Geometry.ToMeshGeometry3D().Positions[i1].Z - zmin) <= eps ||
                    (axisModel.Geometry.ToMeshGeometry3D().Positions[i2].Z - zmin) <= eps ||
                    zmax - (axisModel.Geometry.ToMeshGeometry3D().Positions[i0].Z) <= eps ||
                    zmax - (axisModel.Geometry.ToMeshGeometry3D().Positions[i1].Z) <= eps ||
                    zmax - (axisModel.Geometry.ToMeshGeometry3D().Positions[i2].Z) <= eps)
                {
                    // Kept triangles are stored unshared with fresh indices c, c+1, c+2, using the
                    // untransformed positions, which assumes the axis-space copy keeps the same
                    // vertex order.
                    ContactPositions.TriangleIndices.Add(c);
                    ContactPositions.TriangleIndices.Add(c + 1);
                    ContactPositions.TriangleIndices.Add(c + 2);
                    ContactPositions.Positions.Add(Geometry.ToMeshGeometry3D().Positions[i0]);
                    ContactPositions.Positions.Add(Geometry.ToMeshGeometry3D().Positions[i1]);
                    ContactPositions.Positions.Add(Geometry.ToMeshGeometry3D().Positions[i2]);
                    c = c + 3;
                }
            }


            // The backup gets new collections holding the same points and indices, so later edits
            // to ContactPositions do not reach it.
            ContactPositionsBk = new MeshGeometry3D()
            {
                Positions = new Point3DCollection(this.ContactPositions.Positions),
                TriangleIndices = new Int32Collection(this.ContactPositions.TriangleIndices)
            };
        }

        /// <summary>
        /// Created lazily by addPenetrationIndicator.
        /// </summary>
        public DalreMex.Aligners.PenetrationIndicatorVsiVisual MesialPenetrationIndicator { get; set; }
        public ModelVisual3D TagVisual { get; internal set; }

        /// <summary>
        /// Runs synchronously on the visual's dispatcher. The indicator is created once, and only
        /// when a next tooth exists; an existing indicator is shown on every call.
        /// </summary>
        internal void addPenetrationIndicator()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (this.MesialPenetrationIndicator == null && NextTooth != null)
                {
                    this.MesialPenetrationIndicator = new PenetrationIndicatorVsiVisual(this, this.GalronexViewPort, MyContainer);
                }
                if (this.MesialPenetrationIndicator != null)
                {
                    this.MesialPenetrationIndicator.Show();
                }
            }));

        }
    }
}
