// Methods from another version of the program, kept for reference, out of the build. The project file leaves it out (NotYetBuilt).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Media.Media3D;
using DalreMex.Modeling;
using GarroLix.Modeling;
using HelixToolkit.Wpf;
using Newtonsoft.Json;

namespace DalreMex
{
    public partial class MainViewModel
    {
        public HelixViewport3D CommonModel { get; set; }

        public void InitMain()
        {
            // Clearing first keeps repeated calls from adding the same children twice. Only models
            // in section 0 feed the upper view.
            UpperModel.Models.Childrens.Clear();
            UpperModel.Models.Childrens.AddRange(UpperArch.Select(p => p.TheModel).Where(p => p.Section == 0).SelectMany(p => p.Models.Childrens));

            // Same rule as the upper arch: cleared first, and only section 0 models are taken.
            LowerModel.Models.Childrens.Clear();
            LowerModel.Models.Childrens.AddRange(LowerArch.Select(p => p.TheModel).Where(p => p.Section == 0).SelectMany(p => p.Models.Childrens));

            // A new viewport on every call means items from an earlier call are not carried into the
            // view.
            CommonModel = new HelixViewport3D();

            // The camera sits at (0, 30, -30) and looks along (0, -30, 80), so it points down
            // toward the arches from above.
            CommonModel.Camera.LookDirection = new Vector3D(0, -30, 80);
            CommonModel.Camera.Position = new Point3D(0, 30, -30);

            CommonModel.Items.Add(UpperModel);
            CommonModel.Items.Add(LowerModel);
            CommonModel.Items.Add(MiddleLineModel);

            // This has to run after the upper and lower children are filled, because the records
            // are built from those children.
            Initialize();

            RaisePropertyChanged(nameof(CommonModel));
        }
        public void Initialize()
        {
            // An existing list is emptied in place rather than replaced, and a new one is made
            // only when there is none.
            ALBs?.Clear();

            if (ALBs == null)
                ALBs = new List<AlbFile>();

            // An existing camera state is kept, so calling this again does not reset the camera.
            if (CameraState == null)
                CameraState = new CameraState();

            // There is one record per child, upper before lower. A tooth links to its bracket, a
            // bracket to its tooth and a jig to its bracket. Anything else gets null.
            var t = UpperModel.Models.Childrens.Concat(LowerModel.Models.Childrens).Select(p => new AlbFile
            {
                ParentTheModel = p.ParentTheModel,
                Index = p.Index,
                ObjectId = p.ObjectId,
                ObjectName = p.ObjectName,
                Contour = p is BaseArcadVisual3D arcadVisual3D ? arcadVisual3D.Contour : null,
                CatalogId = p is BracketArcadVisual3D arcad3DVisual ? arcad3DVisual.CatalogId : null,
                MyObject = p is ToothArcadVisual3D tooth && tooth.MyBracket != null ? tooth.MyBracket.ObjectId : p is BracketArcadVisual3D bracket && bracket.MyTooth != null ? bracket.MyTooth.ObjectId : p is JigArcadVisual3D jig && jig.MyBracket != null ? jig.MyBracket.ObjectId : null,
                Geometry = new MainWindow.GalronexGeometry { Normals = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Normals, Positions = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions, Triangles = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().TriangleIndices, TextureCoordinates = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().TextureCoordinates },
            }).ToList();
        }

        /// <summary>
        /// async void: callers cannot await or observe failures, so every error after the request
        /// is handled here.
        /// </summary>
        public async void LoadToothAxisFromCloudAsync()
        {
            var GalronexApiBaseAddress = DalreMex.Properties.Settings.Default.GalronexApiBaseAddress;
            var client = new GarroTor.GalronexApiHttpClient(GalronexApiBaseAddress);
            DownloadingStatus = "Loading Setup.";
            mainWindow.StatusTb.Text = DownloadingStatus;

            // The request sits outside the try, so a failure to connect is not caught by the
            // handler below.
            var response = await client.GetAsync($"/api/BigData/DynamicBigData?tablename={"ToothAxis"}&uniqueid={mainWindow.caseid}");
            try
            {
                response.EnsureSuccessStatusCode();
                string content = await response.Content.ReadAsStringAsync();
                List<ToothAxisData> toothAxisData;
                try
                {
                    toothAxisData = JsonConvert.DeserializeObject<List<ToothAxisData>>(content);
                }
                catch (Exception ex)
                {
                    // Fallback parser for content Json.NET rejects; if it also fails, the outer
                    // handler shows the error.
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<ToothAxisData>));
                    MemoryStream stream1 = new MemoryStream(System.Text.UTF8Encoding.Default.GetBytes(content));
                    toothAxisData = (List<ToothAxisData>)ser.ReadObject(stream1);
                }


                mainWindow.Dispatcher.Invoke(new Action(() =>
            {
                // Entries without a name are skipped; names with no matching setup tooth are
                // ignored, and a duplicate name overwrites the earlier axis.
                foreach (var axis in toothAxisData.Where(p=>p.Name!=null))
                {
                    var found = CurrentSetup.Teeth.SetupTeeth.Where(p => p.Name == axis.Name).FirstOrDefault();
                    if (found != null)
                    {
                        found.ToothAxis = axis;
                    }
                }
            }));
            }
            catch (Exception ex)
            {
                DownloadingStatus = mainWindow.FindResource("Ready").ToString();
                mainWindow.StatusTb.Text = DownloadingStatus;
                // A missing axis record (404) is expected and shown to no one.
                if (!ex.Message.Contains("404"))
                    MessageBox.Show(ex.Message);
            }

        }
    }
}
