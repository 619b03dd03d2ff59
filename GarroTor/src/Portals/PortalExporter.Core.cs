/*
 * Writes one aligner arch as mesh files into temporary folders, along with an optional bar mesh,
 * an optional retainer mesh and an optional trim-line point file. A caller or subclass sets the
 * flags and meshes, then calls Export with a step number and an arch. Export picks file names and
 * folders, transforms Model and the retainer in place with Transform3D1, writes the meshes, and
 * passes the aligner file name to ExportTrimLine. The folder paths are shared fields set by the
 * constructor, by buildPaths or by Export itself, and Export falls back to case-number folders
 * when none were chosen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;
using g3;
using GarroLix.Common;
using GarroLix.Tools;
using TorviLio;

namespace GarroTor.Portals
{
    public class PortalExporter
    {
        /// <summary>
        /// _exportPath stays null until buildPaths or Export sets it, and Export uses that
        /// emptiness to decide whether to build the case-number folders.
        /// </summary>
        private string _exportPath;
        public const string GalronexTempFolderName = "AViewer";
        /// <summary>
        /// These two hold order-container folders from InitProcessPaths, which are replaced by
        /// job-container folders when AlignersToExport is set.
        /// </summary>
        internal string _repairedExportPath;
        internal string _alignersExportPath;
        private string _exportTrimLinePath;
        private bool _exportXYZPoints;
        internal Arches Arch;

        internal string RetainerFileName;
        internal string AlignerFileName;
        internal string BarFileName;
        public CaseMetaData CaseInfo { get; set; }
        public DMesh3 Model { get; set; }
        public DMesh3 ModelRetain { get; set; }
        public DMesh3 ModelBar { get; set; }        
        public PortalName Portal { get; set; }
        public List<Point3DVector3G> TrimLinePath { get; set; }
        public GeneralTransform3D Transform3D1 { get; set; }
        public Matrix4f Transform3D { get; set; }
        /// <summary>
        /// _exportBarPath is where the bar mesh is written, and every assignment points it at a
        /// Repaired folder.
        /// </summary>
        public string _exportBarPath { get; set; }
        public bool ExportToothTag { get; set; }
        public bool ExportBaseTag { get; set; }
        public bool IsStlFormat { get; set; }
        public bool ExportBar { get; set; }
        public bool CutBase { get; set; }
        public bool VerticalSupport { get; set; }
        public bool TextVerticalSupport { get; set; }
        public double CutUpperBaseThickness { get; set; }
        public double CutLowerBaseThickness { get; set; }
        public bool ExportRetainer { get; set; }
        public int BarType { get; set; }
        public double BarDistance { get; set; }
        public bool exportObj { get; set; }
        public string FixtureLineOnePattern { get; set; }
        public string FixtureLineTwoPattern { get; set; }
        public string FixtureAuxiliaryLinePattern { get; set; }
        public string AlrovanId { get; set; }
        public string WelteraId { get; set; }
        public string AlignersExportedPath { get; set; }
        public string FinalExportPath { get; set; }
        public string RepairedExportedPath { get; set; }
        public bool Repair { get; set; }
        public bool IsPrintJob { get; set; }
        public bool FlipAligners { get; set; }
        public int JobId { get; set; }
        public double TextSize { get; set; }
        public double SpacingText { get; set; }
        /// <summary>
        /// When this is set, Export takes file names and folders from the matching entry instead of
        /// using the Upper/Lower naming.
        /// </summary>
        public List<AlignersSelector> AlignersToExport { get; set; }

        public PortalExporter(CaseMetaData info, bool isPrintJob, PortalName portal = PortalName.Galronex)
        {
            Portal = portal;            
            // CaseInfo must be assigned before InitProcessPaths runs, because that method reads
            // its CaseNumber.
            CaseInfo = info;
            InitProcessPaths();
            Transform3D = Matrix4f.Identity;
            ExportToothTag = false;
            ExportBaseTag = false;
            IsStlFormat = true;
            ExportBar = true;
            CutBase = true;
            VerticalSupport = false;
            TextVerticalSupport = false;
            Transform3D1 = new MatrixTransform3D(Matrix3D.Identity);
            _exportXYZPoints = false;
            CutUpperBaseThickness = 1.5;
            CutLowerBaseThickness = 2.0f;
            ExportRetainer = false;
            BarType = 0;
            BarDistance = 25.0;
            Repair = true;
            IsPrintJob = isPrintJob;
            FlipAligners = true;
            // The exposed paths copy the order-container folders computed above, and
            // FinalExportPath starts out equal to the Repaired folder.
            AlignersExportedPath = _alignersExportPath;
            RepairedExportedPath = _repairedExportPath;
            FinalExportPath = _repairedExportPath;
            TextSize = 2.45;
            SpacingText = 0.85;
        }

        /// <summary>
        /// Builds Trimline, AlignExport and Repaired under path/CaseNumber, with path defaulting to
        /// the temp folder plus AViewer; unlike InitProcessPaths, this keys on the case number and
        /// not on the order container.
        /// </summary>
        public void buildPaths(string path = null)
        {
            if (path == null)
            {
                path = Path.Combine(Path.GetTempPath(), GalronexTempFolderName);
            }
            _exportTrimLinePath = Path.Combine(path, string.Format("{0}", CaseInfo.CaseNumber), "Trimline");
            if (!Directory.Exists(_exportTrimLinePath))
                Directory.CreateDirectory(_exportTrimLinePath);

            _exportPath = Path.Combine(path, string.Format("{0}", CaseInfo.CaseNumber), "AlignExport");
            if (!Directory.Exists(_exportPath))
                Directory.CreateDirectory(_exportPath);
            _exportBarPath = Path.Combine(path, string.Format("{0}", CaseInfo.CaseNumber), "Repaired");
            if (!Directory.Exists(_exportBarPath))
                Directory.CreateDirectory(_exportBarPath);
        }

        private void InitProcessPaths()
        {
            // The container string comes from Utils and is formatted with the invariant culture;
            // the two paths are only combined here, and this method creates no folders.
            var container = Utils.GetOrderContainer(CaseInfo.CaseNumber).ToString(CultureInfo.InvariantCulture);
            _alignersExportPath = Path.Combine(Path.GetTempPath(), GalronexTempFolderName, container, "AlignExport");
            _repairedExportPath = Path.Combine(Path.GetTempPath(), GalronexTempFolderName, container, "Repaired");
        }

        /// <summary>
        /// sec is the aligner step number and arc is the arch; Model must already be set, since its
        /// vertices are transformed and written.
        /// </summary>
        public virtual void Export(int sec, Arches arc)
        {
            Arch = arc;
            if (AlignersToExport == null)
            {
                if (arc == Arches.Upper)
                {
                    // For the upper arch with sec 5, the aligner is Upper_Aligner_5 and the bar is
                    // Upper_Aligner_Bar5 with no separator, while the retainer is always
                    // Upper_Aligner_1000 whatever the step.
                    RetainerFileName = string.Format("Upper_Aligner_{0}", 1000);
                    AlignerFileName = string.Format("Upper_Aligner_{0}", sec);
                    BarFileName = string.Format("Upper_Aligner_Bar{0}", sec);
                }
                else
                {
                    AlignerFileName = string.Format("Lower_Aligner_{0}", sec);
                    BarFileName = string.Format("Lower_Aligner_Bar{0}", sec);
                    RetainerFileName = string.Format("Lower_Aligner_{0}", 1000);
                }
            }            
            else
            {
                // First throws InvalidOperationException when no entry has this aligner number and
                // the arch's integer value, and it takes the earliest entry when several match.
                var arcExport = AlignersToExport.First(p => p.AlignerNumber == sec && p.Arch == (int) Arch);
                // This branch never writes a retainer or a trim line, which is why it can leave
                // _exportTrimLinePath unset.
                ExportRetainer = false;
                AlignerFileName = $"{arcExport.Index}";
                BarFileName = $"{arcExport.Index}_Bar";
                TrimLinePath = null;
                // The container is 60 followed by the job id, so JobId 345 gives the folder 60345
                // under temp/AViewer.
                var container = $"60{JobId}";
                _alignersExportPath = Path.Combine(Path.GetTempPath(), GalronexTempFolderName, container, "AlignExport");
                Directory.CreateDirectory(_alignersExportPath);
                _repairedExportPath = Path.Combine(Path.GetTempPath(), GalronexTempFolderName, container, "Repaired");
                Directory.CreateDirectory(_repairedExportPath);
                
                _exportBarPath = _repairedExportPath;
                _exportPath = _alignersExportPath;
                AlignersExportedPath = _alignersExportPath; 
                RepairedExportedPath = _repairedExportPath; 
                FinalExportPath = _repairedExportPath; 
            }
            
            // The path is empty here only when neither buildPaths nor the job branch has run, and
            // the folders are then keyed on the case number.
            if (string.IsNullOrEmpty(_exportPath))
            {

                _exportTrimLinePath = Path.Combine(Path.GetTempPath(), GalronexTempFolderName,
                    string.Format("{0}", CaseInfo.CaseNumber), "Trimline");
                _exportPath = Path.Combine(Path.GetTempPath(), GalronexTempFolderName,
                    string.Format("{0}", CaseInfo.CaseNumber), "AlignExport");
                if (!Directory.Exists(_exportPath))
                    Directory.CreateDirectory(_exportPath);
                _exportBarPath = Path.Combine(Path.GetTempPath(), GalronexTempFolderName,
                    string.Format("{0}", CaseInfo.CaseNumber), "Repaired");
                if (!Directory.Exists(_exportBarPath))
                    Directory.CreateDirectory(_exportBarPath);
            }
            // Vertices are overwritten in place, so calling Export twice with a non-identity
            // transform moves the mesh twice.
            foreach (var iv in Model.VertexIndices())
                try
                {
                    var point =
                        Transform3D1.Transform(new Point3D(Model.GetVertex(iv).x, Model.GetVertex(iv).y,
                            Model.GetVertex(iv).z));
                    Model.SetVertex(iv, new Vector3d(point.X, point.Y, point.Z));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            // The retainer gets the same transform but without a catch, so one failure there
            // aborts Export before any file is written.
            if (ExportRetainer && ModelRetain != null && ModelRetain.VertexCount > 0)
                foreach (var iv in ModelRetain.VertexIndices())
                {
                    var point =
                        Transform3D1.Transform(new Point3D(ModelRetain.GetVertex(iv).x, ModelRetain.GetVertex(iv).y,
                            ModelRetain.GetVertex(iv).z));
                    ModelRetain.SetVertex(iv, new Vector3d(point.X, point.Y, point.Z));
                }

            // Every mesh is written as binary, and exportObj picks one extension, obj or stl, for
            // all files of this call.
            var writeOptions = new WriteOptions {bWriteBinary = true};
            var format = exportObj ? "obj" : "stl";
            var fileName = Path.Combine(_exportPath, AlignerFileName + "." + format);
            var fileBarName = Path.Combine(_exportBarPath, BarFileName + "." + format);
            var writeResult = StandardMeshWriter.WriteMesh(fileName, Model, writeOptions);
            // A failed aligner write throws before the bar, trim line or retainer is attempted,
            // and a failed bar write leaves the aligner file already on disk.
            if (writeResult.code != IOCode.Ok) throw new IOException(writeResult.message);
            if (ModelBar != null)
            {
                writeResult = StandardMeshWriter.WriteMesh(fileBarName, ModelBar, writeOptions);
                if (writeResult.code != IOCode.Ok) throw new IOException(writeResult.message);
            }
            if (TrimLinePath != null)
            {
                // The trim-line file takes the aligner file's name, so it lines up with its mesh.
                ExportTrimLine(fileName);
            }
            if (ExportRetainer && ModelRetain != null && ModelRetain.VertexCount > 0)
            {
                var fileRetainName = Path.Combine(_exportPath, RetainerFileName + "." + format);
                writeResult = StandardMeshWriter.WriteMesh(fileRetainName, ModelRetain, writeOptions);
                if (writeResult.code != IOCode.Ok) throw new IOException(writeResult.message);
            }
        }

        /// <summary>
        /// Writes one line per point: x, y, z, then the unit normal, then the section, rounded to 6
        /// decimals. Numbers are written with the invariant culture.
        /// </summary>
        internal void ExportTrimLine(string fileName)
        {
            // The name is the mesh file without its extension, so Upper_Aligner_5.stl gives
            // Trimline/Upper_Aligner_5.pts.
            var acFileName = Path.GetFileNameWithoutExtension(fileName);
            // The folder is created here as well, because the fallback in Export sets this path
            // without creating it.
            Directory.CreateDirectory(_exportTrimLinePath);
            var pathFile = Path.Combine(_exportTrimLinePath, acFileName + ".pts");
            using (var file = new StreamWriter(pathFile))
            {
                foreach (var point in TrimLinePath)
                {
                    var pVF = new Point3D(point.Point3D.x, point.Point3D.y, point.Point3D.z);
                    // The normal comes from two points instead of from transforming the vector
                    // directly. The offset point is the point minus the stored vector, both points
                    // go through the transform, and their difference is the transformed direction
                    // with no translation in it. With an identity transform, point (1,0,0) and
                    // vector (0,0,2) give offset (1,0,-2) and normal (0,0,-1), which points
                    // against the stored vector. Every point needs its Vector3D set, since Value
                    // on an empty nullable throws.
                    var pOF = pVF - new Vector3D(point.Vector3D.Value.x, point.Vector3D.Value.y,
                        point.Vector3D.Value.z);
                    pVF = Transform3D1.Transform(pVF);
                    pOF = Transform3D1.Transform(pOF);
                    var v_normF = new Vector3D(pOF.X - pVF.X, pOF.Y - pVF.Y, pOF.Z - pVF.Z);
                    v_normF.Normalize();
                    // Section is written as it stands, after the six rounded numbers.
                    file.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6}", Math.Round(pVF.X, 6), Math.Round(pVF.Y, 6), Math.Round(pVF.Z, 6), Math.Round(v_normF.X, 6), Math.Round(v_normF.Y, 6), Math.Round(v_normF.Z, 6), point.Section));
                }
            }
            // This pair of files goes to the AlignExport folder, not Trimline: the first holds the
            // points and the second holds each point moved one unit along its normal.
            if (_exportXYZPoints)
            {
                var pathFileXYZ = Path.Combine(_exportPath, acFileName + ".xyz");
                var pathFileXYZNormal = Path.Combine(_exportPath, acFileName + "-v_norm.xyz");
                using (var file = new StreamWriter(pathFileXYZ))
                using (var file2 = new StreamWriter(pathFileXYZNormal))
                {
                    foreach (var point in TrimLinePath)
                    {
                        var pV = new Point3D(point.Point3D.x, point.Point3D.y, point.Point3D.z);
                        var pO = pV - new Vector3D(point.Vector3D.Value.x, point.Vector3D.Value.y,
                            point.Vector3D.Value.z);
                        pV = Transform3D1.Transform(pV);
                        pO = Transform3D1.Transform(pO);
                        var v_norm = new Vector3D(pO.X - pV.X, pO.Y - pV.Y, pO.Z - pV.Z);
                        v_norm.Normalize();
                        // These lines use spaces and the current culture, unlike the
                        // comma-separated invariant-culture .pts lines.
                        file.WriteLine(string.Format("{0} {1} {2}", Math.Round(pV.X, 6), Math.Round(pV.Y, 6), Math.Round(pV.Z, 6)));
                        file2.WriteLine(string.Format("{0} {1} {2}", Math.Round(pV.X + v_norm.X, 6),
                            Math.Round(pV.Y + v_norm.Y, 6), Math.Round(pV.Z + v_norm.Z, 6)));
                    }
                }
            }
        }
    }
}
