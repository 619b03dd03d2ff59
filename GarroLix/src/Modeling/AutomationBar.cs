/*
 * Loads one fixture mesh from the Library folder under the application base directory into the
 * inherited Model field, with one loader per fixture kind. Every loader follows the same steps. It
 * builds the file path, and some loaders choose among variant files by a number argument. It
 * returns with nothing changed if that file is absent. Otherwise it sets _isDraraFen, reads the
 * STL into a new DMesh3Splitteable, colors it orange and computes vertex normals. AttachQrCode
 * later reads the flag left by the last successful loader and needs Model already set, normally by
 * one of these loaders.
 */
using System;
using System.IO;
using GarroLix.Common;
using GarroLix.Extensions;
using g3;

namespace GarroLix.Modeling
{
    /// <summary>
    /// Loads one fixture mesh at a time into Model from the Library folder under the application
    /// base directory; each loader replaces Model and sets _isDraraFen for that fixture.
    /// </summary>
    public class AutomationBar : ModelCommon
    {
        /// <summary>
        /// Set to true by the first four loaders (DraraFen, standard, ParaSolid-as-standard and
        /// JalvoLor) and to false by all the others. AttachQrCode reads it to choose a fixed target
        /// height of 8 instead of the loaded bar's own height. It stays false until a loader sets
        /// it.
        /// </summary>
        private bool _isDraraFen;

        /// <summary>
        /// Each loader below returns silently when its file is missing, leaving Model and
        /// _isDraraFen as they were.
        /// </summary>
        public void LoadDraraFenBar()
        {
            // Paths are resolved from the application base directory, not the current working
            // directory, so the lookup does not depend on how the process was started.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var automationPath = Path.Combine(baseDir, "Library", "Gebiss_Requirements_Steg_04_Mod_180.stl");
            if (!File.Exists(automationPath))
                return;

            _isDraraFen = true;
            // The mesh read by g3's StandardMeshReader is wrapped in a new DMesh3Splitteable that
            // replaces whatever Model held before, so a previously loaded fixture is dropped.
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            // Vertex colors are switched on with orange as the starting color, and the loop below
            // then assigns orange per vertex, so the fixture renders in a single color.
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            // Normals are computed after the geometry and colors are in place; g3's QuickCompute
            // stores per-vertex normals on the mesh for shading.
            MeshNormals.QuickCompute(Model);
        }

        public void LoadStandardBar(bool isStar = false)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var automationPath = Path.Combine(baseDir, "Library", "standard_bar.stl");
            // isStar defaults to false, which loads the plain standard bar; passing true swaps in
            // the file for the star variant before the existence check.
            if(isStar)
                automationPath = Path.Combine(baseDir, "Library", "standard_bar_for_star.stl");
            if (!File.Exists(automationPath))
                return;

            // The standard bar shares the fixed QR height of 8 with the DraraFen bar.
            _isDraraFen = true;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }

        public void LoadParaSolidAsStandardBar()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var automationPath = Path.Combine(baseDir, "Library", "LAC BAR.STL");
            if (!File.Exists(automationPath))
                return;

