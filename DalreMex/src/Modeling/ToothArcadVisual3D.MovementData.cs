/*
 * Part of the tooth visual that turns a tooth's placement into orthodontic movement figures:
 * angulation, rotation and torque in degrees, plus mesial-distal, in-out and intrude-extrude
 * shifts in millimetres. The shift and angle results are set both as labels with a direction
 * letter and as numbers. Each of the three movement methods compares a working transform (final,
 * simulated for a section, or an aligner step) against the reference from GetAxisTransform3D and
 * flips signs by arch and quadrant. The same part sends transform-panel clicks to the tooth or its
 * bracket, decides whether the tooth is drawn, and reads crown and gingival heights from bounding
 * boxes.
 */
using DalreMex.Aligners;
using DalreMex.Extensions;
using DalreMex.Serializer;
using GarroLix.Tools;
using g3;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Point = System.Windows.Point;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        #region Public Methods

        /// <summary>
        /// Reads Euler angles in degrees from the rotation part of a matrix. For the identity
        /// matrix, sy is 0 and cy is 1, so tx, tz are 0 and ty, cx are 1, and all three angles come
        /// out 0.
        /// </summary>
        public void columnMatrixToAngles(Matrix3D colMatrix, out Vector3d angles)
        {
            // M31 holds minus the sine of the y angle, so sy is that sine and cy below is its
            // non-negative cosine.
            var sy = -colMatrix.M31;

            double tx, ty, tz, cx;
            var cy = Math.Sqrt(1 - sy * sy);
            // When cy is near zero the y angle is about ±90° and z and x cannot be separated. If
            // rounding pushes |M31| slightly above 1, Sqrt gives NaN, the comparison is false, and
            // this fallback runs too.
            if (Math.Abs(cy) > 0.00001)
            {
                tx = colMatrix.M32 / cy;
                ty = colMatrix.M33 / cy;
                tz = colMatrix.M21 / cy;
                cx = colMatrix.M11 / cy;
            }
            else
            {
                // In the degenerate case all of the turn is given to x and z is fixed at 0.
                tx = -colMatrix.M23;
                ty = colMatrix.M22;
                tz = 0;
                cx = 1;
            }
            // Atan2 keeps the quadrant, so each angle falls in (-180°, 180°].
            angles.z = Math.Atan2(tz, cx) * 180 / Math.PI;
            angles.y = Math.Atan2(sy, cy) * 180 / Math.PI;
            angles.x = Math.Atan2(tx, ty) * 180 / Math.PI;
        }

        /// <summary>
        /// With no section the tooth's final transform is measured; with a section the simulated
        /// pre-treatment transform for it is used. rotationCenter picks which center the
        /// translations are taken at; when it is null or equals RotationCenter, the tooth's own
        /// setting is used.
        /// </summary>
        public ToothMovementData GetToothMovements(int? section = null, RotationCenterOptions? rotationCenter = null)
        {
            Transform3D textTransform = GetFinalTransform3D();
            if (section != null)
            {
                textTransform = SimulatedPreTreatmenTransform3D(section.Value);
            }

            // The reference placement. If it is missing, a zero result is returned before any
            // center or plane is built.
            Transform3D diffTransform = GetAxisTransform3D(section);

            if (diffTransform == null)
            {
                // Labels read like "0° M" or "0mm I". The NoAbs fields are left at their defaults.
                return new ToothMovementData()
                {
                    Angulation = $"{Math.Abs(Math.Round(0d, 1)).ToString()}° M",
                    AngulationValue = Math.Abs(0),
                    Rotation = $"{Math.Abs(Math.Round(0d, 1)).ToString()}° M",
                    RotationValue = Math.Abs(0),
                    Torque = $"{Math.Abs(Math.Round(0d, 1)).ToString()}° L",
                    TorqueValue = Math.Abs(0),
                    TranslationMesialDistal = $"{Math.Abs(Math.Round(0d, 2)).ToString()}mm M",
                    TranslationMesialDistalValue = Math.Abs(0),
                    TranslationInOut = $"{Math.Abs(Math.Round(0d, 2)).ToString()}mm L",
                    TranslationInOutValue = Math.Abs(0),
                    IntrudeExtrude = $"{Math.Abs(Math.Round(0d, 2)).ToString()}mm I",
                    IntrudeExtrudeValue = Math.Abs(0),
                };
            }

            Point3D trueRotationCenter = GetRotationCenterPoint(RotationCenter);

            // Both centers are the chosen rotation center moved by the axis tooth's original
            // transform. Each is then mapped two ways below to give a displacement.
            Point3D toothRotationCenter1 = AxisToothVisual.OriginalTransform3D.Transform(trueRotationCenter);

            Point3D toothRotationCenter2 = AxisToothVisual.OriginalTransform3D.Transform(trueRotationCenter);
            if (rotationCenter != null && rotationCenter != RotationCenter)
            {
                Point3D neededRotationCenter = GetRotationCenterPoint(rotationCenter.Value);
                toothRotationCenter2 = AxisToothVisual.OriginalTransform3D.Transform(neededRotationCenter);
                toothRotationCenter1 = AxisToothVisual.OriginalTransform3D.Transform(neededRotationCenter);
            }

            // The inverse removes the reference placement, so the differences below are relative
            // to it.
            var originalTransform3DInverse = diffTransform.Inverse;
            var final = Transform3DHelper.CombineTransform(textTransform, (Transform3D)originalTransform3DInverse);

            // trans1 is the center with only the reference removed, and trans2 is the same center
            // under the combined working transform. Their difference is the shift, taken as
            // reference-side minus working-side.
            Point3D trans1 = originalTransform3DInverse.Transform(toothRotationCenter1);
            Point3D trans2 = final.Transform(toothRotationCenter1);

            Point3D rota1 = originalTransform3DInverse.Transform(toothRotationCenter2);
            Point3D rota2 = final.Transform(toothRotationCenter2);

            var transformation1 = new TranslateTransform3D(trans1.X - trans2.X, trans1.Y - trans2.Y, trans1.Z - trans2.Z);
            var transformation2 = new TranslateTransform3D(rota1.X - rota2.X, rota1.Y - rota2.Y, rota1.Z - rota2.Z);

            // Intrude-extrude comes from the Y offset. Mesial-distal comes from Z and in-out from
            // X of the second displacement.
            var translationExtrudeIrtude = transformation1.OffsetY;
            var translationMesialDistal = transformation2.OffsetZ;
            var translationInOut = transformation2.OffsetX;

            Point3D originalCenter = new Point3D(AxisToothVisual.OriginalCenter.X + textTransform.Value.OffsetX,
                AxisToothVisual.OriginalCenter.Y + textTransform.Value.OffsetY, AxisToothVisual.OriginalCenter.Z + textTransform.Value.OffsetZ);

            // The angles below are measured around the tooth's current Center.
            originalCenter = new Point3D(Center.X, Center.Y, Center.Z);
            // Unmoved local directions of the tooth, taken with the identity transform.
            var tooth3DCenterExtrude = AxisToothVisual.GetExtrude(Transform3D.Identity);
            var tooth3DCenterMesial = AxisToothVisual.GetMesial(Transform3D.Identity);
            var tooth3DCenterIn = AxisToothVisual.GetIn(Transform3D.Identity);
            var meshBuilder = new MeshBuilder();

            // Three planes through the center, each spanned by two local directions: planeX by
            // extrude and mesial, planeY by extrude and in, planeZ by in and mesial.
            Plane3d planeX = new Plane3d(new Vector3d(originalCenter.X, originalCenter.Y, originalCenter.Z), new Vector3d(originalCenter.X, originalCenter.Y, originalCenter.Z) + new Vector3d(tooth3DCenterExtrude.X, tooth3DCenterExtrude.Y, tooth3DCenterExtrude.Z), new Vector3d(originalCenter.X, originalCenter.Y, originalCenter.Z) + new Vector3d(tooth3DCenterMesial.X, tooth3DCenterMesial.Y, tooth3DCenterMesial.Z));
            Plane3d planeY = new Plane3d(new Vector3d(originalCenter.X, originalCenter.Y, originalCenter.Z), new Vector3d(originalCenter.X, originalCenter.Y, originalCenter.Z) + new Vector3d(tooth3DCenterExtrude.X, tooth3DCenterExtrude.Y, tooth3DCenterExtrude.Z), new Vector3d(originalCenter.X, originalCenter.Y, originalCenter.Z) + new Vector3d(tooth3DCenterIn.X, tooth3DCenterIn.Y, tooth3DCenterIn.Z));
            Plane3d planeZ = new Plane3d(new Vector3d(originalCenter.X, originalCenter.Y, originalCenter.Z), new Vector3d(originalCenter.X, originalCenter.Y, originalCenter.Z) + new Vector3d(tooth3DCenterIn.X, tooth3DCenterIn.Y, tooth3DCenterIn.Z), new Vector3d(originalCenter.X, originalCenter.Y, originalCenter.Z) + new Vector3d(tooth3DCenterMesial.X, tooth3DCenterMesial.Y, tooth3DCenterMesial.Z));

            // Each direction is carried by the working transform, stretched 15 units from the
            // center, and projected onto the plane it began in. This keeps only the turn within
            // that plane.
            var projX = planeX.Projection((originalCenter + textTransform.Transform(tooth3DCenterExtrude) * 15).ToVector3d());
            var projY = planeY.Projection((originalCenter + textTransform.Transform(tooth3DCenterIn) * 15).ToVector3d());
            var projZ = planeZ.Projection((originalCenter + textTransform.Transform(tooth3DCenterMesial) * 15).ToVector3d());

            // The same tips without the working transform serve as the reference for each angle.
            var tooth3DCenterExtrudeProj = (planeX.Projection((originalCenter + tooth3DCenterExtrude * 15).ToVector3d())).ToPoint3D();
            var tooth3DCenterExtrudeProjVector = planeX.Projection(tooth3DCenterExtrudeProj.ToVector3d());

            var tooth3DCenterInProj = (planeY.Projection((originalCenter + tooth3DCenterIn * 15).ToVector3d())).ToPoint3D();
            var tooth3DCenterInProjVector = planeY.Projection(tooth3DCenterInProj.ToVector3d());

            var tooth3DCenterMesialProj = (planeZ.Projection((originalCenter + tooth3DCenterMesial * 15).ToVector3d())).ToPoint3D();
            var tooth3DCenterMesialProjVector = planeZ.Projection(tooth3DCenterMesialProj.ToVector3d());

            double angle2toF = 0;
            double angle3toF = 0;
            double angle1toF = 0;

            // The center under the inverse reference transform is the origin, so each tip below
            // becomes a vector from it.
            var identityTransposed = originalTransform3DInverse.Transform(originalCenter).ToVector3D();

            var planex = (HelixToolkit.Wpf.Point3DExtensions.ToVector3D(originalTransform3DInverse.Transform((projX).ToPoint3D()))) - identityTransposed;
            var planeExtrude = (HelixToolkit.Wpf.Point3DExtensions.ToVector3D(originalTransform3DInverse.Transform((tooth3DCenterExtrudeProjVector).ToPoint3D()))) - identityTransposed;

            var planeY2 = (HelixToolkit.Wpf.Point3DExtensions.ToVector3D(originalTransform3DInverse.Transform((projY).ToPoint3D()))) - identityTransposed;
            var planeY2Proj = (HelixToolkit.Wpf.Point3DExtensions.ToVector3D(originalTransform3DInverse.Transform((tooth3DCenterInProjVector).ToPoint3D()))) - identityTransposed;
            var planeZ2 = (HelixToolkit.Wpf.Point3DExtensions.ToVector3D(originalTransform3DInverse.Transform((projZ).ToPoint3D()))) - identityTransposed;
            var planeZ2Proj = (HelixToolkit.Wpf.Point3DExtensions.ToVector3D(originalTransform3DInverse.Transform((tooth3DCenterMesialProjVector).ToPoint3D()))) - identityTransposed;

            // Vector.AngleBetween gives a signed angle in degrees from the moved vector to the
            // reference one. Angulation uses the extrude tip's Y/Z parts, torque the in tip's X/Y
            // parts, and rotation the mesial tip's X/Z parts.
            angle3toF = System.Windows.Vector.AngleBetween(new System.Windows.Vector(planex.Y, planex.Z), new System.Windows.Vector(planeExtrude.Y, planeExtrude.Z));
            angle2toF = System.Windows.Vector.AngleBetween(new System.Windows.Vector(planeY2.X, planeY2.Y), new System.Windows.Vector(planeY2Proj.X, planeY2Proj.Y));
            angle1toF = System.Windows.Vector.AngleBetween(new System.Windows.Vector(planeZ2.X, planeZ2.Z), new System.Windows.Vector(planeZ2Proj.X, planeZ2Proj.Z));

            // The lower arch reverses vertical sense, so intrude-extrude and angulation change
            // sign there.
            if (ParentTheModel.Arch == Arches.Lower)
            {
                translationExtrudeIrtude *= -1;
                angle3toF *= -1;
            }

            // Rotation is always negated once, and left-quadrant teeth negate it again along with
            // in-out. A lower-right rotation of 4° is therefore reported as -4°, while on the left
            // it stays 4°.
            angle1toF = angle1toF * -1;
            if (ToothQuadrant == Quadrant.Left)
            {
                angle1toF *= -1;
                translationInOut *= -1;
            }

            // Torque flips for upper-left and lower-right teeth, the two diagonal quadrants.
            if (ParentTheModel.Arch == Arches.Upper && ToothQuadrant == Quadrant.Left)
            {
                angle2toF *= -1;
            }

            if (ParentTheModel.Arch == Arches.Lower && ToothQuadrant == Quadrant.Right)
            {
                angle2toF *= -1;
            }

            // Angles are rounded to 1 decimal and millimetres to 2. Positive values take the first
            // letter and zero or negative the second. For example, angle3toF = -3.46 gives "3.5°
            // D". ToString follows the current culture.
            return new ToothMovementData()
            {
                Angulation = $"{Math.Abs(Math.Round(angle3toF, 1)).ToString()}{(angle3toF > 0 ? "° M" : "° D")}",
                AngulationValue = Math.Abs(angle3toF),
                AngulationValueNoAbs = angle3toF,


                Rotation = $"{Math.Abs(Math.Round(angle1toF, 1)).ToString()}{(angle1toF > 0 ? "° D" : "° M")}",
                RotationValue = Math.Abs(angle1toF),
                RotationValueNoAbs = angle1toF,


                Torque = $"{Math.Abs(Math.Round(angle2toF, 1)).ToString()}{(angle2toF > 0 ? "° B" : "° L")}",
                TorqueValue = Math.Abs(angle2toF),
                TorqueValueNoAbs = angle2toF,


                TranslationMesialDistal = $"{Math.Abs(Math.Round(translationMesialDistal, 2)).ToString()}{(translationMesialDistal > 0 ? "mm D" : "mm M")}",
                TranslationMesialDistalValue = Math.Abs(translationMesialDistal),
                TranslationMesialDistalValueNoAbs = translationMesialDistal,


                TranslationInOut = $"{Math.Abs(Math.Round(translationInOut, 2)).ToString()}{(translationInOut > 0 ? "mm B" : "mm L")}",
                TranslationInOutValue = Math.Abs(translationInOut),
                TranslationInOutValueNoAbs = translationInOut,


                IntrudeExtrude = $"{Math.Abs(Math.Round(translationExtrudeIrtude, 2)).ToString()}{(translationExtrudeIrtude > 0 ? "mm E" : "mm I")}",
                IntrudeExtrudeValue = Math.Abs(translationExtrudeIrtude),
                IntrudeExtrudeValueNoAbs = translationExtrudeIrtude
            };
        }

        /// <summary>
        /// Draws nothing itself, but turns on the viewport's coordinate system and clears earlier
        /// "Angle" visuals. It compares three local axes before and after the final transform, and
        /// fills only the label strings, with 2-decimal rounding.
        /// </summary>
        public ToothMovementData _GetToothMovements()
        {
            MainWindow.ViewPort1.ShowCoordinateSystem = true;

            var toRemove = new List<Visual3D>();

            // Matches are gathered into a separate list first, so the viewport's children are not
            // changed while the Where query is still reading them.
            foreach (var child in MainWindow.ViewPort1.Children.Where(p => HelixToolkit.Wpf.AttachedProperties.GetName(p) == "Angle"))
            {
                toRemove.Add(child);
            }
            foreach (var child in toRemove)
            {
                MainWindow.ViewPort1.Children.Remove(child);
            }

            Transform3D diffTransform = GetAxisTransform3D();

            if (diffTransform == null)
            {
                return new ToothMovementData();
            }

            // Here the reference transform is combined as it is, not inverted as in
            // GetToothMovements.
            var final = Transform3DHelper.CombineTransform(GetFinalTransform3D(), diffTransform);

            Point3D originalCenter = Center;
            // Undoing the final transform on the current center gives the tooth's starting center.
            // Their difference below is the translation.
            Point3D initialCenter = GetFinalTransform3D().Inverse.Transform(originalCenter);

            Vector3D angulationAxis = AxisToothVisual.GetCrownTip(null);
            angulationAxis.Normalize();

            Vector3D torqueAxis = AxisToothVisual.GetCrownTip(null);
            torqueAxis.Normalize();

            Vector3D mesialAxis = AxisToothVisual.GetMesial(null);
            mesialAxis.Normalize();

            // Axes are normalized after transforming so that scaling in a transform does not
            // affect the angle.
            var angulationBefore = diffTransform.Transform(angulationAxis);
            angulationBefore.Normalize();
            var torqueBefore = diffTransform.Transform(torqueAxis);
            torqueBefore.Normalize();
            var rotationBefore = diffTransform.Transform(mesialAxis);
            rotationBefore.Normalize();

            var angulationAfter = final.Transform(angulationAxis);
            angulationAfter.Normalize();
            var torqueAfter = final.Transform(torqueAxis);
            torqueAfter.Normalize();
            var rotationAfter = final.Transform(mesialAxis);
            rotationAfter.Normalize();

            var translation = initialCenter - originalCenter;

            // Each pair is flattened onto a coordinate plane by zeroing one component.
            // Vector3D.AngleBetween is unsigned (0–180°), so only torque's quadrant flip can make
            // a value negative. Angulation and rotation get "D" whenever they are nonzero.
            double angulation = Vector3D.AngleBetween(new Vector3D(angulationBefore.X, 0, angulationBefore.Z), new Vector3D(angulationAfter.X, 0, angulationAfter.Z));
            double rotation = Vector3D.AngleBetween(new Vector3D(0, rotationBefore.Y, rotationBefore.Z), new Vector3D(0, rotationAfter.Y, rotationAfter.Z));
            double torque = Vector3D.AngleBetween(new Vector3D(torqueBefore.X, torqueBefore.Y, 0), new Vector3D(torqueAfter.X, torqueAfter.Y, 0));

            if (ParentTheModel.Arch == Arches.Upper && ToothQuadrant == Quadrant.Left)
            {
                torque *= -1;
            }

            if (ParentTheModel.Arch == Arches.Lower && ToothQuadrant == Quadrant.Right)
            {
                torque *= -1;
            }

            return new ToothMovementData()
            {
                Angulation = $"{Math.Abs(Math.Round(angulation, 2)).ToString()}{((angulation > 0) ? "° D" : "° M")}",
                Rotation = $"{Math.Abs(Math.Round(rotation, 2)).ToString()}{((rotation > 0) ? "° D" : "° M")}",
                Torque = $"{Math.Abs(Math.Round(torque, 2)).ToString()}{((torque > 0) ? "° B" : "° L")}",

                TranslationMesialDistal = $"{Math.Abs(Math.Round(translation.Z, 2)).ToString()}{((translation.Z > 0) ? "mm D" : "mm M")}",
                TranslationInOut = $"{Math.Abs(Math.Round(translation.X, 2)).ToString()}{((translation.X > 0) ? "mm B" : "mm L")}",
                IntrudeExtrude = $"{Math.Abs(Math.Round(translation.Y, 2)).ToString()}{((translation.Y > 0) ? "mm E" : "mm I")}",
            };
        }

        /// <summary>
        /// Measures an aligner step against Aligners[0] with Euler-angle differences. It fills only
        /// the numeric Value fields, and an entry at key 0 must exist whenever section is a valid
        /// key.
        /// </summary>
        public ToothMovementData __GetToothMovements(int section)
        {
            double angulation;
            double rotation;
            double torque;
            Vector3D translationVector = new Vector3D();


            // A negative or unknown section reports zero angles and a zero translation.
            if (section < 0 || !Aligners.ContainsKey(section))
            {
                angulation = 0;
                rotation = 0;
                torque = 0;
            }
            else
            {
                Transform3D afterMove = Aligners[section].Transformation;
                Transform3D beforeMove = Aligners[0].Transformation;

                Transform3D diffTransform = GetAxisTransform3D(section);

                if (diffTransform == null)
                {
                    return new ToothMovementData();
                }

                Transform3D diffTransformInvert = (Transform3D)diffTransform.Inverse;
                // The step's transform with the reference placement removed. Its effect on the
                // original center is the translation.
                afterMove = Transform3DHelper.CombineTransform(afterMove, diffTransformInvert);
                Point3D originalCenter = AxisToothVisual.OriginalCenter;

                translationVector = Point3D.Subtract(afterMove.Transform(originalCenter), originalCenter);


                // Only the 3×3 rotation part is copied into an identity matrix, so the offsets do
                // not enter the angle extraction.
                Matrix3D transformMatrix1 = Matrix3D.Identity;
                transformMatrix1.M11 = beforeMove.Value.M11;
                transformMatrix1.M12 = beforeMove.Value.M12;
                transformMatrix1.M13 = beforeMove.Value.M13;
                transformMatrix1.M21 = beforeMove.Value.M21;
                transformMatrix1.M22 = beforeMove.Value.M22;
                transformMatrix1.M23 = beforeMove.Value.M23;
                transformMatrix1.M31 = beforeMove.Value.M31;
                transformMatrix1.M32 = beforeMove.Value.M32;
                transformMatrix1.M33 = beforeMove.Value.M33;




                Matrix3D transformMatrix2 = Matrix3D.Identity;
                transformMatrix2.M11 = afterMove.Value.M11;
                transformMatrix2.M12 = afterMove.Value.M12;
                transformMatrix2.M13 = afterMove.Value.M13;
                transformMatrix2.M21 = afterMove.Value.M21;
                transformMatrix2.M22 = afterMove.Value.M22;
                transformMatrix2.M23 = afterMove.Value.M23;
                transformMatrix2.M31 = afterMove.Value.M31;
                transformMatrix2.M32 = afterMove.Value.M32;
                transformMatrix2.M33 = afterMove.Value.M33;

                Transform3D transform1 = new MatrixTransform3D(transformMatrix1);
                Transform3D transform2 = new MatrixTransform3D(transformMatrix2);

                Transform3D transform3 = new MatrixTransform3D(transform1.Value * transform2.Value);

                // Standard extraction: yaw from M32/M33, pitch from -M31 against the length of
                // (M32, M33), and roll from M21/M11. The same is done for the combined matrix
                // below.
                double yaw2 = Math.Atan2(transform1.Value.M32, transform1.Value.M33);

                double pitch2 = Math.Atan2(-transform1.Value.M31, Math.Sqrt(Math.Pow(transform1.Value.M32, 2) + Math.Pow(transform1.Value.M33, 2)));

                double roll2 = Math.Atan2(transform1.Value.M21, transform1.Value.M11);

                double yaw3 = Math.Atan2(transform3.Value.M32, transform3.Value.M33);

                double pitch3 = Math.Atan2(-transform3.Value.M31, Math.Sqrt(Math.Pow(transform3.Value.M32, 2) + Math.Pow(transform3.Value.M33, 2)));

                double roll3 = Math.Atan2(transform3.Value.M21, transform3.Value.M11);

                // Values for the tooth with id UR1 are also written to the console.
                if (ToothId == "UR1")
                {
                    Console.WriteLine($"Translation {translationVector}");
                    Console.WriteLine($"Rotation Red {180 * (yaw3 - yaw2) / Math.PI}");
                    Console.WriteLine($"Rotation Green {180 * (pitch3 - pitch2) / Math.PI}");
                    Console.WriteLine($"Rotation Blue {180 * (roll3 - roll2) / Math.PI}");
                }
                // The differences are converted from radians to degrees. Yaw maps to angulation,
                // pitch to rotation and roll to torque.
                angulation = 180 * (yaw3 - yaw2) / Math.PI;
                rotation = 180 * (pitch3 - pitch2) / Math.PI;
                torque = 180 * (roll3 - roll2) / Math.PI;
            }
            // An angle difference of exactly 180 is reported as 0.
            return new ToothMovementData()
            {
                AngulationValue = angulation == 180 ? 0 : angulation,
                RotationValue = rotation == 180 ? 0 : rotation,
                TorqueValue = torque == 180 ? 0 : torque,
                TranslationMesialDistalValue = translationVector.Z,
                TranslationInOutValue = translationVector.X,
                IntrudeExtrudeValue = translationVector.Y
            };
        }

        /// <summary>
        /// Acts only on the selected tooth. A tooth-type event moves the tooth; any other type
        /// moves its bracket, then the selection label is refreshed.
        /// </summary>
        public override void ReviseSetupControl_TransformClick(object sender, TransformEventArgs e)
        {
            if (IsSelected)
            {
                if (e.ModelType == ModelTypes.Tooth)
                {
                    TransformTooth(e);
                }
                else
                {

                    // Moving the tooth with its bracket needs the planned-treatment section. From
                    // pre-treatment the view is moved there, the bracket is transformed, and then
                    // the view returns to the previous section.
                    if (MainWindow.ReviseSetupControl.MoveToothWithBracketCb.IsChecked.Value)
                    {
                        var previousSection = MainViewModel.ModelStatus.Section;
                        if (previousSection == ModelSections.PreTreatment)
                        {
                            MainViewModel.MoveTo(ModelSections.PlannedTreatment, null, null, null, false);
                        }
                        MyBracket?.TransformBracket(e);

                        if (previousSection == ModelSections.PreTreatment)
                        {
                            MainViewModel.MoveTo(previousSection, null, null, null, false);
                        }
                    }
                    else if (MyBracket != null)
                    {
                        MyBracket.TransformBracket(e);
                    }
                }

                UpdateSelectedText();
            }
        }

        #endregion

        #region Public and protected properties

        /// <summary>
        /// Hidden when the base is a dummy, and pontics are hidden before planned treatment.
        /// Otherwise it follows the base rule, except that extracted teeth are drawn only in the
        /// section whose value is 0.
        /// </summary>
        public override bool ShouldBeOnScreen
        {
            get
            {
                if (MyBase != null && MyBase.IsDummy)
                {
                    return false;
                }
                if (MainViewModel.ModelStatus.Section < ModelSections.PlannedTreatment)
                {
                    if (IsPontic)
                    {
                        return false;
                    }
                }
                return (base.ShouldBeOnScreen && !Extracted) || (base.ShouldBeOnScreen && MainViewModel.ModelStatus.Section == 0);
            }
        }
        #endregion

        #region Non Interface
        /// <summary>
        /// Bounds of the mesh under the final transform. The upper arch returns the box's lowest Y
        /// and the lower arch its highest (Y + SizeY), which is the crown end of each arch.
        /// </summary>
        public double ToothHeight
        {
            get
            {
                var fullToothDimensions = HelixToolkit.Wpf.Visual3DHelper.FindBounds2(this, GetFinalTransform3D(), Geometry.ToMeshGeometry3D().Positions.ToList());
                var toothHeight = fullToothDimensions.Y;
                if (ParentTheModel.Arch == Arches.Lower)
                {
                    toothHeight += fullToothDimensions.SizeY;
                }

                return toothHeight;
            }
        }
        /// <summary>
        /// Takes the opposite, gingival end from ToothHeight. When edge points exist, their own box
        /// is used instead of the full mesh.
        /// </summary>
        public double ToothGingivalHeight
        {
            get
            {
                var fullToothDimensions = HelixToolkit.Wpf.Visual3DHelper.FindBounds2(this, GetFinalTransform3D(), Geometry.ToMeshGeometry3D().Positions.ToList());
                var toothHeight = fullToothDimensions.Y;
                // For the upper arch the top is used: the full box top, or the edge-point box top
                // when edge points exist.
                if (ParentTheModel.Arch == Arches.Upper)
                {
                    toothHeight += fullToothDimensions.SizeY;
                    if (EdgePoints != null && EdgePoints.Any())
                    {
                        var gingivalDimensions = HelixToolkit.Wpf.Visual3DHelper.FindBounds2(this, GetFinalTransform3D(), EdgePoints);
                        return gingivalDimensions.Y + gingivalDimensions.SizeY;
                    }
                }
                else
                {
                    // For the lower arch the bottom is used: the edge-point box's lowest Y, or
                    // else the full box's lowest Y.
                    if (EdgePoints != null && EdgePoints.Any())
                    {
                        return HelixToolkit.Wpf.Visual3DHelper.FindBounds2(this, GetFinalTransform3D(), EdgePoints).Y;
                    }

                }

                return toothHeight;
            }
        }

        #endregion
    }
}
