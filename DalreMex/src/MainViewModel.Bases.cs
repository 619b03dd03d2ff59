using System.Linq;
using System.Windows;
using System.Windows.Media;
using DalreMex.Extensions;
using DalreMex.Modeling;
using g3;
using GarroLix.Tools;
using HelixToolkit.Wpf;

namespace DalreMex
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Brings the gum bases up to date. rebuildModel remakes each base mesh from the original with the currently extracted
        /// teeth filled (needed when the set of extracted teeth changed) and recomputes the gum points and texture; showTrimline
        /// recomputes the trimline candidates as well. The visuals are then refreshed.
        /// </summary>
        public void UpdateBaseVisualsAndData(bool rebuildModel = false, bool ShowTrimline = false)
        {
            if (MainModelManager == null)
                return;
            var arches = MainModelManager.Bases.Select(p => p.Value.Arch).Distinct().ToList();
            if (rebuildModel)
            {
                MainModelManager.UpdateModifiedModel();
                foreach (var arch in arches)
                {
                    MainModelManager.ReComputeGumPoints(arch, false);
                    MainModelManager.CalcTexturesCoords(arch, false);
                }
                foreach (var b in AllVisuals.OfType<BaseGalronexVisual3D>().ToList())
                    b.UpdateGumData(b.ParentTheModel.Arch);
            }
            if (ShowTrimline)
            {
                foreach (var arch in arches)
                {
                    FillingTrimlineCandidate(arch);
                    MovingTrimline(arch);
                }
            }
            RefreshBaseVisuals();
        }

        /// <summary>The case's download folder, %TEMP%\AViewer\&lt;case&gt;, where its model files are unpacked.</summary>
        public string CaseFolder => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AViewer", mainWindow.caseid.ToString());

        /// <summary>A bracket-axis file: the JSON list of bracket positions, as the BracketPositions API returns it.</summary>
        public static async System.Threading.Tasks.Task<System.Collections.Generic.List<BracketPositionData>> ParseBracketsAsync(string path)
        {
            if (!System.IO.File.Exists(path))
                return null;
            using (var reader = new System.IO.StreamReader(path))
                return Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<BracketPositionData>>(await reader.ReadToEndAsync());
        }

        /// <summary>
        /// Adds a model built in code (TheModelBuilder) to the case's file list, so its visuals count among AllVisuals, and
        /// shows them.
        /// </summary>
        public void AddGalronexVisual(TheModel theModel)
        {
            if (!FileList.Models.Contains(theModel))
                FileList.Models.Add(theModel);
            foreach (var visual in theModel.Models.Childrens.Select(p => p.Visual3D).Where(p => p != null))
                visual.Show();
        }

        /// <summary>A case without bases: its files are loaded as plain models (STL or viewer files) and shown.</summary>
        public async System.Threading.Tasks.Task ModelSTL()
        {
            // Invoke runs at once on the window's thread, where LoadFromCloudAsync waits for this task.
            mainWindow.Dispatcher.Invoke(() =>
            {
                LoadAllModels();
                Update();
            });
        }

        /// <summary>The root that belongs to a temporary root: same arch and index.</summary>
        public RootGalronexVisual3D GetMyRoot(TemporaryRootGalronexVisual3D root)
        {
            return AllVisuals.OfType<RootGalronexVisual3D>()
                .FirstOrDefault(p => p.ParentTheModel.Arch == root.ParentTheModel.Arch && p.Index == root.Index);
        }

        /// <summary>Puts each base visual on its base's current mesh (the cut one when the base was cut) and texture.</summary>
        public void RefreshBaseVisuals()
        {
            if (MainModelManager == null)
                return;
            foreach (var visual in AllVisuals.OfType<BaseGalronexVisual3D>().ToList())
            {
                var arch = visual.ParentTheModel.Arch;
                var b = MainModelManager.GetBase(arch);
                if (b == null)
                    continue;
                var mesh = (DMesh3)(b.CuttedModel ?? b.ModifiedModel);
                visual.Content.ToGeometryModel3D().Geometry = mesh.DMesh3ToGeometry3D();
                var textures = new PointCollection();
                MainModelManager.getTextures(arch).ForEach(p => textures.Add(new Point(p.x, p.y)));
                visual.ToMeshGeometry3D().TextureCoordinates = textures;
                visual.Show();
            }
        }
    }
}
