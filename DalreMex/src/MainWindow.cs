/*
 * Handles main window toolbar actions and helper routines for teeth, brackets, attachments,
 * aligners and gum bases in the 3D scene. The click handlers act on what `ViewPort1` has selected
 * or on visuals found in `MainViewModel.AllVisuals`. Several handlers flip a `MainViewModel` flag
 * and then call `MainViewModel.Update` to redraw. The `UpdateAlignersFromVisuals` overloads copy
 * each tooth visual's per-stage aligner transforms back into the `MainModel`, and the gum update
 * methods rely on them running first. Other helpers rotate models about pivot fields before
 * export, read arch and aligner pairs from a temp lock file, and write trim line points to three
 * text files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Serialization;
using DalreMex.Aligners;
using DalreMex.Database;
using DalreMex.Extensions;
using DalreMex.Icons;
using DalreMex.MainWindowTabs;
using DalreMex.Modeling;
using DalreMex.Setups;
using DalreMex.Simulation;
using DalreMex.Tools;
using GalronexApp.Tools;
using GarroTor;
using GarroTor.Coupon;
using GarroTor.Portals;
using GarroLix;
using GarroLix.Modeling;
using GarroLix.Tools;
using TorviLio;
using DigitalRune.Mathematics;
using g3;
using HelixToolkit.Wpf;
using Microsoft.Windows.Shell;
using Mindscape.Raygun4Net;
using Newtonsoft.Json.Linq;
using SmileStudio.Models;

namespace DalreMex
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Rotates the selected bracket if there is one. If the selected visual is also an
        /// attachment, it is rotated too, so one click can act on both.
        /// </summary>
        private void ToothRotateRightBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedBracket != null)
            {
                ViewPort1.SelectedBracket.TransformBracket(new TransformEventArgs(Direction.Up, TransformType.Rotate, ViewPort1.Viewport, TransformationOption.RotateLeft, ModelTypes.Bracket));
            }

            var attachmentVsiVisual3D = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            if (attachmentVsiVisual3D != null)
            {
                // The attachment's extra angulation goes up by one on each click, before its
                // transform call runs.
                attachmentVsiVisual3D.ExtraAngulation++;
                attachmentVsiVisual3D.TransformBracket(new TransformEventArgs(Direction.Up, TransformType.Rotate, ViewPort1.Viewport, TransformationOption.RotateLeft, ModelTypes.Bracket));
            }
        }

        /// <summary>
        /// This method updates the gum transformations
        /// </summary>
        /// <param name="toothObjectId"></param>
        public void UpdateGumTransformationsByTooth(string toothObjectId)
        {
            // The tooth is used only to find its arch. Aligners are then recopied for every tooth
            // visual on that arch, not just this tooth.
            var arch = MainViewModel.MainModelManager.Teeth[toothObjectId].Arch;
            var teethVisuals = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch);

            UpdateAlignersFromVisuals(teethVisuals, arch, MainViewModel.MainModelManager);
        }

        /// <summary>
        /// This is used when we split the setups manually. We need to copy the cutting Bases
        /// </summary>
        /// <param name="teethVisuals"></param>
        /// <param name="arches"></param>
        public void UpdateGumTransformationsByTeeth(List<ToothGalronexVisual3D> teethVisuals, List<Arches> arches)
        {
            // For each arch, this first copies aligners from every tooth visual on the arch into
            // the model. It then updates gum data only for the passed teeth, and finally copies
            // gum transformations back from the arch's base.
            foreach (var arch in arches)
            {
                var tmpTeethVisuals = teethVisuals.Where(p => p.ParentTheModel.Arch == arch);
                var teethVisuals2 = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch);

                UpdateAlignersFromVisuals(teethVisuals2, arch, MainViewModel.MainModelManager); //First update everything
                // The first base visual of the arch decides the section that every tooth update on
                // this arch receives.
                var desiredVisual = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch).FirstOrDefault();
                var desiredSection = MainViewModel.ModelStatus.GetSection(desiredVisual);

                foreach (var tmpTeeth in tmpTeethVisuals)
                {
                    GarroTors.UpdateGumDataByTooth(MainViewModel.MainModelManager, arch, tmpTeeth.ParentTheModel.ALBFile.ObjectId, desiredSection);
                }
                // The copied flag is cleared just before the base's gum transformations are copied
                // from the data model for this arch.
                MainViewModel.gumsDataCopied = false;
                // Takes the ObjectId of the first base in the model whose arch matches. That base
                // is the source for the gum copy below.
                var baseAligner = MainViewModel.MainModelManager.Bases.Where(p => p.Value.Arch == arch).FirstOrDefault().Value.ObjectId;
                MainViewModel.CopyGumTransformationsFromDataModel(baseAligner, true, false);
            }
        }

        /// <summary>
        /// Splits aligners for each selected tooth in turn, passing the same three false flags
        /// every time.
        /// </summary>
        public void SplitBn_Click(object sender, RoutedEventArgs e)
        {
            var selectedTeeth = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.IsSelected);
            foreach (var tooth in selectedTeeth)
            {
                MainViewModel.SplitAligners(tooth, false, false, false);
            }
        }

        /// <summary>
        /// Replaces each given tooth's aligner list in the model with new aligners built from the
        /// visual's aligners, in the visual's order. The double precision Matrix3D is copied row by
        /// row into a float Matrix4f, with OffsetX, OffsetY and OffsetZ in the fourth row, so
        /// precision is reduced to float.
        /// </summary>
        private void UpdateAlignersFromVisuals(IEnumerable<ToothGalronexVisual3D> teeth, Arches arch, MainModel data)
        {
            foreach (var tooth3D in teeth)
            {
                // Clearing first means repeated calls do not duplicate stages. A visual with no
                // aligners leaves the model tooth with an empty list.
                data.Teeth[tooth3D.ObjectId].Aligners.Clear();
                foreach (var alignerVi in tooth3D.Aligners)
                {
                    var alignersLinkedList = data.Teeth[tooth3D.ObjectId].Aligners;
                    var destAligner = new GarroLix.Modeling.Aligner(data.Teeth[tooth3D.ObjectId])
                    {
                        Speed = alignerVi.Speed,
                        Transformation = new Matrix4f(
                            (float)alignerVi.Transformation.Value.M11, (float)alignerVi.Transformation.Value.M12, (float)alignerVi.Transformation.Value.M13, (float)alignerVi.Transformation.Value.M14,
                            (float)alignerVi.Transformation.Value.M21, (float)alignerVi.Transformation.Value.M22, (float)alignerVi.Transformation.Value.M23, (float)alignerVi.Transformation.Value.M24,
                            (float)alignerVi.Transformation.Value.M31, (float)alignerVi.Transformation.Value.M32, (float)alignerVi.Transformation.Value.M33, (float)alignerVi.Transformation.Value.M34,
                            (float)alignerVi.Transformation.Value.OffsetX, (float)alignerVi.Transformation.Value.OffsetY, (float)alignerVi.Transformation.Value.OffsetZ, (float)alignerVi.Transformation.Value.M44),
                        IsSetup = alignerVi.IsSetup
                    };
                    // AddLast keeps the model list in the same order as the visual's aligners.
                    alignersLinkedList.AddLast(destAligner);
                }
            }
        }

        /// <summary>
        /// Same copy as the private overload, applied to every tooth visual in the scene whatever
        /// its arch.
        /// </summary>
        public void UpdateAlignersFromVisuals(MainModel data)
        {
            foreach (var tooth3D in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
            {
                data.Teeth[tooth3D.ObjectId].Aligners.Clear();
                foreach (var alignerVi in tooth3D.Aligners)
                {
                    var alignersLinkedList = data.Teeth[tooth3D.ObjectId].Aligners;
                    var destAligner = new GarroLix.Modeling.Aligner(data.Teeth[tooth3D.ObjectId])
                    {
                        Speed = alignerVi.Speed,
                        Transformation = new Matrix4f(
                            (float)alignerVi.Transformation.Value.M11, (float)alignerVi.Transformation.Value.M12, (float)alignerVi.Transformation.Value.M13, (float)alignerVi.Transformation.Value.M14,
                            (float)alignerVi.Transformation.Value.M21, (float)alignerVi.Transformation.Value.M22, (float)alignerVi.Transformation.Value.M23, (float)alignerVi.Transformation.Value.M24,
                            (float)alignerVi.Transformation.Value.M31, (float)alignerVi.Transformation.Value.M32, (float)alignerVi.Transformation.Value.M33, (float)alignerVi.Transformation.Value.M34,
                            (float)alignerVi.Transformation.Value.OffsetX, (float)alignerVi.Transformation.Value.OffsetY, (float)alignerVi.Transformation.Value.OffsetZ, (float)alignerVi.Transformation.Value.M44),
                        IsSetup = alignerVi.IsSetup
                    };
                    alignersLinkedList.AddLast(destAligner);
                }
            }
        }

        /// <summary>
        /// Copies only teeth whose ObjectId is a key of the dictionary. The dictionary's values are
        /// not read.
        /// </summary>
        public void UpdateAlignersFromVisuals(MainModel data, IDictionary<string, string> teethObjectIds)
        {
            foreach (var tooth3D in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => teethObjectIds.ContainsKey(p.ObjectId)))
            {
                data.Teeth[tooth3D.ObjectId].Aligners.Clear();
                foreach (var alignerVi in tooth3D.Aligners)
                {
                    var alignersLinkedList = data.Teeth[tooth3D.ObjectId].Aligners;
                    var destAligner = new GarroLix.Modeling.Aligner(data.Teeth[tooth3D.ObjectId])
                    {
                        Speed = alignerVi.Speed,
                        Transformation = new Matrix4f(
                            (float)alignerVi.Transformation.Value.M11, (float)alignerVi.Transformation.Value.M12, (float)alignerVi.Transformation.Value.M13, (float)alignerVi.Transformation.Value.M14,
                            (float)alignerVi.Transformation.Value.M21, (float)alignerVi.Transformation.Value.M22, (float)alignerVi.Transformation.Value.M23, (float)alignerVi.Transformation.Value.M24,
                            (float)alignerVi.Transformation.Value.M31, (float)alignerVi.Transformation.Value.M32, (float)alignerVi.Transformation.Value.M33, (float)alignerVi.Transformation.Value.M34,
                            (float)alignerVi.Transformation.Value.OffsetX, (float)alignerVi.Transformation.Value.OffsetY, (float)alignerVi.Transformation.Value.OffsetZ, (float)alignerVi.Transformation.Value.M44),
                        IsSetup = alignerVi.IsSetup
                    };
                    alignersLinkedList.AddLast(destAligner);
                }
            }
        }

        /// <summary>
        /// Reports the first aligner stage at which the two selected teeth touch. Stage keys are
        /// tried in ascending order, and both meshes are built at that stage's transform for a
        /// collision test.
        /// </summary>
        private void StripReportBn_Click(object sender, RoutedEventArgs e)
        {
            // Selection order is ignored: the first two selected teeth in AllVisuals order are
            // used. With three selected, the third is dropped, and with fewer than two the handler
            // does nothing.
            var selectedTeeth = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.IsSelected).Take(2).ToList();
            if (selectedTeeth.Count() < 2)
            {
                return;
            }

            var tooth = selectedTeeth.ElementAt(0);
            var distalToothMesh = selectedTeeth.ElementAt(1);
            // Contact positions are computed only when missing, so earlier results are reused.
            if (tooth.ContactPositions == null)
            {
                tooth.GetContactPositions();
            }
            if(distalToothMesh.ContactPositions == null)
            {
                distalToothMesh.GetContactPositions();
            }

            var haveContacts = false;
            foreach(var aligner in tooth.Aligners.OrderBy(p=>p.Key))
            {
                var mesh = tooth.Triangulate(tooth.Aligners[aligner.Key].Transformation);
                // The second tooth is indexed with the first tooth's keys, so it must have an
                // aligner for every stage the first tooth has.
                var distalMesh = distalToothMesh.Triangulate(distalToothMesh.Aligners[aligner.Key].Transformation);
                var collisionObject = new DigitalRune.Geometry.Collisions.CollisionObject(mesh);
                var distalObject = new DigitalRune.Geometry.Collisions.CollisionObject(distalMesh);

                // A new detection and domain are built for each stage, and both objects are added
                // before the contact query.
                var cd = new DigitalRune.Geometry.Collisions.CollisionDetection();
                var cb = new DigitalRune.Geometry.Collisions.CollisionDomain(cd);
                cb.CollisionObjects.Add(collisionObject);
                cb.CollisionObjects.Add(distalObject);
                if (cd.HaveContact(collisionObject, distalObject))
                {
                    haveContacts = true;
                    // The stage is shown as the key divided by 100, so a key of 500 shows as 5.
                    // The loop stops at the first hit.
                    MessageBox.Show($"First Contact at: {aligner.Key / 100}");
                    break;
                }
            }

            if (!haveContacts)
            {
                MessageBox.Show("No Contacts");
            }
        }

        /// <summary>
        /// When an attachment is selected, it is disposed and its tooth becomes the selection.
        /// Otherwise removal goes to the revise setup control's handler with null arguments.
        /// </summary>
        private void DeleteBracketBn_Click(object sender, RoutedEventArgs e)
        {
            var attachmentVsi = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            if (attachmentVsi != null)
            {
                attachmentVsi.Dispose();
                attachmentVsi.MyTooth.SelectVisual();
                return;
            }

            ReviseSetupControl.RemoveBracketBn_OnClick(null, null);
        }

        /// <summary>
        /// For an attachment, ApplySurface runs both before and after the rotation and angulation
        /// steps, so the last surface fit sees the rotated attachment. Other selections go to the
        /// revise setup control's reset handler.
        /// </summary>
        private void ReapplyBracketBn_Click(object sender, RoutedEventArgs e)
        {
            var attachmentVsi = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            if (attachmentVsi != null)
            {
                attachmentVsi.ApplySurface();
                attachmentVsi.RotateBracketRotation();
                attachmentVsi.RotateBracketAngulation();
                attachmentVsi.ApplySurface();
                return;
            }

            ReviseSetupControl.Reset_Copy_Click(null, null);
        }

        private void DisableIPRBn_Click(object sender, RoutedEventArgs e)
        {
            // Toggles IPR display, then redraws so the change shows.
            ViewPort1.DisableIPR = !ViewPort1.DisableIPR;
            MainViewModel.Update();
        }

        /// <summary>
        /// Builds one line per bracket that has a catalog id, as "toothId -&gt; catalogId", sorted
        /// by tooth index. With no such brackets an empty message box is shown.
        /// </summary>
        private void ShowRxBn_Click(object sender, RoutedEventArgs e)
        {
            var brackets = MainViewModel.AllVisuals.OfType<BracketGalronexVisual3D>();
            var brackets2 = brackets.Where(p => p.CatalogId != null).OrderBy(p => p.MyTooth.ToothIdIndex);
            string message = "";
            foreach(var tmpBracket in brackets2)
            {
                message += tmpBracket.MyTooth.ToothId + " -> " + tmpBracket.CatalogId + "\r\n";
            }
            MessageBox.Show(message);
        }

        private void ShowPrintModelBn_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel.ShowPrintModel = !MainViewModel.ShowPrintModel;
            MainViewModel.Update();
        }

        /// <summary>
        /// Rotates the model 180 degrees about Z and then -90 degrees about X. The pivot is the
        /// center of the first model's bounds, cached in _flipPoint, so later calls rotate about
        /// that same point.
        /// </summary>
        internal void CandidRequestedPosition(ModelVisual3D model)
        {
            if (_flipPoint == null)
            {
                _flipPoint = model.FindBounds(Transform3D.Identity).GetCenter();
            }
            model.Transform = Transform3DHelper.CombineTransform(model.Transform,
                        new RotateTransform3D(
                            new AxisAngleRotation3D(new Vector3D(0, 0, 1), 180), _flipPoint.Value)
                    );
            model.Transform = Transform3DHelper.CombineTransform(model.Transform,
                        new RotateTransform3D(
                            new AxisAngleRotation3D(new Vector3D(1, 0, 0), -90), _flipPoint.Value)
                    );
        }

        /// <summary>
        /// Flips the model before exporting
        /// </summary>
        /// <param name="model"></param>
        /// <param name="arch"></param>
        internal void FlipModelToFlatSurface(ModelVisual3D model, Arches arch)
        {
            // Upper arches turn 90 degrees about X and lower arches 270 degrees, each about its
            // own stored pivot field.
            int angle90 = arch == Arches.Upper ? 90 : 270;
            var flipPoint = arch == Arches.Upper ? _flipByPointUpper : _flipByPointLower;
            model.Transform = Transform3DHelper.CombineTransform(model.Transform,
                        new RotateTransform3D(
                            new AxisAngleRotation3D(new Vector3D(1, 0, 0), angle90), flipPoint)
                    );
        }

        /// <summary>
        /// Reads "arch-aligner" integer pairs from viewer.lock in the AViewer temp folder, creating
        /// the folder if needed. For example, "1-12" gives Arch 1 and AlignerNumber 12. Returns
        /// null when the file is missing, and an empty list when no line parses.
        /// </summary>
        private List<AlignersSelector> ReadlockFile()
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "AViewer");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }

            var lockFile = Path.Combine(tempDir, "viewer.lock");
            if (File.Exists(lockFile))
            {
                var lines = File.ReadAllLines(lockFile);
                var alignersSelector = new List<AlignersSelector>();
                foreach (var line in lines)
                {
                    var chunks = line.Split('-');
                    // Lines that do not split into exactly two parts are skipped silently. For
                    // example, "1--2" splits into three parts and is skipped.
                    if (chunks.Length == 2)
                    {
                        try
                        {
                            alignersSelector.Add(new AlignersSelector()
                            {
                                Arch = int.Parse(chunks[0]),
                                AlignerNumber = int.Parse(chunks[1])
                            });
                        }
                        catch (Exception ex)
                        {
                            // A non-numeric part is logged, and only that line is skipped.
                            _logger.LogException("MainWindow => ReadlockFile", ex);
                        }
                    }
                }
                return alignersSelector;
            }

            return null;
        }

        /// <summary>
        /// Exports the arch's trim line next to path as three files. The .pts file has point, unit
        /// direction and section, comma-separated. The .xyz file has the point, and the -v_norm.xyz
        /// file has the point plus its unit direction. Trim line display is forced on for the
        /// refresh and turned off on every exit path.
        /// </summary>
        private void ExportTrimLine(string path, Arches arch)
        {
            MainViewModel.ShowTrimLine = true;
            MainViewModel.Update();
            var gum = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == arch);
            gum.RefreshTrimLine();
            if (gum.TrimlinePath == null)
            {
                MainViewModel.ShowTrimLine = false;
                MainViewModel.Update();
                return;
            }

            var fileName = Path.GetFileNameWithoutExtension(path);
            var outDir = Directory.GetParent(path);
            var trimPathFile = Path.Combine(outDir.FullName, fileName + ".pts");
            var trimPathFile2 = Path.Combine(outDir.FullName, fileName + ".xyz");
            var trimPathFile3 = Path.Combine(outDir.FullName, fileName + "-v_norm.xyz");
            using (var sw = new StreamWriter(trimPathFile))
            using (var sw2 = new StreamWriter(trimPathFile2))
            using (var sw3 = new StreamWriter(trimPathFile3))
            {
                var tgum = MainViewModel.AllVisuals2.OfType<ILocatorKey>().FirstOrDefault(p => p.Arch == gum.ParentTheModel.Arch);
                // All three files are already open at this point, so returning here leaves them
                // empty.
                if (tgum == null)
                {
                    MainViewModel.ShowTrimLine = false;
                    MainViewModel.Update();
                    return;
                }
                foreach (var point in gum.TrimlinePath)
                {
                    var pt = point.Point3D;
                    // The stored vector is subtracted, so after both points are transformed v
                    // points opposite to it. For example, point (0,0,0) with vector (0,0,1) gives
                    // pt2 (0,0,-1), which under an identity transform gives v = (0,0,-1).
                    var pt2 = point.Point3D - point.Vector3D.Value;
                    // Both points are mapped through the inverse of the matching locator's final
                    // transform, so the output is in the locator's untransformed space.
                    GarroTors.TransformatePoint3D(ref pt, tgum.FinalTransform3D.Inverse);
                    GarroTors.TransformatePoint3D(ref pt2, tgum.FinalTransform3D.Inverse);
                    var v = new Vector3D(pt2.X - pt.X, pt2.Y - pt.Y, pt2.Z - pt.Z);
                    v.Normalize();
                    // Values are rounded to six decimals. Only this .pts line uses invariant
                    // culture formatting.
                    sw.WriteLine(FormattableString.Invariant($"{Math.Round(pt.X, 6)},{Math.Round(pt.Y, 6)},{Math.Round(pt.Z, 6)},{Math.Round(v.X, 6)},{Math.Round(v.Y, 6)},{Math.Round(v.Z, 6)},{point.Section}"));
                    sw2.WriteLine($"{Math.Round(pt.X, 6)} {Math.Round(pt.Y, 6)} {Math.Round(pt.Z, 6)}");
                    sw3.WriteLine($"{Math.Round(pt.X + v.X, 6)} {Math.Round(pt.Y + v.Y, 6)} {Math.Round(pt.Z + v.Z, 6)}");
                    // Writes the transformed point back into the gum's TrimlinePath, which changes
                    // the stored trim line in place.
                    point.Point3D = pt;
                }
            }

            MainViewModel.ShowTrimLine = false;
            MainViewModel.Update();
        }

        /// <summary>
        /// The button's text serves as the on or off state. Every click turns GenerateTextures off.
        /// The first click cuts every base visual and relabels the button, and the next click
        /// clears MainViewModel.CutBase and restores the label without undoing earlier cuts.
        /// </summary>
        private void CutBasesBn_Click(object sender, RoutedEventArgs e)
        {
            GenerateTextures = false;
            if (CutBasesBn.Content.ToString() == "Cut Base")
            {
                MainViewModel.CutBase = true;
                var visuals = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>();
                foreach (var visual in visuals)
                {
                    visual.CutBase(null, true);
                }
                CutBasesBn.Content = "Disable Base Cutting";
                return;
            }

            MainViewModel.CutBase = false;
            CutBasesBn.Content = "Cut Base";
        }
    }
}
