/*
 * Assembles the 3D content for printing or exporting one arch's aligner and manages the editable
 * text tags shown on the model bases. GetPrintAlignerNew moves the model to a section, then builds
 * a new ModelVisual3D from the shared AllVisuals and AllVisuals2 collections: base, teeth, a tooth
 * tag, jigs, attachments and an embossed base tag. UpdateTags builds a tag for each visible,
 * already cut base through GetTagText and GetTag, then adds it to the viewport with a manipulator.
 * RemoveTags takes tags and manipulators off the viewport and stores each tag's current placement
 * in the base's TagMatrixTransform, which UpdateTags and GetPrintAlignerNew read back later. The
 * remaining helpers copy tooth geometry off the UI thread, write revisions to a temp file and move
 * a tooth to a section.
 */
using GarroTor;
using GarroLix;
using Galronex_3D_Developer.Aligners;
using DalreMex.Aligners;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Transparent_Window.Waiting_Dialog.Waiting_Dialog_Manager;
using TorviLio;
using GarroLix.Tools;
using HelixToolkit.Wpf;
using Text3D;
using g3;
using Mindscape.Raygun4Net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Point = System.Windows.Point;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        public ModelVisual3D GetPrintAlignerNew(Arches arch, double section, bool cutting = true, bool addJigs = false, Point3D? cutpoint = null, bool withAttach = true)
        {
            // Reset here and set to true only when an attachment is added below, so afterwards it
            // reports whether this result contains attachments.
            HasAttachments = false;
            mainWindow.control.ShowBaseCb.IsChecked = true;
            mainWindow.control.ViewUpperCb.IsChecked = true;
            mainWindow.control.ViewLowerCb.IsChecked = true;
            something_change = true;
            // The section is a double but is truncated for the gum refresh and the move, e.g.
            // 250.7 becomes 250; the untruncated value is still used for the attachment stage test
            // below.
            RefreshGum((int)section, true);
            MoveTo((int)section);
            var newMO = new ModelVisual3D();
            var all = AllVisuals.Where(p => p.ParentTheModel.Arch == arch).ToList();
            // First throws if the arch has no tooth visual, and int.Parse below throws unless the
            // aligner number string is purely numeric.
            var alignerNum = AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ParentTheModel.Arch == arch).GetAlignerNumber(ModelStatus.Section);
            int numOfAligner = int.Parse(alignerNum);
            var showbase = CutBase;
            BaseGalronexVisual3D thebase = null;
            bool tagdone = false;
            foreach (var v in all.Where(p => p is ToothGalronexVisual3D || p is BaseGalronexVisual3D))
            {
                var @base = v as BaseGalronexVisual3D;
                if (@base != null)
                {
                    thebase = @base;
                    // A null cutpoint keeps the base's existing CutPoint instead of clearing it.
                    @base.CutPoint = cutpoint == null ? @base.CutPoint : cutpoint;
                    if (showbase)
                    {
                        if (cutting)
                        {
                            // When cutting, the base visual's geometry is replaced by the mesh
                            // that MainModelManager holds for this arch.
                            @base.Content.ToGeometryModel3D().Geometry = (Geometry3D)MainModelManager.GetBase(@base.ParentTheModel.Arch).Model.DMesh3ToGeometry3D();
                        }
                        
                        var tmpstatus = ModelStatus.Section;
                        // At a nonzero section the model is moved to section 0 and back before the
                        // gum is rebuilt for the aligner; at section 0 this round trip and the gum
                        // refresh are skipped.
                        if (tmpstatus != 0)
                        {
                            MoveTo(0);
                            MoveTo(tmpstatus);
                            @base.RefreshGumSectionAligner();
                        }
                    }

                }
                var tooth = v as ToothGalronexVisual3D;
                // Extracted teeth are left out of the output; the base is not a tooth, so tooth is
                // null for it and it is always added.
                if (tooth != null && tooth.Extracted)
                    continue;
                // The output child reuses the source visual's Content and Transform objects
                // instead of building new geometry.
                var visualNew = new ModelVisual3D
                {
                    Content = v.Content,
                    Transform = v.Transform,
                };
                newMO.Children.Add(visualNew);
                if (mainWindow._modelExport.ExportToothTag)
                {
                    // tagdone limits the tooth tag to the first tooth that has a TagVisual; later
                    // teeth are added without one.
                    if (tooth?.TagVisual != null)
                        if (!tagdone)
                        {
                            // The tag position is taken from the tooth for this aligner number and
                            // snapped to the nearest vertex of the tooth mesh using an AABB tree,
                            // and that vertex id seeds the tag geometry.
                            Point3D CenterPoint = tooth.GetTranslationInTag(alignerNum);
                            DMesh3 mesh = GarroTors.GetDMesh3FromVisual3D(tooth);
                            int centerPointID = new DMeshAABBTree3(mesh).FindNearestVertex(
                                    new Vector3d(CenterPoint.X, CenterPoint.Y, CenterPoint.Z));

                            var tag3d = MainModelManager.GetTagForAligner(mesh, centerPointID, numOfAligner).DMesh3ToGeometry3D();

                            ModelVisual3D TagVisual = new ModelVisual3D();
                            TagVisual.Content = new GeometryModel3D();
                            TagVisual.Content.ToGeometryModel3D().Geometry = tag3d;
                            TagVisual.Content.ToGeometryModel3D().Material = Materials.Yellow;
                            // Left as identity, unlike the fallback tag below, which takes the
                            // tooth's transform.
                            TagVisual.Transform = Transform3D.Identity;

                            newMO.Children.Add(TagVisual);

                            tagdone = true;
                        }
                }
            }
            // Fallback when no tooth carried a TagVisual: GetTagForAligner fills mesh through ref
            // and returns the owning tooth's id, and a null id means no tag is added.
            if (mainWindow._modelExport.ExportToothTag && !tagdone)
            {
                var mesh = new DMesh3();
                var objectId = MainModelManager.GetTagForAligner(numOfAligner,arch,ref mesh);
                if (objectId != null)
                {
                    // First throws if no tooth visual has the returned ObjectId.
                    var tooth = AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ObjectId == objectId);
                    var tag3d = mesh.DMesh3ToGeometry3D();
                    ModelVisual3D TagVisual = new ModelVisual3D();
                    TagVisual.Content = new GeometryModel3D();
                    TagVisual.Content.ToGeometryModel3D().Geometry = tag3d;
                    TagVisual.Content.ToGeometryModel3D().Material = Materials.Yellow;
                    TagVisual.Transform = tooth.Transform;
                    newMO.Children.Add(TagVisual);
                }
            }
            if (addJigs)
            {
                // Jigs are included only when addJigs is set.
                foreach (var v in all.Where(p => p is JigGalronexVisual3D))
                {
                    newMO.Children.Add(new ModelVisual3D
                    {
                        Content = v.Content,
                        Transform = v.Transform,
                    });
                }
            }
            var visuals2 = AllVisuals2.Where(p => p.Arch == arch).ToList();
            if (withAttach)
                foreach (var v in visuals2.Where(p => p is AttachmentVsiVisual))
                {
                    var attachmentVsiVisual = v as AttachmentVsiVisual;
                    // Stages are compared in hundreds of section units: with StartStage 3 the
                    // threshold is 300, so section 300 includes the attachment and 299 does not.
                    if (section >= attachmentVsiVisual.StartStage * 100)
                    {
                        newMO.Children.Add(new ModelVisual3D
                        {
                            Content = v.Content,
                            Transform = v.Transform
                        });
                        HasAttachments = true;
                    }
                }
            if (mainWindow._modelExport.ExportBaseTag && thebase != null)
            {
                // An identity matrix means the base tag was never placed or moved on screen, so no
                // base tag is embossed.
                if (!thebase.TagMatrixTransform.Value.IsIdentity)
                {
                    var caseid = mainWindow.caseid.ToString();
                    // A case id starting with "20" loses its first two characters, e.g. "2012345"
                    // becomes "12345".
                    if (mainWindow.caseid.ToString().StartsWith("20"))
                    {
                        caseid = caseid.Remove(0, 2);
                    }
                    // For example a lower arch with case id "12345", Aligner on and aligner number
                    // "7" gives "L 12345-7"; with Aligner off it is "L 12345".
                    var patienttablename = arch == Arches.Lower ?
                        "L " + caseid + (mainWindow.Aligner ? "-" + alignerNum : string.Empty)
                        : "U " + caseid + (mainWindow.Aligner ? "-" + alignerNum : string.Empty);
                    // Passed through GarroTors.GetTagText with the patient name, not through the
                    // private GetTagText of this class.
                    patienttablename = GarroTor.GarroTors.GetTagText(patienttablename, mainWindow.PatientName);
                    var textgen = new SolidTextGenerator { Text = patienttablename, Depth = 2, Size = 3 };
                    DMesh3 test = textgen.GetMesh();
                    // Shifts the text mesh by minus Depth in X and plus Depth in Z, here (-2, 0,
                    // 2), before the saved tag transform is applied.
                    var offset = new Vector3d(-textgen.Depth, 0, textgen.Depth);
                    MeshTransforms.Translate(test, offset);
                    var test1 = test.DMesh3ToGeometry3D();

                    var TagBaseVisual = new ModelVisual3D();
                    TagBaseVisual.Content = new GeometryModel3D();
                    TagBaseVisual.Content.ToGeometryModel3D().Geometry = test1;
                    TagBaseVisual.Content.ToGeometryModel3D().Material = Materials.Gold;
                    // Uses the transform that RemoveTags captured from the on-screen tag, so the
                    // printed text lands where the user placed it.
                    TagBaseVisual.Transform = thebase.TagMatrixTransform;
                    newMO.Children.Add(TagBaseVisual);
                }

            }
            return newMO;
        }
        /// <summary>
        /// Builds a text mesh in the OCR-B font, scales it so its height is 2.3 units (2.5 on the
        /// big fixture) with a fixed 1.2 depth factor, and centres it on the origin. Any exception
        /// is logged and the method returns null.
        /// </summary>
        public ModelVisual3D GetTag(string text)
        {
                    try
                    {
                        var textgen = new SolidTextGenerator();
                        textgen.UseOCRBFontFamily();
                        textgen.Text = text;
                        textgen.Depth = 1;
                        textgen.Size = 132f;
                        textgen.GenerateText();
                        DMesh3 text1 = textgen.GetMesh();
                        double tagHight = 2.3;
                        if (mainWindow._portalConfig.Fixture == GarroTor.Portals.PortalFixture.Big)
                        {
                            tagHight = 2.5;
                        }
                        var bounds = BoundsUtil.Bounds(text1);
                        // X and Y share one factor so the text keeps its proportions: a mesh 100
                        // units high with a 2.3 target is scaled by 0.023 in both.
                        var ratio = new Vector3d(tagHight / bounds.Height * 1, tagHight / bounds.Height * 1, 1.2);
                        MeshTransforms.Scale(text1, ratio,bounds.Center);
                        // Bounds are measured again after scaling so the translation moves the
                        // centre of the scaled mesh exactly to the origin.
                        bounds = BoundsUtil.Bounds(text1);
                        MeshTransforms.Translate(text1, -bounds.Center);
                        return new GeometryModel3D(text1.DMesh3ToGeometry3D(), Materials.Gold).ToModelVisual3D();

                    }
                    catch (Exception e)
                    {
                        _logger.LogException("MainViewModel => GetTag", e);
                        return null;
                    }
        }
        /// <summary>
        /// Removes the tags and manipulators that UpdateTags added by name, and saves each base
        /// tag's current transform so it survives the next rebuild.
        /// </summary>
        public void RemoveTags()
        {
            var tooth1 = mainWindow.ViewPort1.Children.Where(p => p.GetName() == "TAG UPPER");
            var tooth2 = mainWindow.ViewPort1.Children.Where(p => p.GetName() == "TAG LOWER");
            var m1 = mainWindow.ViewPort1.Children.Where(p => p.GetName() == "UPPER MANIPULATOR");
            var m2 = mainWindow.ViewPort1.Children.Where(p => p.GetName() == "LOWER MANIPULATOR");
            // Each query is copied with ToList first, because Where is evaluated lazily over
            // Children and removing items while enumerating it would throw.
            foreach (var child in tooth1.ToList())
            {
                mainWindow.ViewPort1.Children.Remove(child);
            }
            foreach (var child in tooth2.ToList())
            {
                mainWindow.ViewPort1.Children.Remove(child);
            }
            foreach (var child in m1.ToList())
            {
                mainWindow.ViewPort1.Children.Remove(child);
            }
            foreach (var child in m2.ToList())
            {
                mainWindow.ViewPort1.Children.Remove(child);
            }
            var list = AllVisuals.OfType<BaseGalronexVisual3D>();
            foreach (var thebase in list)
            {
                if (thebase.TagVisual != null)
                {
                    // The transform value, which the manipulator may have changed, is copied into
                    // a new MatrixTransform3D; clearing TagVisual makes the next UpdateTags create
                    // a fresh tag and manipulator.
                    thebase.TagMatrixTransform = new MatrixTransform3D(thebase.TagVisual.Transform.Value);
                    thebase.TagVisual = null;
                }
            }
        }
        /// <summary>
        /// Prefixes the tag with a shortened patient name: a single word is cut to the configured
        /// maximum, while two or more words become the first initial, a dot and the rest. For
        /// example "john smith" with "U 12345-3" gives "J.smith-U 12345-3".
        /// </summary>
        private string GetTagText(string pretag)
        {
            if (string.IsNullOrWhiteSpace(mainWindow.PatientName))
            {
                return pretag;
            }
            else
            {
                // With a count of 2, Split returns at most two parts, so everything after the
                // first space stays together in name[1].
                var name = mainWindow.PatientName.Split(new[] { ' ' }, 2);
                var nameOfPatient = string.Empty;
                var maxNameLength = Properties.Settings.Default.PatienNameTagMaxLength;
                if (name.Length == 1)
                {
                    nameOfPatient = mainWindow.PatientName.Length > maxNameLength ? mainWindow.PatientName.Substring(0, maxNameLength) : mainWindow.PatientName;
                }
                else
                {
                    nameOfPatient = name[0].ToUpper().Substring(0, 1) + "." + name[1];
                    nameOfPatient = nameOfPatient.Length > maxNameLength ? nameOfPatient.Substring(0, maxNameLength) : nameOfPatient;

                }
                var tastfinalname = nameOfPatient + "-" + pretag;
                return tastfinalname;
            }
        }
        /// <summary>
        /// Returns false when tags are hidden, or when a base without a cut point is skipped in
        /// update or export mode; otherwise true. With updateOnly the current tags are removed
        /// first, which also clears each TagVisual.
        /// </summary>
        public bool UpdateTags(bool updateOnly = false)
        {
            if (!mainWindow.ShowTags)
            {
                return false;
            }

            if (updateOnly)
            {
                RemoveTags();
            }
            var ret = true;
            var list = AllVisuals.OfType<BaseGalronexVisual3D>();
            foreach (var thebase in list)
            {
                if (thebase.ShouldBeOnScreen)
                {
                    if (thebase.CutPoint == null)
                    {
                        // The prompt appears only for an interactive call with no exporter active;
                        // in every other case the base is skipped and the result becomes false.
                        if (mainWindow._alignExporter == null && !updateOnly)
                        {
                            MessageBox.Show("Please cut the base first");
                        }
                        else
                        {
                            ret = false;
                        }
                        continue;
                    }
                    // The aligner number comes from the first tooth of the base's arch at the
                    // current section; First throws if that arch has no teeth.
                    var toothGalronexVisual3D = AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ParentTheModel.Arch == thebase.ParentTheModel.Arch);
                    var thestageInArch = toothGalronexVisual3D.GetAlignerNumber(ModelStatus.Section);
                    var caseid = mainWindow.caseid.ToString();
                    if (mainWindow.caseid.ToString().StartsWith("20"))
                    {
                        caseid = caseid.Remove(0, 2);
                    }
                    string pTag;
                    ModelVisual3D mtag;
                    if (thebase.ParentTheModel.Arch == Arches.Upper)
                    {
                        pTag = "U " + caseid + (mainWindow.Aligner ? "-" + thestageInArch : string.Empty);
                        pTag = GetTagText(pTag);
                        mtag = GetTag(pTag);
                        mtag.SetName("TAG UPPER");
                    }
                    else
                    {
                        pTag = "L " + caseid + (mainWindow.Aligner ? "-" + thestageInArch : string.Empty);
                        pTag = GetTagText(pTag);
                        mtag = GetTag(pTag);
                        mtag.SetName("TAG LOWER");
                    }
                    _logger.Log("Applying Tag: " + pTag + " to " + mtag.GetName() + ". Aligner number: " + thestageInArch, LoggingLevel.INFO);
                    // The default tag height is 2 units beyond the cut plane, below it for upper
                    // and above it for lower, e.g. cut Y 10 gives 8 for upper and 12 for lower.
                    var tagoffest = thebase.ParentTheModel.Arch == Arches.Upper ?
                        thebase.CutPoint.Value.Y - 2 :
                        thebase.CutPoint.Value.Y + 2;
                    // A saved non-identity placement from RemoveTags takes precedence over the
                    // default placement.
                    if (thebase.TagMatrixTransform != null && thebase.TagMatrixTransform.Value != Matrix3D.Identity)
                    {
                        _logger.Log("Applying TagMatrixTransform", LoggingLevel.INFO);
                        mtag.Transform = thebase.TagMatrixTransform;
                    }
                    else
                    {
                        mtag.Transform = new TranslateTransform3D(-30, tagoffest, 0);
                        if (thebase.ParentTheModel.Arch == Arches.Lower)
                        {
                            // FindBounds with an identity transform measures the untransformed
                            // text, which GetTag centred on the origin, so the lower tag turns 180
                            // degrees about Z in place before both tags tilt -80 degrees about Y.
                            mtag.Transform = Transform3DHelper.CombineTransform(mtag.Transform, new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 180), mtag.FindBounds(Transform3D.Identity).GetCenter()));
                        }
                        mtag.Transform = Transform3DHelper.CombineTransform(mtag.Transform, new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), -80), mtag.FindBounds(Transform3D.Identity).GetCenter()));
                        
                    }

                    // The first tag for a base gets a manipulator that shares its transform and is
                    // named so RemoveTags can find it; later calls reuse the existing TagVisual's
                    // transform so user edits are kept.
                    if (thebase.TagVisual == null)
                    {
                        thebase.TagVisual = mtag;
                        var combiManipulator = new CombinedManipulator(mtag.Content, true, true, true, true, true, true, 1.25);
                        combiManipulator.TargetTransform = mtag.Transform;
                        combiManipulator.Position = mtag.Content.Bounds.GetCenter();
                        combiManipulator.Pivot = mtag.Content.Bounds.GetCenter();
                        combiManipulator.Transform = mtag.Transform;
                        combiManipulator.Bind(mtag);
                        combiManipulator.SetName(thebase.ParentTheModel.Arch == Arches.Upper ? "UPPER MANIPULATOR" : "LOWER MANIPULATOR");
                        mainWindow.ViewPort1.Children.Add(combiManipulator);
                    }
                    else
                    {
                        mtag.Transform = thebase.TagVisual.Transform;
                    }
                    mainWindow.ViewPort1.Children.Add(mtag);
                }
            }
            return ret;
        }

        /// <summary>
        /// Bakes the visual's transform into the mesh positions returned by ToMeshGeometry3D, then
        /// resets the transform to identity so the geometry is not transformed twice.
        /// </summary>
        private void TransformVisual(ModelVisual3D visual)
        {
            var mesh = visual.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D();
            var ps = new Point3DCollection();
            foreach (var v in mesh.Positions)
            {
                ps.Add(visual.Transform.Transform(v));
            }
            mesh.Positions = ps;
            visual.Transform = Transform3D.Identity;
        }
        /// <summary>
        /// Geometry and the pre-treatment matrix belong to UI-thread objects, so each is copied
        /// inside Dispatcher.Invoke; the new visual is then built from these copies on the calling
        /// thread. Normals are left empty.
        /// </summary>
        public ModelVisual3D GetVisualIntoThread(ToothGalronexVisual3D item, int section)
        {
            var te = mainWindow.Dispatcher.Invoke(new Func<List<Point3D>>(() => item.Geometry.Positions.ToList()));
            var te2 = mainWindow.Dispatcher.Invoke(new Func<List<int>>(() => item.Geometry.TriangleIndices.ToList()));
            var te3 = mainWindow.Dispatcher.Invoke(new Func<Matrix3D>(() => item.SimulatedPreTreatmenTransform3D(section).Value));
            ModelVisual3D newvisual = new ModelVisual3D
            {
                Transform = new MatrixTransform3D(te3),
                Content = new GeometryModel3D
                {
                    Geometry = new MeshGeometry3D
                    {
                        Positions = new Point3DCollection(te),
                        TriangleIndices = new Int32Collection(te2),
                        Normals = new Vector3DCollection()
                    },
                    Material = Materials.Blue,
                    BackMaterial = Materials.Blue
                },
            };
            return newvisual;
        }

        /// <summary>
        /// Stores the current revision in CloudRevisions under its setup name, serializes all
        /// revisions to JSON and writes them to a per-case .rev file under the temp folder. Any
        /// failure is logged and swallowed.
        /// </summary>
        public void SaveRevisionsToDisk()
        {
            try
            {
                var currentRev = GetCurrentRevision(null, save: true);
                CloudRevisions[currentRev.SetupName] = currentRev;
                var _rev = GetRevisions();
                var revisionsJson = Newtonsoft.Json.JsonConvert.SerializeObject(_rev);
                var crashDirFormatted = Path.Combine(Path.GetTempPath(), "AViewer", "Crash", CaseID.ToString() + ".rev");
                var folderName = Path.GetDirectoryName(crashDirFormatted);
                if (!Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }
                // This StreamWriter constructor overwrites an existing file, so the file always
                // holds only the latest snapshot for the case.
                var sw = new StreamWriter(crashDirFormatted);
                sw.Write(revisionsJson);
                sw.Close();
            }
            catch (Exception e)
            {
                _logger.LogException("MainViewModel => SaveRevisionToDisk", e);

            }
        }
        /// <summary>
        /// Sets the shared section before showing the tooth and updating its status, so the update
        /// uses the new section; skipUI leaves the movement controls unchanged.
        /// </summary>
        public void MoveToothAndSectionTo(ToothGalronexVisual3D tooth, int section,
            bool skipUI = false)
        {
            this.ModelStatus.Section = section;
            tooth.Show();
            tooth.UpdateStatus();
            if (!skipUI)
            {
                EnableDisableMovementsControls();
            }
        }
    }
}
