/*
 * Places and orients a tooth's bracket, manages the tooth's aligner sections, and handles keyboard
 * moves, neighbour lookup and collision geometry for the tooth visual. The bracket methods share
 * one pattern: measure an unsigned angle between a tooth-axis direction and a line through two
 * bracket points, try the rotation each way by pushing it onto the bracket's revision list,
 * re-measure, pop it, and then commit the better candidate. Committing puts the chosen move on the
 * bracket's Transform and records the inverse of a matching move in the pre-treatment frame as a
 * tooth revision. It then calls AddBracketRevision, rebuilds Transform from GetFinalTransform3D
 * and renews both LastRevision values. The section methods insert new aligners relative to the
 * entry with the next lower key and then call CloneLastAligner on them.
 */
using GarroLix;
using GarroLix.Jaws;
using GarroLix.RDM;
using GarroLix.Tools;
using DalreMex.Aligners;
using DalreMex.Extensions;
using DalreMex.Managers;
using DalreMex.ParentSelection;
using DalreMex.Utilities;
using DalreMex.ViewportLayers;
using DigitalRune.Geometry.Meshes;
using DigitalRune.Geometry.Shapes;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        #region Bracket

        /// <summary>
        /// Moves the bracket so its base center lands on centerPoint. Two translations are built:
        /// one in the bracket's final frame, used for the bracket itself, and one measured after
        /// mapping both points through the tooth's SimulatedPreTreatmenTransform3D, whose inverse
        /// is recorded on the tooth.
        /// </summary>
        private void CenterBracket(Point3D centerPoint)
        {
            // Offset from the current base center, as placed by GetFinalTransform3D, to the
            // target; e.g. a center at (1,2,3) and a target at (1,2,5) give a translation of
            // (0,0,2).
            Transform3D manualTransform = new TranslateTransform3D(centerPoint - MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePointCenter));

            // Same offset, but with both ends passed through the tooth's simulated pre-treatment
            // transform, so the tooth revision is expressed in that frame rather than in the
            // bracket's final frame.
            Transform3D FinalTransform = new TranslateTransform3D(MyBracket.MyTooth.SimulatedPreTreatmenTransform3D().Transform(centerPoint) - MyBracket.MyTooth.SimulatedPreTreatmenTransform3D().Transform(MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePointCenter)));

            // The moved placement is put on Transform before the tooth and bracket revisions are
            // added below.
            MyBracket.Transform = Transform3DHelper.CombineTransform(MyBracket.GetFinalTransform3D(), manualTransform);

            // The tooth stores the inverse of the pre-treatment-frame translation, not the
            // translation itself.
            MyBracket.MyTooth.AddRevision((Transform3D)FinalTransform.Inverse);
            MyBracket.AddBracketRevision();
            // Transform is rebuilt from GetFinalTransform3D after AddBracketRevision, replacing
            // the temporary combined value set above.
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            // ReapplyTooth is called only after both the tooth and the bracket revisions have been
            // added.
            MyBracket.MyTooth.ReapplyTooth();

            // Both LastRevision values are replaced through GarroTor.GarroTors.ReNew, the same
            // closing step used when the rotations below commit.
            MyBracket.LastRevision = GarroTor.GarroTors.ReNew(MyBracket.LastRevision);
            MyBracket.MyTooth.LastRevision = GarroTor.GarroTors.ReNew(MyBracket.MyTooth.LastRevision);
        }

        /// <summary>
        /// Aligns the bracket's angulation line, from AxisPoint to BasePoint1, with the tooth's in
        /// or out direction plus MyBracket.ExtraAngulation. Vector3D.AngleBetween returns an
        /// unsigned angle in degrees, so the direction of turn is found by trying both signs and
        /// keeping the one that leaves less error.
        /// </summary>
        public void RotateBracketAngulation()
        {
            // Without bracket points or a tooth axis there is nothing to measure, so bracket and
            // tooth are left untouched.
            if (MyBracket.BracketPoints == null || AxisToothVisual == null)
                return;

            Vector3D FinalAxis = AxisToothVisual.GetIn();
            // Teeth in the left quadrant are measured against GetOut instead of GetIn.
            if (ToothQuadrant == Quadrant.Left)
            {
                FinalAxis = AxisToothVisual.GetOut();
            }

            // Angle in degrees, 0 to 180, between the reference axis and the angulation line in
            // its final placement; a value of 12 says the line is 12 degrees off but not on which
            // side.
            double AngleFinal = Vector3D.AngleBetween(FinalAxis, MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint1) - MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.AxisPoint));

            // Positive candidate: a turn about the tooth's intrude axis, pivoting at the base
            // center, by the measured angle plus ExtraAngulation.
            RotateTransform3D RotateAngleFinal = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetIntrude(), AngleFinal + MyBracket.ExtraAngulation), MyBracket.Transform.Transform(MyBracket.BracketPoints.BasePointCenter));
            Transform3DHelper.CombineTransform(SimulatedPreTreatmenTransform3D(), AxisToothVisual.OriginalTransform3D);
            // Axis for the matching tooth revision: the Y axis, or negative Y for a lower arch,
            // taken through the axis visual's simulated pre-treatment transform. Transforming a
            // Vector3D applies only the linear part, so any translation in that transform is
            // ignored.
            Vector3D newAxis = AxisToothVisual.SimulatedPreTreatmenTransform3D().Transform(new Vector3D(0, 1, 0));
            if (ParentTheModel.Arch == Arches.Lower)
            {
                newAxis = AxisToothVisual.SimulatedPreTreatmenTransform3D().Transform(new Vector3D(0, -1, 0));
            }
            newAxis.Normalize();

            // Counterpart of the positive candidate in the pre-treatment frame, pivoting at the
            // base center as placed by the bracket's SimulatedPreTreatmenTransform3D; the tooth
            // records its inverse if this sign wins.
            RotateTransform3D RotateAxisFinal = new RotateTransform3D(new AxisAngleRotation3D(newAxis, AngleFinal + MyBracket.ExtraAngulation), MyBracket.SimulatedPreTreatmenTransform3D().Transform(MyBracket.BracketPoints.BasePointCenter));
            // Trial step: push the candidate, rebuild Transform and re-measure the residual angle.
            MyBracket.AddRevision(RotateAngleFinal);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            double AngleFinal2 = Vector3D.AngleBetween(FinalAxis, MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint1) - MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.AxisPoint));
            // Pops the trial entry and restores Transform from the remaining history before the
            // negative trial starts.
            MyBracket.RevisedTransformationList.RemoveAt(MyBracket.RevisedTransformationList.Count - 1);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            // Negative candidate: the measured angle reversed with ExtraAngulation still added, so
            // with AngleFinal 12 and ExtraAngulation 2 the two trials turn by 14 and -10 degrees.
            RotateTransform3D RotateAngleFinalMinus = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetIntrude(), AngleFinal * -1 + MyBracket.ExtraAngulation), MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePointCenter));
            RotateTransform3D RotateAxisFinalMinus = new RotateTransform3D(new AxisAngleRotation3D(newAxis, AngleFinal * -1 + MyBracket.ExtraAngulation), MyBracket.SimulatedPreTreatmenTransform3D().Transform(MyBracket.BracketPoints.BasePointCenter));
            MyBracket.AddRevision(RotateAngleFinalMinus);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            double AngleFinal3 = Vector3D.AngleBetween(FinalAxis, MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint1) - MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.AxisPoint));
            MyBracket.RevisedTransformationList.RemoveAt(MyBracket.RevisedTransformationList.Count - 1);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();
            // Commits whichever trial left the smaller residual; on a tie the positive candidate
            // is used. E.g. if AngleFinal is 12 and the positive turn overshoots to 24 while the
            // negative turn reaches 0, the negative move is committed.
            if (AngleFinal3 < AngleFinal2)
            {
                // The chosen move is combined onto the final transform before AddBracketRevision,
                // and the tooth gets the inverse of the pre-treatment-frame candidate of the same
                // sign.
                MyBracket.Transform = Transform3DHelper.CombineTransform(MyBracket.GetFinalTransform3D(), RotateAngleFinalMinus);
                MyBracket.MyTooth.AddRevision((Transform3D)RotateAxisFinalMinus.Inverse);
                MyBracket.AddBracketRevision();
                MyBracket.Transform = MyBracket.GetFinalTransform3D();
                MyBracket.LastRevision = GarroTor.GarroTors.ReNew(MyBracket.LastRevision);
                MyBracket.MyTooth.LastRevision = GarroTor.GarroTors.ReNew(MyBracket.MyTooth.LastRevision);
            }
            else
            {
                // Positive case, following the same sequence as the negative branch.
                MyBracket.Transform = Transform3DHelper.CombineTransform(MyBracket.GetFinalTransform3D(), RotateAngleFinal);
                MyBracket.MyTooth.AddRevision((Transform3D)RotateAxisFinal.Inverse);
                MyBracket.AddBracketRevision();
                MyBracket.Transform = MyBracket.GetFinalTransform3D();
                MyBracket.LastRevision = GarroTor.GarroTors.ReNew(MyBracket.LastRevision);
                MyBracket.MyTooth.LastRevision = GarroTor.GarroTors.ReNew(MyBracket.MyTooth.LastRevision);
            }
        }

        /// <summary>
        /// Rotates the bracket about the tooth's in axis so that its line from BasePoint23 to
        /// BasePoint14 lines up with the tooth's intrude direction, using the same two-sided trial
        /// as RotateBracketAngulation.
        /// </summary>
        public void RotateBracketRotation()
        {
            // Unsigned residual, in degrees, between the intrude direction and the line from
            // BasePoint23 to BasePoint14 in the final placement.
            double Angle = Vector3D.AngleBetween(AxisToothVisual.GetIntrude(), MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint14) - MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint23));

            // The positive candidate includes ExtraAngulation, and its pivot is the base center
            // under the current Transform.
            RotateTransform3D RotateAngle = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetIn(), Angle + MyBracket.ExtraAngulation), MyBracket.Transform.Transform(MyBracket.BracketPoints.BasePointCenter));
            // Axis for the tooth revision: the X axis through the axis visual's simulated
            // pre-treatment transform, normalized before use.
            Vector3D FinalAxis = AxisToothVisual.SimulatedPreTreatmenTransform3D().Transform(new Vector3D(1, 0, 0));
            FinalAxis.Normalize();
            RotateTransform3D RotateFinalAxis = new RotateTransform3D(new AxisAngleRotation3D(FinalAxis, Angle + MyBracket.ExtraAngulation), MyBracket.SimulatedPreTreatmenTransform3D().Transform(MyBracket.BracketPoints.BasePointCenter));
            MyBracket.AddRevision(RotateAngle);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            double Angle2 = Vector3D.AngleBetween(AxisToothVisual.GetIntrude(), MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint14) - MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint23));
            MyBracket.RevisedTransformationList.RemoveAt(MyBracket.RevisedTransformationList.Count - 1);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            // The negative candidates turn by the bare negated angle, without ExtraAngulation, so
            // with Angle 6 and ExtraAngulation 1 the trials turn by 7 and -6 degrees.
            RotateTransform3D RotateAngleMinus = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetIn(), Angle * -1), MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePointCenter));
            RotateTransform3D RotateAxisMinus = new RotateTransform3D(new AxisAngleRotation3D(FinalAxis, Angle * -1), MyBracket.SimulatedPreTreatmenTransform3D().Transform(MyBracket.BracketPoints.BasePointCenter));
            MyBracket.AddRevision(RotateAngleMinus);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            double Angle3 = Vector3D.AngleBetween(AxisToothVisual.GetIntrude(), MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint14) - MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint23));
            MyBracket.RevisedTransformationList.RemoveAt(MyBracket.RevisedTransformationList.Count - 1);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            // If the untouched bracket is already closer than both trials, nothing is committed
            // and no revision is added; the comparisons are strict, so a tie with either trial
            // still goes on to commit.
            if (Angle < Angle2 && Angle < Angle3)
            {
                return;
            }
            // Otherwise the smaller trial residual wins, with ties going to the positive
            // candidate.
            if (Angle3 < Angle2)
            {
                MyBracket.Transform = Transform3DHelper.CombineTransform(MyBracket.GetFinalTransform3D(), RotateAngleMinus);
                MyBracket.MyTooth.AddRevision((Transform3D)RotateAxisMinus.Inverse);
                MyBracket.AddBracketRevision();
                MyBracket.Transform = MyBracket.GetFinalTransform3D();
                MyBracket.LastRevision = GarroTor.GarroTors.ReNew(MyBracket.LastRevision);
                MyBracket.MyTooth.LastRevision = GarroTor.GarroTors.ReNew(MyBracket.MyTooth.LastRevision);
            }
            else
            {
                MyBracket.Transform = Transform3DHelper.CombineTransform(MyBracket.GetFinalTransform3D(), RotateAngle);
                MyBracket.MyTooth.AddRevision((Transform3D)RotateFinalAxis.Inverse);
                MyBracket.AddBracketRevision();
                MyBracket.Transform = MyBracket.GetFinalTransform3D();
                MyBracket.LastRevision = GarroTor.GarroTors.ReNew(MyBracket.LastRevision);
                MyBracket.MyTooth.LastRevision = GarroTor.GarroTors.ReNew(MyBracket.MyTooth.LastRevision);
            }
        }

        /// <summary>
        /// Variant of the rotation step that measures the line from BasePoint2 to BasePoint1
        /// against the extrude direction and turns about the in axis without ExtraAngulation. It
        /// commits only to the bracket's own history: no tooth revision is added and LastRevision
        /// is not renewed.
        /// </summary>
        private void RotateBracketRotationBk()
        {
            double Angle = Vector3D.AngleBetween(AxisToothVisual.GetExtrude(), MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint1) - MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint2));

            RotateTransform3D RotateAngle = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetIn(), Angle), MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePointCenter));
            MyBracket.AddRevision(RotateAngle);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            double Angle2 = Vector3D.AngleBetween(AxisToothVisual.GetExtrude(), MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint1) - MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint2));
            MyBracket.RevisedTransformationList.RemoveAt(MyBracket.RevisedTransformationList.Count - 1);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            RotateTransform3D RotateAngleMinus = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetIn(), Angle * -1), MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePointCenter));
            MyBracket.AddRevision(RotateAngleMinus);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            double Angle3 = Vector3D.AngleBetween(AxisToothVisual.GetExtrude(), MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint1) - MyBracket.GetFinalTransform3D().Transform(MyBracket.BracketPoints.BasePoint2));
            MyBracket.RevisedTransformationList.RemoveAt(MyBracket.RevisedTransformationList.Count - 1);
            MyBracket.Transform = MyBracket.GetFinalTransform3D();

            // The winning candidate is pushed again with AddRevision before AddBracketRevision;
            // ties go to the positive turn.
            if (Angle3 < Angle2)
            {
                MyBracket.AddRevision(RotateAngleMinus);
                MyBracket.Transform = MyBracket.GetFinalTransform3D();
                MyBracket.AddBracketRevision();
                MyBracket.Transform = MyBracket.GetFinalTransform3D();
            }
            else
            {
                MyBracket.AddRevision(RotateAngle);
                MyBracket.Transform = MyBracket.GetFinalTransform3D();
                MyBracket.AddBracketRevision();
                MyBracket.Transform = MyBracket.GetFinalTransform3D();
            }
        }

        #endregion

        public ToothBoxArcadVisual AxisVisualBox { get; set; }

        /// <summary>
        /// Draws a red box around the tooth mesh's bounds and adds it to ArcadViewPort.
        /// </summary>
        private void AddBoxBk()
        {
            // Syncs the axis manipulator with the axis visual's final transform before any bounds
            // are taken.
            AxisToothVisual.Manipulator.Transform = AxisToothVisual.GetFinalTransform3D();

            MeshBuilder builder = new MeshBuilder();
            builder.AddBoundingBox(Content.Bounds, 0.05);

            MeshBuilder builder2 = new MeshBuilder();
            builder2.AddBoundingBox(Content.Bounds, 0.05);

            ModelVisual3D look = builder2.ToModelVisual3D(Materials.Green);

            look.Transform = AxisToothVisual.GetFinalTransform3D();
            Transform3DGroup tG = new Transform3DGroup();

            double Angle = Vector3D.AngleBetween(new Vector3D(AxisToothVisual.GetMesial().X, 0, AxisToothVisual.GetMesial().Z), new Vector3D(1, 0, 0));
            RotateTransform3D rotL = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetIntrude(), Angle), AxisToothVisual.GetFinalTransform3D().Transform(Center));
            tG.Children.Add(rotL);


            Vector3D Mesial2 = ((Transform3D)rotL.Inverse).Transform(new Vector3D(0, 0, 1));

            Angle = Vector3D.AngleBetween(new Vector3D(AxisToothVisual.GetOut().X, 0, AxisToothVisual.GetOut().Z), Mesial2);
            Angle = 0;
            double Angle2 = Vector3D.AngleBetween(AxisToothVisual.GetExtrude(), new Vector3D(0, -1, 0));
            RotateTransform3D rotL2 = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetMesial(), Angle), AxisToothVisual.GetFinalTransform3D().Transform(Center));
            tG.Children.Add(rotL2);
            RotateTransform3D rotL3 = new RotateTransform3D(new AxisAngleRotation3D(AxisToothVisual.GetIn(), Angle2), AxisToothVisual.GetFinalTransform3D().Transform(Center));
            tG.Children.Add(rotL3);

            MeshBuilder builder3 = new MeshBuilder();
            // Bounds come from the content mesh positions together with the inverse of the axis
            // visual's OriginalTransform3D, and the box is then given OriginalTransform3D itself,
            // so it is placed through the axis visual's original frame.
            Rect3D tempRect = Visual3DHelper.FindBounds2(this, AxisToothVisual.OriginalTransform3D.Inverse, Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.ToList());

            builder3.AddBoundingBox(tempRect, 0.05);
            look = builder3.ToModelVisual3D(Materials.Red);
            look.Transform = AxisToothVisual.OriginalTransform3D;
            ArcadViewPort.Children.Add(look);
        }


        /// <summary>
        /// Aligner sections keyed by integer; the section methods below insert, look up and remove
        /// entries by that key.
        /// </summary>
        public AlignersLinkedList Aligners { get; set; }

        /// <summary>
        /// Creates an aligner keyed by section and inserts it after the existing aligner with the
        /// highest lower key, or at the front when none is lower. E.g. with keys 10, 20 and 40,
        /// section 30 goes after 20 and section 5 goes first.
        /// </summary>
        public void AddSection(int section)
        {
            var newAligner = new Aligner(section, this);

            // When the key already exists the new aligner is not inserted, yet CloneLastAligner
            // still runs on it below.
            if (!Aligners.ContainsKey(section))
            {
                var previonsAsignkList = Aligners.OrderByDescending(p => p.Key).Where(p => p.Key < section).FirstOrDefault();
                if (previonsAsignkList != null)
                    Aligners.AddAfter(Aligners[previonsAsignkList], newAligner);
                else
                    Aligners.AddFirst(newAligner);
            }

            newAligner.CloneLastAligner();
        }

        /// <summary>
        /// Adds an aligner keyed ten below the first setup aligner that follows section. E.g.
        /// section 25 with setups at 30 and 50 creates key 20, inserted after the highest key under
        /// 20.
        /// </summary>
        public void AddSectionInCurrentSetup(int section)
        {
            // First throws InvalidOperationException when no setup aligner has a key above
            // section, so such a setup must exist before this call.
            var currSetup = Aligners.Where(p => p.Key > section && p.IsSetup).OrderBy(p => p.Key).First();
            var newAligner = new Aligner(currSetup.Key - 10, this);

            // The existence test uses section itself, not the computed key currSetup.Key - 10.
            if (!Aligners.ContainsKey(section))
            {
                var previonsAsignkList = Aligners.OrderByDescending(p => p.Key).Where(p => p.Key < currSetup.Key - 10).FirstOrDefault();
                if (previonsAsignkList != null)
                    Aligners.AddAfter(Aligners[previonsAsignkList], newAligner);
                else
                    Aligners.AddFirst(newAligner);
            }

            newAligner.CloneLastAligner();
        }

        /// <summary>
        /// Appending variant: when any aligner has a lower key, the new one goes to the end of the
        /// list whatever larger keys are already present. E.g. keys 10 and 40 with section 30 give
        /// the order 10, 40, 30; with no lower key it goes first.
        /// </summary>
        public void AddSectionAfter(int section)
        {
            var newAligner = new Aligner(section, this);

            if (!Aligners.ContainsKey(section))
            {
                var previonsAsignkList = Aligners.OrderByDescending(p => p.Key).Where(p => p.Key < section).FirstOrDefault();
                if (previonsAsignkList != null)
                {
                    // CloneLastAligner is called on the list's last element here and on newAligner
                    // again below.
                    Aligners.AddLast(newAligner);
                    Aligners.Last().CloneLastAligner();
                }
                else
                    Aligners.AddFirst(newAligner);
            }

            newAligner.CloneLastAligner();
        }

        /// <summary>
        /// Reads the arrow and left-modifier keys and, if a LeftAlt combination is held, moves the
        /// tooth through TransformTooth as a manual move.
        /// </summary>
        public void TransformToothByKeyboard()
        {
            // This default is never passed on on its own: TransformTooth is called only when a
            // branch below sets flag, so holding no recognised combination changes nothing.
            var arg = new TransformEventArgs(Direction.Up, TransformType.Translate, GalronexViewPort.Viewport, TransformationOption.Intrude, ModelTypes.Tooth);
            bool flag = false;
            // Alt plus an arrow translates; only Alt+Down uses the Extrude option, and every other
            // case passes Intrude.
            if (Keyboard.IsKeyDown(Key.LeftAlt) && Keyboard.IsKeyDown(Key.Down))
            {
                arg = new TransformEventArgs(Direction.Down, TransformType.Translate, GalronexViewPort.Viewport, TransformationOption.Extrude, ModelTypes.Tooth);
                flag = true;
            }
            if (Keyboard.IsKeyDown(Key.LeftAlt) && Keyboard.IsKeyDown(Key.Up))
            {
                arg = new TransformEventArgs(Direction.Up, TransformType.Translate, GalronexViewPort.Viewport, TransformationOption.Intrude, ModelTypes.Tooth);
                flag = true;
            }

            if (Keyboard.IsKeyDown(Key.LeftAlt) && Keyboard.IsKeyDown(Key.Left))
            {
                arg = new TransformEventArgs(Direction.Left, TransformType.Translate, GalronexViewPort.Viewport, TransformationOption.Intrude, ModelTypes.Tooth);
                flag = true;

            }
            if (Keyboard.IsKeyDown(Key.LeftAlt) && Keyboard.IsKeyDown(Key.Right))
            {
                arg = new TransformEventArgs(Direction.Right, TransformType.Translate, GalronexViewPort.Viewport, TransformationOption.Intrude, ModelTypes.Tooth);
                flag = true;

            }

            // The checks run in order and later matches overwrite arg. Alt+Shift+arrow also
            // satisfies the plain Alt+arrow test, so it ends as a rotation; with two arrows held,
            // the later check wins, e.g. Left and Right together give Right.
            if (Keyboard.IsKeyDown(Key.LeftAlt) && Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.Right))
            {
                arg = new TransformEventArgs(Direction.Right, TransformType.Rotate, GalronexViewPort.Viewport, TransformationOption.Intrude, ModelTypes.Tooth);
                flag = true;
            }
            if (Keyboard.IsKeyDown(Key.LeftAlt) && Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.Left))
            {
                arg = new TransformEventArgs(Direction.Left, TransformType.Rotate, GalronexViewPort.Viewport, TransformationOption.Intrude, ModelTypes.Tooth);
                flag = true;
            }
            if (Keyboard.IsKeyDown(Key.LeftAlt) && Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.Down))
            {
                arg = new TransformEventArgs(Direction.Down, TransformType.Rotate, GalronexViewPort.Viewport, TransformationOption.Intrude, ModelTypes.Tooth);
                flag = true;
            }
            if (Keyboard.IsKeyDown(Key.LeftAlt) && Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.Up))
            {
                arg = new TransformEventArgs(Direction.Up, TransformType.Rotate, GalronexViewPort.Viewport, TransformationOption.Intrude, ModelTypes.Tooth);
                flag = true;
            }

            // Manual is set on whichever argument survived the checks.
            arg.Manual = true;
            if (flag)
                TransformTooth(arg);
        }

        /// <summary>
        /// Selects the tooth whose ToothIdIndex is one higher; when no tooth matches, nothing is
        /// selected.
        /// </summary>
        public void SelectLeftTooth()
        {
            var selected = MainViewModel.Tooths.FirstOrDefault(p => p.ToothIdIndex == ToothIdIndex + 1);
            selected?.SelectVisual();
        }
        /// <summary>
        /// Mirror of SelectLeftTooth, looking one index lower.
        /// </summary>
        public void SelectRightTooth()
        {
            var selected = MainViewModel.Tooths.FirstOrDefault(p => p.ToothIdIndex == ToothIdIndex - 1);
            selected?.SelectVisual();
        }

        /// <summary>
        /// Looks the aligner up by id through the indexer and removes it.
        /// </summary>
        public void DeleteSection(int id)
        {
            Aligners.Remove(Aligners[id]);
        }

        public void MoveSection(int from, int to)
        {
        }

        /// <summary>
        /// Builds a DigitalRune collision object from ContactPositions. Each consecutive triple of
        /// TriangleIndices becomes one triangle whose corners are mapped by transform, translation
        /// included, and narrowed from double to float. The index count must be a multiple of
        /// three, since a trailing partial triple would index past the list; an empty mesh gives an
        /// object with no triangles.
        /// </summary>
        public DigitalRune.Geometry.GeometricObject Triangulate(Transform3D transform)
        {
            var collisionMesh = new TriangleMesh();
            for (int i = 0; i < ContactPositions.TriangleIndices.Count; i += 3)
            {
                var p0 = transform.Transform(ContactPositions.Positions[ContactPositions.TriangleIndices[i]]);
                var p1 = transform.Transform(ContactPositions.Positions[ContactPositions.TriangleIndices[i + 1]]);
                var p2 = transform.Transform(ContactPositions.Positions[ContactPositions.TriangleIndices[i + 2]]);

                var tri = new DigitalRune.Geometry.Shapes.Triangle(new DigitalRune.Mathematics.Algebra.Vector3F((float)p0.X, (float)p0.Y, (float)p0.Z),
                    new DigitalRune.Mathematics.Algebra.Vector3F((float)p1.X, (float)p1.Y, (float)p1.Z), new DigitalRune.Mathematics.Algebra.Vector3F((float)p2.X, (float)p2.Y, (float)p2.Z));
                collisionMesh.Add(tri, true);
            }
            // The transform is already baked into the vertices, so the mesh is wrapped in a shape
            // and a GeometricObject without setting a pose here.
            var trimsi = new TriangleMeshShape(collisionMesh);

            var geometricObject = new DigitalRune.Geometry.GeometricObject(trimsi);
            return geometricObject;
        }

        /// <summary>
        /// Source mesh for Triangulate; it must be set before that call.
        /// </summary>
        public MeshGeometry3D ContactPositions { get; set; }

        /// <summary>
        /// Nearest non-extracted tooth in the same arch with a higher ADAToothIdIndex, or null if
        /// there is none. E.g. from 4, with 5 extracted and 6 present, 6 is returned.
        /// </summary>
        public ToothArcadVisual3D NextTooth => ((IEnumerable)AllVisuals).OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch && p.ADAToothIdIndex > ADAToothIdIndex && !p.Extracted).OrderBy(p => p.ADAToothIdIndex).FirstOrDefault();

        /// <summary>
        /// The same search downward: the non-extracted tooth with the highest ADAToothIdIndex below
        /// this one, or null.
        /// </summary>
        public ToothArcadVisual3D PreviousTooth => ((IEnumerable)AllVisuals).OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch && p.ADAToothIdIndex < ADAToothIdIndex && !p.Extracted).OrderByDescending(p => p.ADAToothIdIndex).FirstOrDefault();
    }

}
