/*
 * Imports CBCT scan meshes and builds export geometry for the main view model. STL files are sent
 * by name to a tooth, bone or root importer. Each importer reads the mesh into a WPF model group,
 * picks an arch and adds it to the viewport through AddGalronexVisual. Other methods work on the
 * imported CBCT visuals: they link roots to their nearest tooth and rotate bones and roots.
 * GetPrintModel collects one arch's visuals into a single group, chosen by section, axis mode and
 * admin/lab state.
 */
using GarroLix;
using GarroLix.Extensions;
using GarroLix.Tools;
using TorviLio;
using DalreMex.Aligners;
using DalreMex.Extensions;
using DalreMex.FileMan;
using DalreMex.Modeling;
using DalreMex.ViewSave;
using Ionic.Zip;
using SD = System.Drawing;
using DigitalRune;
using DigitalRune.Collections;
using DigitalRune.Geometry;
using DigitalRune.Mathematics;
using DigitalRune.Mathematics.Algebra;
using DynamicProperty;
using g3;
using gs;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using RP.MathSlim;
using RP.MathSlim.ArrayFunctions;
using RP.MathSlim.Math3;
using Newtonsoft.Json;
using r3t;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Split;
using Path = System.IO.Path;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using DalreMex.Cephalometry;
using Mindscape.Raygun4Net;
using System.Windows.Media.Animation;
using GarroTor;
using Microsoft.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Point = System.Windows.Point;

namespace DalreMex
{
    #region MainViewModel