            // This loader reads a different file but keeps the standard bar's flag, so
            // AttachQrCode treats it like a standard bar.
            _isDraraFen = true;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }

        //Load JalvoLor Bar
        public void LoadJalvoLorBar()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var automationPath = Path.Combine(baseDir, "Library", "Interface_V18.1.STL");
            if (!File.Exists(automationPath))
                return;

            // The JalvoLor bar also takes the fixed QR height.
            _isDraraFen = true;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }

        public void LoadCandidBar()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var automationPath = Path.Combine(baseDir, "Library", "Candid Positive X 3SEP2020.stl");
            if (!File.Exists(automationPath))
                return;

            // From this loader onward the flag is cleared, so AttachQrCode matches the QR mesh to
            // the height of the loaded bar instead of 8.
            _isDraraFen = false;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }
        public void LoadMaxFlexBar()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var automationPath = Path.Combine(baseDir, "Library", "MaxFlex_base_V4_Fixture.stl");
            if (!File.Exists(automationPath))
                return;

            _isDraraFen = false;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }
        public void Load5XMBar()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var automationPath = Path.Combine(baseDir, "Library", "5XM_fixture_base_cleaned.stl");

            if (!File.Exists(automationPath))
                return;

            _isDraraFen = false;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }

        /// <summary>
        /// version 41 selects the 4.1 mm mount and 42 the 4.2 mm mount. 40 and any other value,
        /// such as 43 or 0, fall to the default 4.0 mm file.
        /// </summary>
        public void LoadOrthoAutomationBar(int version = 40)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string automationPath;
            switch (version)
            {
                case 41:
                    automationPath = Path.Combine(baseDir, "Library", "ORTHO-AUTOMATION MOUNT 4.1mm_add_V4.stl");
                    break;
                case 42:
                    automationPath = Path.Combine(baseDir, "Library", "ORTHO-AUTOMATION MOUNT 4.2mm_add_V4.stl");
                    break;
                default:
                    automationPath = Path.Combine(baseDir, "Library", "ORTHO-AUTOMATION MOUNT 4.0mm_add_V4.stl");
                    break;
            }

            if (!File.Exists(automationPath))
                return;

            _isDraraFen = false;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }

        public void LoadAlrovanAlignersBar(int version = 40)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var automationPath = Path.Combine(baseDir, "Library", "Clear_Aligner-Locator_Tab-REV04.STL");

            if (!File.Exists(automationPath))
                return;

            _isDraraFen = false;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }
        public void LoadParaSolidBar(int version = 40)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var automationPath = Path.Combine(baseDir, "Library", "Fixture-rotating-hook-pin-X01-PARASOLID-AD230501.stl");

            if (!File.Exists(automationPath))
                return;

            _isDraraFen = false;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }
        public void LoadLanreNorAlignersBar()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var automationPath = Path.Combine(baseDir, "Library", "OCR Locator.stl");

            if (!File.Exists(automationPath))
                return;

            _isDraraFen = false;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }

        /// <summary>
        /// fixture_number 1, 2 and 3 select the larga, stretta and junior files. 0 and any other
        /// value, negative numbers included, load the standard file.
        /// </summary>
        public void LoadWelteraAlignersBar(int fixture_number = 0)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string automationPath;
            switch (fixture_number)
            {
                case 1:
                    automationPath = Path.Combine(baseDir, "Library", "fixture_V9_larga.stl");
                    break;
                case 2:
                    automationPath = Path.Combine(baseDir, "Library", "fixture_V9_stretta.stl");
                    break;
                case 3:
                    automationPath = Path.Combine(baseDir, "Library", "fixture_V9_junior.stl");
                    break;
                default:
                    automationPath = Path.Combine(baseDir, "Library", "fixture_V9_standard.stl");
                    break;
            }

            if (!File.Exists(automationPath))
                return;

            _isDraraFen = false;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }

        /// <summary>
        /// The numbers are shifted by one against the file names: 1 loads Positive_2, 2 loads
        /// Positive_3 and 3 loads Positive_4, while 0 or any other value loads Positive_1.
        /// </summary>
        public void LoadNewRenlatroAlignersBar(int fixture_number = 0)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string automationPath;
            switch (fixture_number)
            {
                case 1:
                    automationPath = Path.Combine(baseDir, "Library", "Renlatro_Positive_2.stl");
                    break;
                case 2:
                    automationPath = Path.Combine(baseDir, "Library", "Renlatro_Positive_3.stl");
                    break;
                case 3:
                    automationPath = Path.Combine(baseDir, "Library", "Renlatro_Positive_4.stl");
                    break;
                default:
                    automationPath = Path.Combine(baseDir, "Library", "Renlatro_Positive_1.stl");
                    break;
            }

            if (!File.Exists(automationPath))
                return;

            _isDraraFen = false;
            Model = new DMesh3Splitteable(StandardMeshReader.ReadMesh(automationPath), true);
            Model.EnableVertexColors(Colors.Orange);
            for (var i = 1; i < Model.VertexCount; ++i)
            {
                Model.SetVertexColor(i, Colors.Orange);
            }

            MeshNormals.QuickCompute(Model);
        }

        /// <summary>
        /// Computes the factor that would scale the QR mesh to the target height. Example with
        /// _isDraraFen clear: a bar 12 high and a QR mesh 3 high give 12 / 3 = 4. Model must
        /// already be set, and a QR mesh of zero height makes the double division yield infinity or
        /// NaN.
        /// </summary>
        public void AttachQrCode(DMesh3 qrMesh)
        {
            // CachedBounds is g3's axis-aligned bounding box of the mesh, cached until the mesh
            // changes.
            var originalBounds = qrMesh.CachedBounds;
            var currentBounds = Model.CachedBounds;
            // Example: with _isDraraFen set and a QR mesh 2 high, the ratio is 8 / 2 = 4.
            var expectedHeight = _isDraraFen ? 8 : currentBounds.Height;
            var heightRatio = expectedHeight / originalBounds.Height;
        }
    }
}
