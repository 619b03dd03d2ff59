/*
 * Handles the main window's side view ports, toolbar buttons and panels for editing aligner and
 * wire setups. Most edit handlers follow one pattern: they change the model through
 * ReviseSetupControl or the selected tooth, set MainViewModel.something2update, and then refresh
 * whichever panel is visible, either the bar table of movements or the sequencing protocol. Wire
 * gesture buttons forward clicks to ReviseSetupControl. On hover they swap the active canvas of a
 * shared toolbar button and show the hovered Border's Tag text in MovementsOnWireExplain; leaving
 * restores a neutral canvas and clears the text. The remaining handlers cover bracket catalog
 * loading, cloud revision checks, the patient photo and the view-only section slider, working on
 * shared state in MainViewModel and ViewPort1.SelectedTooth.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using DalreMex.CustomUIs;
using DalreMex.Modeling;
using HelixToolkit.Wpf;
using System.IO.Compression;
using GarroLix.Tools;
using GarroLix.Models;
using System.Windows.Controls.Primitives;
using GarroTor;
using Newtonsoft.Json;
using DalreMex.ALB;
using Ionic.Zip;
using GarroLix.Primitives;
using DalreMex.Extensions;
using System.Windows.Media;
using GarroLix.Laser;
using DalreMex.Measurement;
using DalreMex.Planning;
using Color = System.Windows.Media.Color;
using DalreMex.Render;
using HelixToolkit.Wpf.Conversions;
using MessageBox = System.Windows.MessageBox;
using TorviLio.Modeling;
using DalreMex.Interfaces;
using geometry3Sharp;
using Dynamic;
using DalreMex.Curves;
using Mindscape.Raygun4Net;
using GarroLix.Geometries;
using GarroLix.Cases;
using ZipFile = Ionic.Zip.ZipFile;

namespace DalreMex
{
    public partial class MainWindow : Window
    {
        #region View Port Methods

        /// <summary>
        /// Toggles the front view. A second click closes it, and opening it first hides every other
        /// side view port so only one shows at a time.
        /// </summary>
        public void FrontViewViewPortButton_Click(object sender, RoutedEventArgs e)
        {
            if (FrontViewViewPort.Visibility == Visibility.Visible)
            {
                // The port's own Visibility is not set here, so closing depends on
                // HideAllSideViewPorts collapsing it along with the others.
                HideAllSideViewPorts();
                FrontViewViewPortButton.IsChecked = false;
                return;
            }
            else
            {
                HideAllSideViewPorts();
                FrontViewViewPortButton.IsChecked = true;
                FrontViewViewPort.Visibility = Visibility.Visible;

                // On the weltera portal, when there is no role or the role is Doctor, the view is
                // shown but the penetration spacing boxes stay hidden.
                if (App.Portal == "weltera" && (App.UserRole == null || App.UserRole == "Doctor"))
                    return;

                // The distal and mesial penetration spacing boxes belong only to aligner mode, so
                // for wire cases the view opens without them.
                if (Aligner)
                {
                    DistalPenetrationSpacingTb.Visibility = Visibility.Visible;
                    MesialPenetrationSpacingTb.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Toggles the occlusal view like the front view, but with no portal or role check, and it
        /// refreshes the selected tooth's occlusogram afterwards.
        /// </summary>
        private void OcclusalViewViewPortButton_Click(object sender, RoutedEventArgs e)
        {
            if (OclussalViewViewPort.Visibility == Visibility.Visible)
            {
                HideAllSideViewPorts();
                OcclusalViewViewPortButton.IsChecked = false;
            }
            else
            {
                HideAllSideViewPorts();
                OcclusalViewViewPortButton.IsChecked = true;
                OclussalViewViewPort.Visibility = Visibility.Visible;
                if (Aligner)
                {
                    DistalPenetrationSpacingTb.Visibility = Visibility.Visible;
                    MesialPenetrationSpacingTb.Visibility = Visibility.Visible;
                }
            }

            // Runs after both branches, so the occlusogram is redrawn on both opening and closing.
            // It is skipped when no tooth is selected.
            if (ViewPort1.SelectedTooth != null)
                ViewPort1.SelectedTooth.UpdateOclussogramInThreeView();
        }
        #endregion


        private void OverrideAfterAlignersCb_Click(object sender, RoutedEventArgs e)
        {
            // The handler inverts the check state itself and copies it to the twin checkbox in
            // ReviseSetupControl, so both controls always show the same value.
            OverrideAfterAlignersCb.IsChecked = !OverrideAfterAlignersCb.IsChecked;
            ReviseSetupControl.OverrideAfterAlignersCb.IsChecked = OverrideAfterAlignersCb.IsChecked;
            // Flags the view model so the changed setup is recomputed on the next update.
            MainViewModel.something2update = true;

            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                // The upper button's IsDefault marks which arch the bar table shows. If it is
                // false, the lower arch is refreshed.
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }

            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                // When the toggle is checked, the protocol is rebuilt from the active teeth;
                // otherwise the existing protocol data is refreshed.
                if (SequencingProtocolToggle.IsChecked)
                {
                    fillDataFromActiveTeeth(true);

                }
                else
                {
                    update_protocol_data();
                }
            }
        }
        /// <summary>
        /// Copies the next aligner step into the current one through ReviseSetupControl, then
        /// refreshes the visible panels the same way the override checkbox does.
        /// </summary>
        private void SameAsNextAlignerBn_Click(object sender, RoutedEventArgs e)
        {
            ReviseSetupControl.SameAsNextBn_Click(sender, e);
            MainViewModel.something2update = true;

            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }

            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if (SequencingProtocolToggle.IsChecked)
                {
                    fillDataFromActiveTeeth(true);
                }
                else
                {
                    update_protocol_data();
                }
            }
        }
        public bool RestoreCollisions { get; set; }

        public bool AutoSaveMode { get; set; }

        public bool DefaultAttachmentApplyToAll { get; set; }
        
        /// <summary>
        /// In aligner mode this resets the selected tooth and drops its delay steps for the latest
        /// setup. In wire mode it only resets the transformations.
        /// </summary>
        private void ResetAlignerBn_Click(object sender, RoutedEventArgs e)
        {
            if (Aligner)
            {
                if (ViewPort1.SelectedTooth == null)
                    return;
                // Returns the tooth's first aligner entry to the identity transform before the
                // current step is copied from the previous one.
                ViewPort1.SelectedTooth.Aligners[0].Transformation = Transform3D.Identity;
                Aligner currentSetup = ViewPort1.SelectedTooth.Aligners[MainViewModel.ModelStatus.Section];
                // The setup number is the count of IsSetup aligners on the first tooth visual; for
                // example, two setup aligners give setupNumber 2. First throws
                // InvalidOperationException when AllVisuals holds no tooth visual.
                var setupNumber = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First().Aligners.Where(k => k.IsSetup).Count();
                // ToList takes a snapshot so that removing items from DelaySteps in the loop does
                // not invalidate a live enumerator over that same collection.
                var delayStepsToRemove = ViewPort1.SelectedTooth.DelaySteps.Where(k => k.SetupNumber == setupNumber).ToList();
                foreach (var item in delayStepsToRemove)
                {
                    ViewPort1.SelectedTooth.DelaySteps.Remove(item);
                }

                // Copies the previous step into the current one, so the tooth keeps its prior
                // position at this step.
                ReviseSetupControl.SameAsPreviousBn_OnClick(sender, e);
                MainViewModel.something2update = true;
                // Both flags are set here, unlike the other edit handlers, which set only
                // something2update.
                MainViewModel.something_change = true;

                if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
                {
                    Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                    update_bar_tableofmovements(arch);
                }

                if (SequencingProtocolBorder.Visibility == Visibility.Visible)
                {
                    if (SequencingProtocolToggle.IsChecked)
                    {
                        fillDataFromActiveTeeth(true);
                    }
                    else
                    {
                        update_protocol_data();
                    }
                }
            }
            else
            {
                ReviseSetupControl.OnResetTransformations();
            }
        }

        /// <summary>
        /// Sender must be a Border whose Tag holds the explanation text; otherwise the Tag access
        /// throws.
        /// </summary>
        private void ToothOnWireDistalButton_MouseEnter(object sender, MouseEventArgs e)
        {
            ToothOnWireButton.IsChecked = true;
            ToothOnWireButton.ActiveCanvas = (Canvas)App.Current.FindResource("toothOnWireDistalActive");
            var tag = sender as Border;
            MovementsOnWireExplain.Text = tag.Tag.ToString();
        }
        /// <summary>
        /// Restores the neutral tooth-on-wire canvas and clears the explanation shown on hover.
        /// </summary>
        private void ToothOnWireDistalButton_MouseLeave(object sender, MouseEventArgs e)
        {
            ToothOnWireButton.IsChecked = false;
            ToothOnWireButton.ActiveCanvas = (Canvas)App.Current.FindResource("wireToothNormal");
            MovementsOnWireExplain.Text = "";
        }

        /// <summary>
        /// Mouse down, not click, triggers the move; the step itself is done by ReviseSetupControl.
        /// </summary>
        private void ToothOnWireDistalButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ReviseSetupControl.WireToothDistal_OnClick(sender, e);
        }

        private void ToothOnWireMesialButton_MouseEnter(object sender, MouseEventArgs e)
        {
            ToothOnWireButton.IsChecked = true;
            ToothOnWireButton.ActiveCanvas = (Canvas)App.Current.FindResource("toothOnWireMesialActive");
            var tag = sender as Border;
            MovementsOnWireExplain.Text = tag.Tag.ToString();
        }
        private void ToothOnWireMesialButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ReviseSetupControl.WireToothMesial_OnClick(sender, e);
        }

        /// <summary>
        /// Shares BracketOnWireButton with the mesial hover and only swaps in the distal canvas
        /// resource.
        /// </summary>
        private void BracketOnWireDistalButton_MouseEnter(object sender, MouseEventArgs e)
        {
            BracketOnWireButton.IsChecked = true;
            BracketOnWireButton.ActiveCanvas = (Canvas)App.Current.FindResource("bracketOnWireDistalActive");
            var tag = sender as Border;
            MovementsOnWireExplain.Text = tag.Tag.ToString();
        }
        private void BracketOnWireMesialButton_MouseEnter(object sender, MouseEventArgs e)
        {
            BracketOnWireButton.IsChecked = true;
            BracketOnWireButton.ActiveCanvas = (Canvas)App.Current.FindResource("bracketOnWireMesialActive");
            var tag = sender as Border;
            MovementsOnWireExplain.Text = tag.Tag.ToString();
        }
        private void BracketOnWireDistalButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ReviseSetupControl.WireBracketDistal_OnClick(sender, e);
        }
        private void BracketOnWireMesialButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ReviseSetupControl.WireBracketMesial_OnClick(sender, e);
        }
        /// <summary>
        /// Restores the neutral bracket-on-wire canvas and clears the explanation text.
        /// </summary>
        private void BracketOnWireDistalButton_MouseLeave(object sender, MouseEventArgs e)
        {
            BracketOnWireButton.IsChecked = false;
            BracketOnWireButton.ActiveCanvas = (Canvas)App.Current.FindResource("wireBracketNormal");
            MovementsOnWireExplain.Text = "";
        }

        /// <summary>
        /// Up applies positive torque to the bracket on the wire, and the down button applies
        /// negative torque.
        /// </summary>
        private void BracketRotateOnWireUpButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ReviseSetupControl.WireBracketTorquePlusBn_OnClick(sender, e);
        }

        private void BracketRotateOnWireDownButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ReviseSetupControl.WireBracketTorqueMinusBn_OnClick(sender, e);
        }

        /// <summary>
        /// Both rotate hover handlers drive the single BracketRotateOnWireButton and differ only in
        /// the canvas resource key.
        /// </summary>
        private void BracketRotateOnWireUpButton_MouseEnter(object sender, MouseEventArgs e)
        {
            BracketRotateOnWireButton.IsChecked = true;
            BracketRotateOnWireButton.ActiveCanvas = (Canvas)App.Current.FindResource("bracketRotateOnWireUpActive");
            var tag = sender as Border;
            MovementsOnWireExplain.Text = tag.Tag.ToString();
        }
        private void BracketRotateOnWireDownButton_MouseEnter(object sender, MouseEventArgs e)
        {
            BracketRotateOnWireButton.IsChecked = true;
            BracketRotateOnWireButton.ActiveCanvas = (Canvas)App.Current.FindResource("bracketRotateOnWireDownActive");
            var tag = sender as Border;
            MovementsOnWireExplain.Text = tag.Tag.ToString();
        }

        /// <summary>
        /// Resets the rotate button to the "bracketRotateOnWireMesial" resource rather than to a
        /// "Normal" key like the other leave handlers.
        /// </summary>
        private void BracketRotateOnWireUpButton_MouseLeave(object sender, MouseEventArgs e)
        {
            BracketRotateOnWireButton.IsChecked = false;
            BracketRotateOnWireButton.ActiveCanvas = (Canvas)App.Current.FindResource("bracketRotateOnWireMesial");
            MovementsOnWireExplain.Text = "";
        }

        /// <summary>
        /// Aligns both the tooth and its bracket to the wire; the next handler aligns only the
        /// bracket.
        /// </summary>
        private void AlignToothToWireBn_Click(object sender, RoutedEventArgs e)
        {
            ReviseSetupControl.AlignToothAndBracketToWireBn_OnClick(sender, e);
        }

        private void AlignBracketToWireBn_Click(object sender, RoutedEventArgs e)
        {
            ReviseSetupControl.AlignBracketToWireBn_OnClick(sender, e);
        }

        /// <summary>
        /// Mirrors the checkbox into ReviseSetupControl.MoveToothOnSurfaceCb in the same way as the
        /// override checkbox.
        /// </summary>
        private void MoveBracketOnSurfaceCb_Click(object sender, RoutedEventArgs e)
        {
            MoveBracketOnSurfaceCb.IsChecked = !MoveBracketOnSurfaceCb.IsChecked;
            ReviseSetupControl.MoveToothOnSurfaceCb.IsChecked = MoveBracketOnSurfaceCb.IsChecked;
        }

        /// <summary>
        /// Runs the conversion handler first, then loads a catalog bracket for every tooth that has
        /// a matching archive.
        /// </summary>
        private void ApplyAllBrackets_Click(object sender, RoutedEventArgs e)
        {
            ConvertToIDbBn_OnClick(sender, e);

            // ToList snapshots the tooth visuals before any bracket is loaded.
            foreach (var item in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().ToList())
            {
                string dir = @"C:\GIT\CCO";

                // The search is recursive and prefix-based: tooth id "11" matches any .alb name
                // starting with "11", such as "110.alb". The file system sets the order, so
                // files[0] is whichever match it returns first.
                var files = Directory.GetFiles(dir, item.ToothId + "*" + ".alb", SearchOption.AllDirectories);

                // Teeth with no matching archive keep their current bracket.
                if (files.Length > 0)
                {
                    LoadBracketFromCatalog(files[0], item);
                }

            }
            
            
        }


        /// <summary>
        /// Swaps each bracket's mesh for two blue spheres of radius 0.5 at its two wing points,
        /// with 20 theta and 10 phi divisions each.
        /// </summary>
        private void ReplaceBracketsWithDots_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in MainViewModel.AllVisuals.OfType<BracketGalronexVisual3D>())
            {
                var mbuilder = new MeshBuilder();
                mbuilder.AddEllipsoid(item.BracketPoints.WingPoint1, 0.5, 0.5, 0.5, 20, 10);
                mbuilder.AddEllipsoid(item.BracketPoints.WingPoint2, 0.5, 0.5, 0.5, 20, 10);
                var visi = mbuilder.ToModelVisual3D(Materials.Blue);
                // Only the GeometryModel3D is taken from the built visual and set as the bracket's
                // content; the visual itself is not added to the scene.
                item.Content = visi.GetGeometryModel3D();
            }

        }

        /// <summary>
        /// Replaces the selected tooth's bracket mesh with the TeethRigid geometry stored in the
        /// first matching catalog archive. It does nothing when no tooth is selected or no archive
        /// is found.
        /// </summary>
        private void OriginalBracket_Click(object sender, RoutedEventArgs e)
        {
            var item = ViewPort1.SelectedTooth;

            if (item == null)
                return;

            string dir = @"C:\GIT\CCO";

            var files = Directory.GetFiles(dir, item.ToothId + "*" + ".alb", SearchOption.AllDirectories);

            if (files.Length > 0)
            {
                string caseFile = files[0];
                // A fresh Guid folder under the temp path keeps each extraction apart from earlier
                // ones.
                string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                using (ZipFile unzipped = new ZipFile(caseFile))
                {
                    unzipped.Password = "<ZIP_PASSWORD>";
                    // The archive is read as WinZip AES-256, using the password set on the line
                    // above.
                    unzipped.Encryption = EncryptionAlgorithm.WinZipAes256;
                    unzipped.ExtractAll(target, ExtractExistingFileAction.OverwriteSilently);
                }
                // First throws if the extracted archive holds no .alb file at its top level.
                string jsonFile = Directory.GetFiles(target, "*.alb").First();

                // Rebuilds the path of the found file inside the target folder. The reader is
                // closed before the JSON is parsed.
                StreamReader rdr = new StreamReader(Path.Combine(target, Path.GetFileName(jsonFile)));

                string allText = rdr.ReadToEnd();
                rdr.Close();
                rdr.Dispose();
                // The .alb text is a JSON list of AlbFile entries; only the first entry whose
                // parent model is TeethRigid is used, and First throws if there is none.
                var albFile = JsonConvert.DeserializeObject<List<AlbFile>>(allText).Where(p => p.ParentTheModel.ModelType == ModelTypes.TeethRigid).First();

                BracketGalronexVisual3D aBracket = item.MyBracket;

                // Front faces get White and back faces get ToothNormal, so faces seen from inside
                // stay visible.
                var model = new GeometryModel3D(new MeshGeometry3D() { Normals = albFile.Geometry.Normals, Positions = albFile.Geometry.Positions, TriangleIndices = albFile.Geometry.Triangles }, Materials.White);
                model.BackMaterial = Materials.ToothNormal;
                aBracket.Content = model;
            }
        }


        private void ReloadRevision_Click(object sender, RoutedEventArgs e)
        {
            // The slider value is truncated to pick the revision name; for example, 3.7 becomes
            // "Setup 3". The second argument is passed as true.
            MainViewModel.LoadCloudRevisionForSetup("Setup " + ((int)VersionSlider.Value).ToString(), true);
        }

        /// <summary>
        /// Lists the tooth ids in MainViewModel.TeethIDs that have no tooth revision in the last
        /// setup's cloud revisions.
        /// </summary>
        private void MissingTeethInRevision_Click(object sender, RoutedEventArgs e)
        {
            List<string> allscans = new List<string>();
            List<string> notinscan = new List<string>();

            foreach (var item in MainViewModel.CloudRevisions[MainViewModel.LastSetupName].CloudItemRevisions)
            {
                // A revision may already be a CloudToothRevision object. Otherwise its string form
                // is parsed as JSON, which can return null; the next line skips null results.
                var ctr = item.Revision is CloudToothRevision ? (CloudToothRevision)item.Revision : JsonConvert.DeserializeObject<CloudToothRevision>(item.Revision.ToString());
                if (ctr != null)
                    allscans.Add(ctr.ToothId);
            }
            foreach (var item in MainViewModel.TeethIDs)
            {
                if (!allscans.Contains(item))
                {
                    notinscan.Add(item);
                }
            }
            // Shows the missing ids joined by ", ". The message is empty when every tooth is
            // present.
            MessageBox.Show(notinscan.EnumerateToString(separator: ", "));
        }

        /// <summary>
        /// Gives every tooth with fewer aligners than the longest one a fresh list that matches it.
        /// </summary>
        private void FixMissingTeethInRevision_Click(object sender, RoutedEventArgs e)
        {
            // OrderByDescending is stable, so among teeth tied for the most aligners the first in
            // AllVisuals order is used. First throws when there are no tooth visuals.
            var mostAlignersTooth = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().OrderByDescending(p => p.Aligners.Count).First();
            var alltoothswithnogenerations = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.Aligners.Count < mostAlignersTooth.Aligners.Count).ToList();
            foreach (var item in alltoothswithnogenerations)
            {
                // The short list is cleared, not extended. A tooth with 7 aligners against a
                // longest of 10 ends with 10 new aligners, and its earlier 7 entries are
                // discarded.
                item.Aligners.Clear();
                foreach (var aligner in mostAlignersTooth.Aligners)
                {
                    var toadd = new Aligner(aligner.Key, item);
                    // Only Key and IsSetup are copied from the template; every other aligner field
                    // starts at its default.
                    toadd.IsSetup = aligner.IsSetup;
                    item.Aligners.AddLast(toadd);
                }
            }

        }

        /// <summary>
        /// The three photo buttons forward to the existing photo load and scale handlers.
        /// </summary>
        private void PatientPhoto_Click(object sender, RoutedEventArgs e)
        {
            LoadPatientPhotoBn_Click(sender, e);
        }

        private void PatientPhotoScaleDown_Click(object sender, RoutedEventArgs e)
        {
            ScalePhotoDownBn_Click(sender, e);
        }

        private void PatientPhotoScaleUp_Click(object sender, RoutedEventArgs e)
        {
            ScalePhotoUpBn_Click(sender, e);
        }

        /// <summary>
        /// The slider value sets the specular power of a white highlight on the patient photo
        /// plane. The handler returns quietly when there is no plane named "PatientPhoto" or no
        /// image brush.
        /// </summary>
        private void PatientPhotoSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var photoplane = ViewPort1.Children.Where(p => AttachedProperties.GetName(p) == "PatientPhoto").FirstOrDefault() as SmilePhotoPlaneVisual;
            if (photoplane == null)
                return;
            if (PatientImageBrush == null)
                return;
            // The material group is rebuilt on each change with the photo as its diffuse layer and
            // the new specular power.
            MaterialGroup materialGroup = new MaterialGroup();
            materialGroup.Children.Add(new DiffuseMaterial(PatientImageBrush));
            materialGroup.Children.Add(new SpecularMaterial(Brushes.White, e.NewValue));
            (photoplane.Content as GeometryModel3D).Material = materialGroup;
        }

        private void TestTableOfMovements_Click(object sender, RoutedEventArgs e)
        {
            // Finds the tooth by its IsSelected flag rather than through ViewPort1.SelectedTooth.
            var tooth = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.IsSelected).FirstOrDefault();
            if (tooth == null)
                return;

            tooth.GetToothMovements();
        }


        /// <summary>
        /// The upper and lower buttons keep exactly one IsDefault true as the chosen arch, then
        /// reload the table data.
        /// </summary>
        public void TableOfMovementsUpperBn_Click(object sender, RoutedEventArgs e)
        {
            TableOfMovementsUpperBn.IsDefault = true;
            TableOfMovementsLowerBn.IsDefault = false;

            MainViewModel.UpdateTableOfMovementsData();
        }

        public void TableOfMovementsLowerBn_Click(object sender, RoutedEventArgs e)
        {
            TableOfMovementsUpperBn.IsDefault = false;
            TableOfMovementsLowerBn.IsDefault = true;

            MainViewModel.UpdateTableOfMovementsData();
        }

        private void ShowTableOfMovementsButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads the state before HideAllShowHideWindows runs, so the toggle decision uses the
            // pre-click value.
            var wasChecked = (sender as GalronexToolBarCanvasButton).IsChecked;
            HideAllShowHideWindows();
            if (!wasChecked)
            {
                TableOfMovementsBorder.Visibility = Visibility.Visible;
            }
            ShowTableOfMovementsButton.IsChecked = !wasChecked;

            // Closing the panel also closes the detached TableOfMovementsWindow when one is open.
            if (ShowTableOfMovementsButton.IsChecked == false && TableOfMovementsWindow != null)
            {
                TableOfMovementsWindow.Close();
            }

            // Table data is reloaded only when the panel opens.
            if (ShowTableOfMovementsButton.IsChecked)
                MainViewModel.UpdateTableOfMovementsData();
        }

        /// <summary>
        /// Detached table window; it is null when none is open.
        /// </summary>
        public TableOfMovementsWindow TableOfMovementsWindow { get; set; }

        public StagingTableWindow StagingTableWindow { get; set; }
        /// <summary>
        /// Hover flags for the bar table buttons; no logic in this part of the class reads or
        /// writes them.
        /// </summary>
        public bool TranslationsBarTableOfMovementsBnHover { get; set; }
        public bool IntrudeExtrudeBarTableOfMovementsBnHover { get; set; }
        public bool TransBuLiBarTableOfMovementsBnHover { get; set; }
        public bool TransMeDiBarTableOfMovementsBnHover { get; set; }
        public bool RotationsBarTableOfMovementsBnHover { get; set; }
        public bool RotationBarTableOfMovementsBnHover { get; set; }
        public bool AngulationBarTableOfMovementsBnHover { get; set; }
        public bool InclinationBarTableOfMovementsBnHover { get; set; }

        public bool HighlightAll { get; set; }
        public GalronexCbctCase2 CbctALBCase { get; set; }

        /// <summary>
        /// Only a changed slider value stores the new section, restarts GumTimer and redraws the
        /// screen without updating the base. The play buttons are refreshed every time.
        /// </summary>
        private void ViewOnlySectionsSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (CurrentViewOnlySection != ViewOnlySectionsSlider.Value)
            {
                CurrentViewOnlySection = ViewOnlySectionsSlider.Value;
                MainViewModel.GumTimer.Stop();
                MainViewModel.GumTimer.Start();
                UpdateViewOnlyScreen(false);
            }
            UpdatePlayButtons();
        }

        /// <summary>
        /// Reuses the mouse-up logic with null event args, which is allowed because that handler
        /// never reads them. Each move to a new value redraws the screen, so dragging updates live.
        /// </summary>
        private void ViewOnlySectionsSlider_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            ViewOnlySectionsSlider_PreviewMouseUp(sender, null);
        }

        /// <summary>
        /// Updates the view model first, then the bar table's active step when it is visible, then
        /// the selected tooth's distal and mesial values.
        /// </summary>
        public void UpdateViewOnlyScreen(bool updateBase)
        {
            MainViewModel.Update(updateBase);

            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                UpdateBarTableOfMovementActiveStep();
            }

            if (ViewPort1.SelectedTooth != null)
            {
                // The cast binds before the multiplication, so section 2.5 becomes 2 and is passed
                // as 200.
                NewUpdateDistalMesialValues(ViewPort1.SelectedTooth, (int)CurrentViewOnlySection * 100);
            }
        }

        /// <summary>
        /// Only this class can replace the list; other callers can only read it.
        /// </summary>
        public List<ToothGalronexVisual3D> StagingTableExpandedTeeth { get; private set; }
    }
}
