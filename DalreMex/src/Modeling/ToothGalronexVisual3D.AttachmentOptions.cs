/*
 * Places attachment meshes on a tooth and lets the user pick one of several previewed attachment
 * layouts. AddAttachment finds a placement point from the tooth's axis box, on either the front or
 * back face. It then loads the STL mesh through a shared per-path cache and builds an
 * AttachmentVsiVisual from it. GenerateAttachmentOptions resets a preview viewport's cutting-plane
 * group with a tinted copy of the tooth and calls AddAttachment once per option. AcceptOption
 * disposes the tooth's current attachments, rebuilds them from the attachment visuals in the
 * chosen preview viewport, and hides the option UI. The file also has radian-to-degree and
 * matrix-to-angle helpers and a routine that highlights this tooth's row in the table of
 * movements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Aligners;
using DalreMex.Extensions;
using HelixToolkit.Wpf;
using GarroLix.Galronex_Objects;
using GarroLix.Models.GalronexObjects;
using TorviLio.Modelling;
using geometry3Sharp;
using Point = System.Windows.Point;
using DalreMex.Controls;
using Transform3D = System.Windows.Media.Media3D.Transform3D;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        public void AddAttachment(string path, bool centerAttachment, bool invertAxis = false, bool precisionCut = false,
            double offsetX = 0, double offsetY = 0, AttachmentOptions option = AttachmentOptions.None, bool inverted = false, double penetration = 0)
        {
            // Runs before any AxisVisualBox corner lookup below, and its last argument follows the
            // same invertAxis choice used for those corners.
            AddBox(false, false, false, false, false, !invertAxis);
            var topPlane = new Point3D();
            var bottomPlane = new Point3D();
            // invertAxis switches every corner lookup to the Back* corners. The same flag becomes
            // the attachment's Lingual value. Each plane point is the midpoint of a distal and a
            // mesial corner after both are moved into world space.
            if (!invertAxis)
            {
                topPlane = AxisVisualBox.GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.DistalOcclussal).GetMidPoint3D(AxisVisualBox
                    .GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.MesialOcclussal));
                bottomPlane = AxisVisualBox.GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.DistalGingival).GetMidPoint3D(AxisVisualBox
                    .GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.MesialGingival));
            }
            else
            {
                topPlane = AxisVisualBox.GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.BackDistalOcclussal).GetMidPoint3D(AxisVisualBox
                    .GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.BackMesialOcclussal));
                bottomPlane = AxisVisualBox.GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.BackDistalGingival).GetMidPoint3D(AxisVisualBox
                    .GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.BackMesialGingival));
            }

            var CenterPoint = topPlane.GetMidPoint3D(bottomPlane);

            // Half the distance between the occlusal and gingival midpoints, e.g. a 10 mm tall box
            // gives 5.0.
            var height = topPlane.DistanceTo(CenterPoint);
            // Distance from the occlusal midpoint to the distal occlusal corner, which is half the
            // occlusal edge, e.g. 8 mm wide gives 4.0.
            double mesDistanceBox = 0;
            if (!invertAxis)
            {
                mesDistanceBox = topPlane.DistanceTo(AxisVisualBox.GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.DistalOcclussal));
            }
            else
            {
                mesDistanceBox = topPlane.DistanceTo(AxisVisualBox.GetFinalTransform3D().Transform(AxisVisualBox.ToothBox.BackDistalOcclussal));
            }

            // Stored values are recomputed only when unset or when centering is requested.
            // Otherwise earlier values stay, and each call's offsets add onto them. Rounding keeps
            // one decimal, e.g. 4.96 becomes 5.0.
            if (SpecifiedBracketHeight == null || centerAttachment)
                SpecifiedBracketHeight = Math.Round(height, 1);
            if (SpecifiedBracketMesialDistal == null || centerAttachment)
                SpecifiedBracketMesialDistal = Math.Round(mesDistanceBox, 1);

            if (offsetX != 0)
                SpecifiedBracketMesialDistal += offsetX;
            // offsetY is negated before it is added, so with height 5.0 an offsetY of 1.5 gives
            // 3.5. offsetX is added unchanged.
            if (offsetY != 0)
                SpecifiedBracketHeight += (offsetY * -1);

            if (SpecifiedBracketHeight != null)
            {
                if (!invertAxis)
                    CenterPoint = AxisVisualBox.GetFinalTransform3D().Transform(new Point3D(AxisVisualBox.ToothBox.CenterOcclussal.X,
                        AxisVisualBox.ToothBox.CenterOcclussal.Y + (double) SpecifiedBracketHeight,
                        AxisVisualBox.ToothBox.CenterOcclussal.Z));
                else
                {
                    CenterPoint = AxisVisualBox.GetFinalTransform3D().Transform(new Point3D(AxisVisualBox.ToothBox.BackCenterOcclussal.X,
                        AxisVisualBox.ToothBox.BackCenterOcclussal.Y + (double)SpecifiedBracketHeight,
                        AxisVisualBox.ToothBox.BackCenterOcclussal.Z));
                }
                  
            }

            // The point is built in box-local coordinates and then transformed. Y is the center
            // occlusal Y plus the height, and Z is measured from the distal occlusal corner. For
            // example, DistalOcclussal.Z = -4 with a value of 4.0 puts Z at 0.
            if (SpecifiedBracketMesialDistal != null)
            {
                if (!invertAxis)
                    CenterPoint = AxisVisualBox.GetFinalTransform3D().Transform(new Point3D(AxisVisualBox.ToothBox.CenterOcclussal.X,
                        AxisVisualBox.ToothBox.CenterOcclussal.Y + (double) SpecifiedBracketHeight,
                        AxisVisualBox.ToothBox.DistalOcclussal.Z + (double) SpecifiedBracketMesialDistal));
                else
                {
                    CenterPoint = AxisVisualBox.GetFinalTransform3D().Transform(new Point3D(AxisVisualBox.ToothBox.BackCenterOcclussal.X,
                        AxisVisualBox.ToothBox.BackCenterOcclussal.Y + (double)SpecifiedBracketHeight,
                        AxisVisualBox.ToothBox.BackDistalOcclussal.Z + (double)SpecifiedBracketMesialDistal));
                }
                  
            }

            var queryModel = default(Model3DGroup);
            // Geometry is cached by the exact path string. The first call reads the file with
            // StLReader, and later calls with the same path reuse the stored Model3DGroup.
            if (MainViewModel.AttachmentGeometry.ContainsKey(path))
                queryModel = MainViewModel.AttachmentGeometry[path];
            else
            {
                var reader = new StLReader();
                queryModel = reader.Read(path);
                MainViewModel.AttachmentGeometry.Add(path, queryModel);
            }

            // Builds a new group with new GeometryModel3D wrappers instead of adding the cached
            // group itself. Children with empty bounds are left out.
            var model = new Model3DGroup();
            foreach (var queryModelChild in queryModel.Children)
                if (queryModelChild.Bounds != Rect3D.Empty)
                    model.Children.Add(new GeometryModel3D() { Geometry = queryModelChild.ToGeometryModel3D().Geometry});
            // A new attachment starts at stage 0 with no end stage and has centering enabled.
            var at = new AttachmentVsiVisual(Path.GetFileName(path), this, GalronexViewPort, MyContainer, model)
            {
                Lingual = invertAxis,
                PrecisionCut = precisionCut,
                CenterWhenPossible = true,
                CenterPoint = CenterPoint,
                Option = option,
                StartStage = 0,
                EndStage = default(int?),
                Penetration = penetration,
                Inverted =  inverted
            };

            at.DownloadMarkerPoints();
            at.RemoveManipulatorFromScreen();
        }

        internal void GenerateAttachmentOptions(HelixViewport3D viewport, List<AttachmentOption> options, AttachmentOptions a)
        {
            // The tooth copy uses alpha 225 of 255, so it is slightly see-through. The front is
            // light blue and the back is white, and both use specular power 1000.
            var visual = new WindowedVisual(this);
            var geometry = ((ModelVisual3D)visual).Content as GeometryModel3D;
            geometry.Material = MaterialHelper
                .CreateMaterial(
                    new SolidColorBrush(Color.FromArgb(225, 216, 236, 255)),
                    1000
                );
            geometry.BackMaterial = MaterialHelper
                .CreateMaterial(
                    new SolidColorBrush(Color.FromArgb(225, 255, 255, 255)),
                    1000
                );


            // First() throws if the viewport holds no CuttingPlaneGroup. Disposable children are
            // disposed before the group is cleared, so the previous preview's content is released
            // rather than just detached.
            var plane = viewport.Children.OfType<CuttingPlaneGroup>().First();
            foreach (var models in plane.Children.OfType<IDisposable>())
                models.Dispose();
            plane.Children.Clear();
            plane.Children.Add((Visual3D)visual);

            foreach (var attachmentOption in options)
            {
                
                // When a tag transform exists, the tag tooth is hidden while each attachment is
                // added. It is then rebuilt for the selected tooth's arch and set back to the
                // stored visibility.
                if(TagTransform != null)
                    MainWindow.ShowTagTooth(false);

                // centerAttachment is true for every option, so height and mesial-distal are
                // recomputed from the box each time. Each option's offsets therefore apply from
                // the center and never build up across options.
                AddAttachment(attachmentOption.stlFile, true, false, false,
                    attachmentOption.offsetX,
                    attachmentOption.offsetY,
                    a);
                
                if (TagTransform != null)
                {
                    MainWindow.AddTagTooth(MainWindow.ViewPort1.SelectedTooth.ParentTheModel.Arch);
                    MainWindow.ShowTagTooth(MainWindow.tag_visibility);
                }
            }
        }

        internal void AcceptOption(AttachmentOptions option)
        {
            AttachmentOptionApplied = true;
            HelixViewport3D optionViewport = default(HelixViewport3D);
            // Only A, B and C map to a viewport. Callers must pass one of them, because
            // optionViewport is dereferenced below without a check.
            switch (option)
            {
                case AttachmentOptions.A:
                    optionViewport = MainWindow.AttachmentOptionsAViewport;
                    break;
                case AttachmentOptions.B:
                    optionViewport = MainWindow.AttachmentOptionsBViewport;
                    break;
                case AttachmentOptions.C:
                    optionViewport = MainWindow.AttachmentOptionsCViewport;
                    break;
                case AttachmentOptions.None:
                    break;
                default:
                    break;
            }

            // Loops over a snapshot, so if disposing an item changes MyAttachments, the loop is
            // not affected.
            foreach (var item in MyAttachments.ToList())
            {
                item.Dispose();
            }

            var visualAttachments = optionViewport.Children.OfType<CuttingPlaneGroup>().First().Children.OfType<AttachmentVsiVisual>();
            foreach (var item in visualAttachments.ToList())
            {
                // Copies the file name, content, bracket points and pre-treatment transform from
                // the preview visual. The stage range comes from the window defaults instead of
                // the preview's 0 and no end stage.
                var att = new AttachmentVsiVisual(Path.GetFileName(item.File), this, GalronexViewPort, MyContainer,
                    item.Content) {
                        BracketPointsFromApi = item.BracketPointsFromApi,
                        BracketPoints = item.BracketPoints,
                        PreTreatmentTransform3D = item.PreTreatmentTransform3D,
                        StartStage = MainWindow.DefaultStartStage,
                        EndStage = MainWindow.DefaultEndStage
                    };
                att.Show();
            }
            // All three previews and their accept buttons are hidden whichever option was chosen,
            // and the expander is collapsed with its Tag cleared.
            MainWindow.AttachmentOptionsAViewport.Visibility = Visibility.Collapsed;
            MainWindow.AttachmentOptionsBViewport.Visibility = Visibility.Collapsed;
            MainWindow.AttachmentOptionsCViewport.Visibility = Visibility.Collapsed;
            MainWindow.AcceptOptionABn.Visibility = Visibility.Collapsed;
            MainWindow.AcceptOptionBBn.Visibility = Visibility.Collapsed;
            MainWindow.AcceptOptionCBn.Visibility = Visibility.Collapsed;
            MainWindow.AttachmentOptionsExpander.Tag = null;
            MainWindow.AttachmentOptionsExpander.IsExpanded = false;
            MainWindow.AttachmentOptionsBorder.Visibility = Visibility.Collapsed;
        }

        public double ToDegrees(double val)
        {
            // Converts radians to degrees, e.g. π/2 gives 90.
            return (180.0 / Math.PI) * val;
        }

        /// <summary>
        /// Returns three angles in radians as (value, primero, tercero). value = -asin(M31), which
        /// lies in [-π/2, π/2], so its cosine is never negative and the divisions inside Atan2
        /// leave the angles unchanged. For the identity matrix all three are 0. When M31 is exactly
        /// ±1, tercero is fixed at 0 and primero is taken from M12 and M13. Values merely close to
        /// ±1 still take the general branch.
        /// </summary>
        public ValueTuple<double, double, double> euler(Transform3D t)
        {
            var value = default(double);
            var primero = default(double);
            var tercero = default(double);
            if( t.Value.M31 != 1 && t.Value.M31 != -1)
            {
                value = -Math.Asin(t.Value.M31);

                primero = Math.Atan2(t.Value.M32 / Math.Cos(value), t.Value.M33 / Math.Cos(value));

                tercero = Math.Atan2(t.Value.M21 / Math.Cos(value), t.Value.M11 / Math.Cos(value));

            }
            else
            {
                tercero = 0;
                if (t.Value.M31 == -1)
                {
                    value = Math.PI / 2;
                    primero = tercero + Math.Atan2(t.Value.M12, t.Value.M13);
                }
                else
                {
                    value = -Math.PI / 2;
                    primero = -tercero + Math.Atan2(-t.Value.M12, -t.Value.M13);
                }
            }

            return new ValueTuple<double, double, double>(value, primero, tercero);
        }

        internal void HighlightTableOfMovements()
        {


            // Does nothing unless the window is in edit mode.
            if (!MainWindow.edit_mode)
                return;



            DelaysAlignerBar selectedItemToHighLight = null;
            // Scans every bar, so if more than one bar belongs to this tooth, the last match is
            // the one used.
            foreach (var item in MainWindow.BarTableOfMovementsInternalGrid.Children)
            {
                var dar = item as DelaysAlignerBar;
                if(dar != null)
                {
                    if (dar.Tooth == this)
                    {
                        selectedItemToHighLight = dar;
                    }
                }
            }

            if (selectedItemToHighLight == null)
                return;

            // A bar with no aligner steps is left as it is.
            if (selectedItemToHighLight.AlignerSteps.Content.Count == 0)
                return;

                // The bar is deselected before the highlight is applied, and both the second and
                // third highlight arguments are null.
                this.DeselectBarTableOfMovements(selectedItemToHighLight);

            this.HighlightSetupBarTableOfMovements(selectedItemToHighLight, null, null);


        }
    }
}