    /// <summary>
    /// Main View Model.
    /// </summary>
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        /// <summary>
        /// Loads every file entry that has no child models yet and collects the models each load
        /// returns. It then drops all Root-type models from the list and appends the loaded ones.
        /// Because removal runs before the append, newly loaded models are never removed by it.
        /// </summary>
        public void LoadAllModels()
        {
            List<TheModel> loadepModels = new List<TheModel>();
            foreach (var file in FileList.Models.Where(file => file.Models.Childrens.Count == 0))
            {
                var teethinstances = LoadModel(file, mainWindow.ViewPort1, mainWindow);
                if (teethinstances != null) loadepModels.AddRange(teethinstances);
            }

            //Remove CTRs
            List<TheModel> rootModels = new List<TheModel>();
            // Root models are copied into a separate list first, so the removal loop does not
            // change the collection it enumerates.
            rootModels.AddRange(FileList.Models.Where(p => p.ModelType == ModelTypes.Root));
            foreach (TheModel rootModel in rootModels)
            {
                FileList.Models.Remove(rootModel); //get rid of the CBCTRoots
            }

            FileList.Models.AddRange(loadepModels);
        }
        /// <summary>
        /// Gets or sets a value indicating if the Brackets changed
        /// </summary>
        public bool BracketChanged { get; set; }
        /// <summary>
        /// Gets or sets a value indicating if the Extraction changed
        /// </summary>
        public bool ExtractionChanged { get; set; }
        /// <summary>
        /// Gets or sets the cloud strippers
        /// </summary>
        public List<StripperData> CloudStrippers { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to show the print model
        /// </summary>
        public bool ShowPrintModel
        {
            get; set;
        }

        /// <summary>
        /// Read by GetPrintModel: when true, a base that has a CutPoint is trimmed at that point
        /// before it is added to the print group.
        /// </summary>
        public bool CutBase {
            get;set;
        }
        /// <summary>
        /// Gets the print model.
        /// </summary>
        public ModelVisual3D GetPrintModel(bool axisMode, Arches arch)
        {
            // The group starts empty and has no transform until the centering step at the end.
            var printModel = new ModelVisual3D();
            var galronexVisuals = AllVisuals.Where(p => p.ParentTheModel.Arch == arch).ToList();
            // Axis mode or a positive section copies what the viewport shows for this arch.
            // Section 0 builds the group from the model visuals instead.
            if (axisMode || ModelStatus.Section > 0)
            {
                foreach (var v in mainWindow.ViewPort1.GalronexScreenVisuals().Where(p => p.ParentTheModel.Arch == arch))
                {
                    printModel.Children.Add(new ModelVisual3D { Content = v.Content, Transform = v.Transform });
                }

                Visual3D tag3d = mainWindow.ViewPort1.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == "TAG " + arch.ToString().ToUpper());
                if (tag3d != null)
                {
                    // The tag is looked up again after UpdateTags(false), so the copy uses
                    // whatever tag visual the viewport holds after that call.
                    UpdateTags(false);
                    tag3d = mainWindow.ViewPort1.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == "TAG " + arch.ToString().ToUpper());
                    if (tag3d != null)
                    {
                        printModel.Children.Add(new ModelVisual3D { Content = tag3d.ToModelVisual3D().Content, Transform = tag3d.Transform });
                    }
                }
                foreach (var v in mainWindow.ViewPort1.GalronexScreenVisuals2().Where(p => p.Arch == arch))
                {
                    printModel.Children.Add(new ModelVisual3D { Content = v.Content, Transform = v.Transform });
                }
            }
            else if (ModelStatus.Section == 0)
            {
                Visual3D tag3d = mainWindow.ViewPort1.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == "TAG " + arch.ToString().ToUpper());
                if (tag3d != null)
                {
                    UpdateTags(false);
                    tag3d = mainWindow.ViewPort1.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == "TAG " + arch.ToString().ToUpper());
                    if (tag3d != null)
                    {
                        printModel.Children.Add(new ModelVisual3D { Content = tag3d.ToModelVisual3D().Content, Transform = tag3d.Transform });
                    }
                }

                // With a print visual present, the print visual is used, together with the first
                // base's cut point. First requires at least one base visual of this arch and
                // throws InvalidOperationException when there is none.
                if (galronexVisuals.Any(p => p is PrintGalronexVisual3D))
                {
                    var print = galronexVisuals.OfType<PrintGalronexVisual3D>().First();
                    var basem = galronexVisuals.OfType<BaseGalronexVisual3D>().First();
                    var cutpt = basem.CutPoint;
                    if (cutpt != null && CutBase)
                        print.CutBase(basem.CutPoint);

                    printModel.Children.Add(new ModelVisual3D { Content = print.Content, Transform = print.Transform });
                    if ((mainWindow.AdminPanel.Visibility == Visibility.Visible || mainWindow.LabVersion) )
                    {
                        foreach (var v in galronexVisuals.Where(p => p is JigGalronexVisual3D))
                        {
                            printModel.Children.Add(new ModelVisual3D { Content = v.Content, Transform = v.Transform });
                        }

                        foreach (var v in mainWindow.ViewPort1.GalronexScreenVisuals2().OfType<AttachmentVsiVisual>().Where(p => p.Arch == arch))
                        {
                            printModel.Children.Add(new ModelVisual3D { Content = v.Content, Transform = v.Transform });
                        }
                    }
                }

                else
                {
                    if ((mainWindow.AdminPanel.Visibility == Visibility.Visible || mainWindow.LabVersion) )
                    {
                        foreach (var v in mainWindow.ViewPort1.GalronexScreenVisuals2().OfType<AttachmentVsiVisual>().Where(p => p.Arch == arch))
                        {
                            printModel.Children.Add(new ModelVisual3D { Content = v.Content, Transform = v.Transform });
                        }
                    }

                    foreach (var v in galronexVisuals.Where(p => p is JigGalronexVisual3D || p is BaseGalronexVisual3D))
                    {
                        // Jigs are left out only when the admin panel is collapsed and this is not
                        // the lab version.
                        if (mainWindow.AdminPanel.Visibility == Visibility.Collapsed && !mainWindow.LabVersion && v is JigGalronexVisual3D)
                        {
                            continue;
                        }
                        var bVisual = v as BaseGalronexVisual3D;

                        if (bVisual != null)
                        {
                            var cut = bVisual.CutPoint;
                            if (cut != null && CutBase)
                                bVisual.CutBase(((BaseGalronexVisual3D)v).CutPoint, CutBase);
                        }

                        printModel.Children.Add(new ModelVisual3D { Content = v.Content, Transform = v.Transform });
                        // When the base has a gum file on disk, every tooth of the arch is added
                        // as well.
                        if (v is BaseGalronexVisual3D && File.Exists(((BaseGalronexVisual3D)v).GumDiskPath))
                        {
                            foreach (var v2 in galronexVisuals.Where(p => p is ToothGalronexVisual3D))
                            {
                                printModel.Children.Add(new ModelVisual3D { Content = v2.Content, Transform = v2.Transform });
                            }
                        }
                    }
                }
            }
            // Bounds are taken under an identity transform. Outside axis mode the group is shifted
            // so its center sits at the origin; for example, a center of (10, -4, 2) gives a
            // translation of (-10, 4, -2).
            var b3 = printModel.FindBounds(new MatrixTransform3D());
            var center = b3.GetCenter();
            if (!axisMode)
                printModel.Transform = new TranslateTransform3D(center.X * -1, center.Y * -1, center.Z * -1);
            return printModel;
        }

        #region CBCT
        /// <summary>
        /// Import an STL file
        /// </summary>
        /// <param name="file">The file</param>
        /// <see cref="DalreMex.Aligners.CbctRootVsiVisual"/>
        public void ImportStl(string file)
        {
            // Dispatch uses the lowercased file name without extension, and the checks run in
            // order. "Tooth_11.stl" matches the "tooth_" prefix before any "bone" or "shell"
            // check. A name that matches none of the three is ignored.
            if (Path.GetFileNameWithoutExtension(file).ToLower().StartsWith("tooth_"))
            {
                Import3ShapeFile(file);
                return;
            }
            if (Path.GetFileNameWithoutExtension(file).ToLower().Contains("bone"))
            {
                ImportCbctBone(file);
                return;
            }
            if (Path.GetFileNameWithoutExtension(file).ToLower().Contains("shell"))
            {
                ImportCbctRoot(file);
                return;
            }
        }
        /// <summary>
        /// Import a cleaned CBCTRoot file
        /// </summary>
        /// <param name="file">The file</param>
        /// <param name="arches">The target arch</param>
        /// <see cref="DalreMex.Aligners.CbctRootVsiVisual"/>
        public void ImportCbctRoot(string file, Arches arches = Arches.Both)
        {
            // MoveTo(0) is called before any mesh is read or added.
            MoveTo(0);

            var model = ImportStlFile(file);
            var center = model.Children[0].Bounds.GetCenter();

            string s = Path.GetFileNameWithoutExtension(file);
            // The arch comes from a name with exactly two underscore-separated parts. A second
            // part starting with 1 or 2 means Upper, and anything else means Lower. "shell_17"
            // gives Upper and "shell_36" gives Lower. "shell_upper_17" has three parts, so it
            // keeps the Upper default.
            var filesplit = s.Split('_');
            Arches filearch = Arches.Upper; //Defaults to upper
            if (filesplit.Length == 2)
            {
                filearch = filesplit[1].StartsWith("1") || filesplit[1].StartsWith("2") ? Arches.Upper : Arches.Lower;
            }
            // With the default Arches.Both this never equals a file arch, so the warning always
            // shows. Choosing Yes makes the button's arch win, unless it is Both.
            if (filearch != arches)
            {
                var message = "File name " + s + " does not match arch type " + ((arches == Arches.Upper) ? "\"Upper\"" : "\"Lower\"") + " from import button.";
                var res = MessageBox.Show(message+ " \r\nImport this file anyways?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                _logger.Log(message, LoggingLevel.DEBUG);
                if (res == MessageBoxResult.No)
                {
                    _logger.Log("Skipping import of file " + s + ". Arch from name does not match Import button Arch.", LoggingLevel.INFO);
                    return;
                }
                if (arches != Arches.Both)
                    filearch = arches;
            }
            // The cached _closestTooth is reused while it belongs to the target arch. Otherwise
            // the first tooth of that arch is taken, and First throws if none is loaded.
            if (_closestTooth == null || _closestTooth.ParentTheModel.Arch != filearch)
            {
                _closestTooth = AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ParentTheModel.Arch == filearch);
            }
            // ImportStlFile always returns a group with one GeometryModel3D, so Children[0] is the
            // whole mesh.
            AddGalronexVisual(file, filearch, ModelTypes.CbctRoot, mainWindow.ViewPort1, model.Children[0], _closestTooth);
            mainWindow.control.ShowCbctRoot.IsChecked = true;
            mainWindow.control.ShowCbctRoot.Visibility = Visibility.Visible;
            Update(false);
        }
        /// <summary>
        /// Assign each CBCT root the closest tooth of its arch
        /// </summary>
        public void CBCTRootFindClosestTooth()
        {
            // Every CBCT root visual is processed on each call, so it can be called again after
            // teeth move.
            foreach (var visual in AllVisuals2.OfType<CbctRootVsiVisual>())
            {
                // A root is left alone when its tooth already holds a root revision whose Center
                // exactly equals the root's OriginalCenter.
                if (visual.MyTooth?.MyRootRevisions != null && visual.MyTooth.MyRootRevisions.Any(p => p.Center == visual.OriginalCenter))
                    continue;

                // The root's center is measured after its final transform, so a rotated or moved
                // root is matched where it now sits.
                var center0 = visual.FindBounds2(visual.GetFinalTransform(), visual.Positions.ToList()).GetCenter();
                double distance0 = 0;
                ToothGalronexVisual3D closest = null;

                // This is a linear scan over teeth of the same arch, comparing pre-treatment
                // centers. Only a strictly smaller distance replaces the current choice, so ties
                // keep the earlier tooth. Distances 3.2, 1.5 and 1.5 select the second tooth.
                foreach (var target in AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == visual.Arch))
                {
                    {
                        var dist = target.PreTreatmentCenter.DistanceTo(center0);
                        if (null == closest)
                        {
                            closest = target;
                            distance0 = dist;
                        }
                        else if (dist < distance0)
                        {
                            closest = target;
                            distance0 = dist;
                        }
                    }
                }

                // If the arch has no teeth, MyTooth keeps its previous value.
                if (null != closest)
                {
                    visual.MyTooth = closest;
                }
            }
        }
        /// <summary>
        /// Import a cleaned CBCT bone file
        /// </summary>
        /// <param name="file">The file</param>
        /// <see cref="DalreMex.Aligners.CbctBoneVsiVisual"/>
        public void ImportCbctBone(string file)
        {
            MoveTo(0);
            var model = ImportStlFile(file);
            // Only the name decides the arch: "maxi" anywhere in it means Upper, and any other
            // name, such as "bone_mandible", means Lower. Bones get no tooth, so null is passed.
            Arches filearch = Path.GetFileNameWithoutExtension(file).ToLower().Contains("maxi")? Arches.Upper : Arches.Lower;

            AddGalronexVisual(file, filearch, ModelTypes.CbctBone, mainWindow.ViewPort1, model.Children[0], null);
            mainWindow.control.ShowCbctBone.IsChecked = true;
            mainWindow.control.ShowCbctBone.Visibility = Visibility.Visible;
            Update(false);
        }
        /// <summary>
        /// Reads an STL with g3's StandardMeshReader, tries an automatic repair and converts the
        /// result into one WPF GeometryModel3D using the tooth material.
        /// </summary>
        private Model3DGroup ImportStlFile(string file)
        {
            DMesh3 mesh = StandardMeshReader.ReadMesh(file);
            Model3DGroup modelgrp = new Model3DGroup();
            MeshGeometry3D wmesh = new MeshGeometry3D();

            gs.MeshAutoRepair r = new MeshAutoRepair(mesh);
            // After a successful repair the mesh is copied in compact form. Compact vertex IDs
            // keep the order from Vertices() aligned with the triangle indices a, b and c written
            // below.
            if (r.Apply())
            {
                mesh = new DMesh3(r.Mesh, true);
            }

            var vertice = mesh.Vertices().Select(v => new Point3D(v.x, v.y, v.z));
            var indices = mesh.Triangles().Select(f => new[] { f.a, f.b, f.c });

            // Positions and indices are copied one to one, so triangle index n refers to the nth
            // position added.
            wmesh.Positions.AddRange(vertice);
            wmesh.TriangleIndices.AddRange(indices.SelectMany(x => x));

            GeometryModel3D g = new GeometryModel3D(wmesh, Materials.ToothNormal);
            modelgrp.Children.Add(g);

            return modelgrp;
        }
        /// <summary>
        /// Compute the offset between the upper teeth and the upper CBCT roots
        /// </summary>
        public void CenterCbct()
        {
            // Both lookups use First, so this needs at least one upper tooth and one upper CBCT
            // root, and throws otherwise.
            var tooth = AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ParentTheModel.Arch == Arches.Upper);
            var bone = AllVisuals2.OfType<CbctRootVsiVisual>().First(p => p.Arch == Arches.Upper);
            var tcenter = tooth.FindBounds2(tooth.GetFinalTransform3D(), tooth.Geometry.Positions.ToList()).GetCenter();
            var bcenter = bone.FindBounds2(bone.GetFinalTransform(), bone.Positions.ToList()).GetCenter();
            // The offset is the tooth center minus the root center. A tooth at (0,5,10) and a root
            // at (1,2,3) give (-1,3,7).
            var subt = tcenter - bcenter;
            foreach (var visual in AllVisuals2.Where(p => p is CbctBoneVsiVisual || p is CbctRootVsiVisual))
            {
            }
        }
        /// <summary>
        /// Rotate the cbct bone/roots 90 degrees on the selected axis
        /// </summary>
        /// <param name="axis">0 for X, 1 for Y, 2 for Z, 3 and 4 for small steps about the camera look direction</param>
        public void RotateCbct(int axis)
        {
            var axisval = 90d;
            var ax = new Vector3D(0, 0, 0);
            // Any axis above 2 starts from the camera look direction. Cases 3 and 4 keep that
            // direction and only change the angle to ±0.1 degrees, while axes above 4 keep it at
            // 90 degrees.
            if (axis > 2) //camera axis
                ax = mainWindow.ViewPort1.Camera.LookDirection;
            switch (axis)
            {
                case 0:
                    ax = new Vector3D(1, 0, 0);
                    break;
                case 1:
                    ax = new Vector3D(0, 1, 0);
                    break;
                case 2:
                    ax = new Vector3D(0, 0, 1);
                    break;
                case 3:
                    axisval = 0.1d;
                    break;
                case 4:
                    axisval = -0.1d;
                    break;
            }

            // The arch is chosen from the teeth on screen. If all are lower, only lower visuals
            // turn; if all are upper, only upper ones do; a mix rotates both. With no teeth on
            // screen, All is vacuously true, so only lower visuals rotate.
            var teeth = AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.OnScreen);
            var arch = Arches.Both;
            if (teeth.All(p => p.ParentTheModel.Arch == Arches.Lower))
                arch = Arches.Lower;
            else if (teeth.All(p => p.ParentTheModel.Arch == Arches.Upper))
                arch = Arches.Upper;

            foreach (var visual in AllVisuals2.Where(p => p is CbctBoneVsiVisual || p is CbctRootVsiVisual))
            {
                if (visual is ITransformable i)
                {
                    if (arch == Arches.Both || visual.Arch == arch)
                    {
                        // The rotation has no center, so it turns about the world origin. It is
                        // combined into the pre-treatment transform, and UpdateTransform then
                        // applies the change to the visual.
                        i.PreTreatmentTransform3D = Transform3DHelper.CombineTransform(i.PreTreatmentTransform3D, new RotateTransform3D(new AxisAngleRotation3D(ax, axisval)));
                        i.UpdateTransform();
                    }
                }
            }
        }
        #endregion
    }

    #endregion
}
