/*
 * Turns the difference between two placements of a tooth into six display values.
 * GetToothMovements inverts the manipulator transform and combines it with the final transform. It
 * maps the tooth box center, and probe points offset 5 along Y and X, through the inverse and
 * through the combined transform. Coordinate differences of the center's images give three
 * translations, and signed 2D angles between probe directions give angulation, rotation and
 * torque. Arch and quadrant then flip signs before each value is rounded and labelled in
 * ToothMovementData.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using GarroTor;
using GarroLix.Tools;
using HelixToolkit.Wpf;
namespace EvsaTro
{

    /// <summary>
    /// Holds only display strings, each a rounded absolute value followed by a unit and a direction
    /// letter, such as "1.25mm D".
    /// </summary>
    public class ToothMovementData
    {
        public string Angulation { get; set; }
        public string Rotation { get; set; }
        public string Torque { get; set; }
        public string TranslationMesialDistal { get; set; }
        public string TranslationInOut { get; set; }
        public string IntrudeExtrude { get; set; }
        public string ToothGalronexVisualObjectId { get; set; }
    }

    public static class MovementsTableUtils
    {
        public static ToothMovementData GetToothMovements(Rect3D manipInverseBox, Arches arch, Quadrant ToothQuadrant, Transform3D manipTransform, Transform3D FinalTransform3D, int? section = null)
        {
            // Without a manipulator transform every field of the result stays null.
            if (manipTransform == null) return new ToothMovementData();
            // Points mapped by this inverse are the "before" positions; the same points mapped by
            // the combined transform are the "after" positions.
            Transform3D globalNotTransform = (Transform3D)manipTransform.Inverse;
            Transform3D transform3d = Transform3DHelper.CombineTransform(FinalTransform3D, globalNotTransform);
            //calculate movements:

            Point3D centerPoint = manipInverseBox.GetCenter();
            Point3D allTogethertranslatedcenter = transform3d.Transform(manipInverseBox.GetCenter());
            var translateCenterAToB = new TranslateTransform3D(centerPoint.X - allTogethertranslatedcenter.X, centerPoint.Y - allTogethertranslatedcenter.Y, centerPoint.Z - allTogethertranslatedcenter.Z);
            // These three probes all equal the transformed box center, so the three translations
            // below compare one point's two images along different axes.
            Point3D afterCCrotateCenter = new Point3D(allTogethertranslatedcenter.X, allTogethertranslatedcenter.Y, allTogethertranslatedcenter.Z).Shorten();
            Point3D beforeCCrotateCenter = globalNotTransform.Transform(afterCCrotateCenter).Shorten();
            Point3D beforeDlytranslateCenter = transform3d.Transform(afterCCrotateCenter).Shorten().Shorten();
            Point3D aftercenter = new Point3D(allTogethertranslatedcenter.X, allTogethertranslatedcenter.Y, allTogethertranslatedcenter.Z).Shorten();
            Point3D beforecenter = globalNotTransform.Transform(aftercenter).Shorten();
            Point3D aftertranslatecenter = transform3d.Transform(aftercenter).Shorten();
            Point3D lupoint5mm = new Point3D(allTogethertranslatedcenter.X, allTogethertranslatedcenter.Y, allTogethertranslatedcenter.Z).Shorten();
            Point3D lbeforecenter = globalNotTransform.Transform(lupoint5mm).Shorten();
            Point3D laftertranslatecenter = transform3d.Transform(lupoint5mm).Shorten();

            // Example: an inverse image at Z 10.3 and a combined image at Z 10.0 give 0.3, which
            // later reads "0.3mm D".
            double translationMesialDistal = lbeforecenter.Z - laftertranslatecenter.Z;
            double translationInOut = beforecenter.X - aftertranslatecenter.X;
            double intrudeExtrude = beforeCCrotateCenter.Y - beforeDlytranslateCenter.Y;

            // Second pass: this builds the offset from the combined transform's image of the box
            // center to the inverse image, and that offset is folded into the transform used for
            // the "after" angle probes.
            centerPoint = globalNotTransform.Transform(manipInverseBox.GetCenter());
            Point3D transformedCenter = transform3d.Transform(manipInverseBox.GetCenter());
            translateCenterAToB = new TranslateTransform3D(centerPoint.X - transformedCenter.X, centerPoint.Y - transformedCenter.Y, centerPoint.Z - transformedCenter.Z);
            var translateCandCprimAToB = Transform3DHelper.CombineTransform(transform3d, translateCenterAToB);

            // The probes sit 5 units from the first-pass transformed center, along +Y for
            // angulation and torque and along +X for rotation.
            afterCCrotateCenter = new Point3D(allTogethertranslatedcenter.X, allTogethertranslatedcenter.Y + 5, allTogethertranslatedcenter.Z).Shorten();
            beforeCCrotateCenter = globalNotTransform.Transform(afterCCrotateCenter).Shorten();
            beforeDlytranslateCenter = translateCandCprimAToB.Transform(afterCCrotateCenter).Shorten().Shorten();
            aftercenter = new Point3D(allTogethertranslatedcenter.X + 5, allTogethertranslatedcenter.Y, allTogethertranslatedcenter.Z).Shorten();
            beforecenter = globalNotTransform.Transform(aftercenter).Shorten();
            aftertranslatecenter = translateCandCprimAToB.Transform(aftercenter).Shorten();
            lupoint5mm = new Point3D(allTogethertranslatedcenter.X, allTogethertranslatedcenter.Y + 5, allTogethertranslatedcenter.Z).Shorten();
            lbeforecenter = globalNotTransform.Transform(lupoint5mm).Shorten();
            laftertranslatecenter = translateCandCprimAToB.Transform(lupoint5mm).Shorten();

            // calculate teeth center after translate
            allTogethertranslatedcenter = translateCandCprimAToB.Transform(manipInverseBox.GetCenter()).Shorten();
            // Angulation is the signed angle in the Z–Y plane between the vectors from each probe
            // image to the new center; Vector.AngleBetween returns degrees in (-180, 180],
            // positive counterclockwise.
            Vector angulVector = new System.Windows.Point(allTogethertranslatedcenter.Z, allTogethertranslatedcenter.Y) -
                         new System.Windows.Point(beforeCCrotateCenter.Z, beforeCCrotateCenter.Y) ;
            Vector angulVector2 = new System.Windows.Point(allTogethertranslatedcenter.Z, allTogethertranslatedcenter.Y) -
                         new System.Windows.Point(beforeDlytranslateCenter.Z, beforeDlytranslateCenter.Y);
            angulVector.Normalize();
            angulVector2.Normalize();
            double angul1 = Vector.AngleBetween(angulVector, angulVector2);

            // Rotation uses the +X probe projected onto the X–Z plane.
            Vector angulVector3 = new System.Windows.Point(allTogethertranslatedcenter.X, allTogethertranslatedcenter.Z) -
                         new System.Windows.Point(beforecenter.X, beforecenter.Z) ;
            Vector angulVector4 = new System.Windows.Point(allTogethertranslatedcenter.X, allTogethertranslatedcenter.Z) -
                         new System.Windows.Point(aftertranslatecenter.X, aftertranslatecenter.Z) ;
            angulVector3.Normalize();
            angulVector4.Normalize();
            double angul2 = Vector.AngleBetween(angulVector3, angulVector4);
            // Torque uses the +Y probe in the Y–X plane, with Y as the first coordinate.
            Vector angulVector5 = new System.Windows.Point(allTogethertranslatedcenter.Y, allTogethertranslatedcenter.X) -
                         new System.Windows.Point(lbeforecenter.Y, lbeforecenter.X) ;
            Vector angulVector6 = new System.Windows.Point(allTogethertranslatedcenter.Y, allTogethertranslatedcenter.X) -
                         new System.Windows.Point(laftertranslatecenter.Y, laftertranslatecenter.X) ;
            
            angulVector5.Normalize();
            angulVector6.Normalize();
            double angul3 = Vector.AngleBetween(angulVector5, angulVector6);

            // Lower arch reverses intrusion/extrusion, left quadrant reverses rotation and in/out,
            // and torque is reversed only for upper-left and lower-right; angulation and
            // mesial-distal translation keep their sign.
            if (arch == Arches.Lower)
            {
                intrudeExtrude *= -1;
            }

            if (ToothQuadrant == Quadrant.Left)
            {
                angul2 *= -1;
                translationInOut *= -1;
            }

            if (arch == Arches.Upper && ToothQuadrant == Quadrant.Left)
            {
                angul3 *= -1;
            }

            if (arch == Arches.Lower && ToothQuadrant == Quadrant.Right)
            {
                angul3 *= -1;
            }


            var mydata = new ToothMovementData();

            // Each value is rounded to 2 places, shown as its absolute value and labelled by sign,
            // with zero taking the second label: -3.456 gives "3.46° M" and 0 gives "0° M"; the
            // decimal separator follows the current culture.
            double jaul = Math.Abs(Math.Round(angul1, 2)); 
            mydata.Angulation = $"{jaul}{(angul1 > 0 ? "° D" : "° M")}";
            jaul = Math.Abs(Math.Round(angul2, 2));
            mydata.Rotation = $"{jaul}{(angul2 > 0 ? "° D" : "° M")}";
            jaul = Math.Abs(Math.Round(angul3, 2));
            mydata.Torque = $"{jaul}{(angul3 > 0 ? "° B" : "° L")}";

            jaul = Math.Abs(Math.Round(translationMesialDistal, 2));
            mydata.TranslationMesialDistal = $"{jaul}{(translationMesialDistal > 0 ? "mm D" : "mm M")}";
            jaul = Math.Abs(Math.Round(translationInOut, 2));
            mydata.TranslationInOut = $"{jaul}{(translationInOut > 0 ? "mm B" : "mm L")}";
            // After the lower-arch flip above, a positive before-minus-after Y difference reads E.
            jaul = Math.Abs(Math.Round(intrudeExtrude, 2));
            mydata.IntrudeExtrude = $"{jaul}{(intrudeExtrude > 0 ? "mm E" : "mm I")}";
            return mydata;
        }

    }
}
