using DalreMex.ALB;
using DalreMex.Aligners;
using DalreMex.AlignerTemplates;
using DalreMex.Fonts;
using DalreMex.Helpers;
using DalreMex.Modeling;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using GarroLix.Tools;
using GarroLix.Modeling;
using System.Windows.Media;
using System.Security.Cryptography;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Dynamic;
using System.Windows.Documents;
using DalreMex.Extensions;
using DalreMex.Bracket;
using g3;
using System.Threading;
using System.Drawing.Imaging;
using System.Drawing;
using Point = System.Windows.Point;
using System.Printing;
using System.Windows.Xps;
using System.Windows.Documents.Serialization;
using System.Windows.Xps.Serialization;
using HelixToolkit.Geometry;
using GarroLix;
using Control = System.Windows.Controls.Control;
using Image = System.Windows.Controls.Image;
using Page = System.Windows.Controls.Page;
using GarroTor;
using System.Timers;
using Timer = System.Timers.Timer;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        public void InitMain()
        {
            // Clearing first keeps repeated calls from adding the same children twice. Only models
            // in section 0 feed the upper view.
            UpperModel.Models.Childrens.Clear();
            UpperModel.Models.Childrens.AddRange(UpperArch.Select(p => p.TheModel).Where(p => p.Section == 0).SelectMany(p => p.Models.Childrens));

            // Same rule as the upper arch: cleared first, and only section 0 models are taken.
            LowerModel.Models.Childrens.Clear();
            LowerModel.Models.Childrens.AddRange(LowerArch.Select(p => p.TheModel).Where(p => p.Section == 0).SelectMany(p => p.Models.Childrens));

            // A new helper on every call means items from an earlier call are not carried into the
            // view.
            CommonModel = new Viewport3DHelper();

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
                Geometry = new MainWindow.ArcadGeometry { Normals = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Normals, Positions = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions, Triangles = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().TriangleIndices, TextureCoordinates = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().TextureCoordinates },
            }).ToList();
        }
        public void RaisePropertyChanged(string text)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(text));
        }
    }
}
