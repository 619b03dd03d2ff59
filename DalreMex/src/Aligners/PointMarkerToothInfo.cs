/*
 * Creates a pair of small blue spheres (radius 0.5) on a tooth, a base point and a directional
 * point, as measurement markers. One constructor derives both points from the tooth's centre and
 * projects them onto its surface, and the other takes the two points as given. Both attach the
 * markers to the first base model of the tooth's arch and show them at once.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using DalreMex.Modeling;
using GarroLix.Tools;
using GarroTor;
using g3;
using HelixToolkit.Wpf;

namespace DalreMex.Aligners
{
    public class PointMarkerToothInfo
    {
        public ToothMeasurementMarkerVsiVisual BasePoint { get; set; }
        public ToothMeasurementMarkerVsiVisual DirectionalPoint { get; set; }

        public PointMarkerToothInfo(GalronexViewPort galronexViewPort, ToothGalronexVisual3D tooth)
        {
            // The centre is lifted 25 units along Y for the upper arch and lowered 25 for the
            // lower, e.g. Y = 3 becomes 28 or -22.
            var center = tooth.OriginalCenter;
            
            center = tooth.ParentTheModel.Arch == Arches.Upper ? new Point3D(center.X, center.Y + 25, center.Z) :
                    new Point3D(center.X, center.Y - 25, center.Z);
            // The two markers sit on either side of the centre along this GetDistal vector, each
            // offset by 20% of the tooth's Z size, e.g. SizeZ 10 gives 2 units each way.
            var lingual = tooth.AxisToothVisual.GetDistal();
            var position = center + lingual * tooth.GetBounds().SizeZ * 0.2;
            // The ray points back along Y toward the tooth, -Y for upper and +Y for lower,
            // opposite to the 25-unit offset.
            var direction = tooth.ParentTheModel.Arch == Arches.Upper ? -1 * Vector3d.AxisY : Vector3d.AxisY;
            Vector3d computedPoint;
            // Projects the offset start point along the ray onto the tooth mesh with this
            // ObjectId; computedPoint receives the result.
            GarroTors.ComputeReferencePoint(galronexViewPort.MainViewModel.MainModelManager, tooth.ObjectId, position.ToVector3d(), direction, out computedPoint);
            MeshBuilder mb = new MeshBuilder();
            mb.AddEllipsoid(computedPoint.ToPoint3D(), 0.5, 0.5, 0.5);
            var modelVisual3D = mb.ToModelVisual3D(HelixToolkit.Wpf.Materials.Blue);
            // First throws InvalidOperationException if no base belongs to the tooth's arch.
            BasePoint = new ToothMeasurementMarkerVsiVisual(galronexViewPort.MainViewModel.Bases.First(p => p.ParentTheModel.Arch == tooth.ParentTheModel.Arch), galronexViewPort.MainViewModel.mainWindow.ViewPort1, tooth.MyContainer, modelVisual3D.GetGeometryModel3D());
            BasePoint.MyTooth = tooth;
            BasePoint.Color = Colors.Blue;
            BasePoint.UpdateTransform();
            BasePoint.IsHidden = false;
            BasePoint.Show();

            // Same projection from the opposite side of the centre gives the directional point.
            position = center - lingual * tooth.GetBounds().SizeZ * 0.2;
            GarroTors.ComputeReferencePoint(galronexViewPort.MainViewModel.MainModelManager, tooth.ObjectId, position.ToVector3d(), direction, out computedPoint);
            mb = new MeshBuilder();
            mb.AddEllipsoid(computedPoint.ToPoint3D(), 0.5, 0.5, 0.5);
            modelVisual3D = mb.ToModelVisual3D(HelixToolkit.Wpf.Materials.Blue);
            DirectionalPoint = new ToothMeasurementMarkerVsiVisual(galronexViewPort.MainViewModel.Bases.First(p => p.ParentTheModel.Arch == tooth.ParentTheModel.Arch), galronexViewPort.MainViewModel.mainWindow.ViewPort1, tooth.MyContainer, modelVisual3D.GetGeometryModel3D(), Colors.Yellow);
            DirectionalPoint.MyTooth = tooth;
            DirectionalPoint.Color = Colors.Blue;
            DirectionalPoint.UpdateTransform();
            DirectionalPoint.IsHidden = false;
            DirectionalPoint.Show();
        }

        /// <summary>
        /// Unlike the other constructor, the given points are used as they are, with no offset and
        /// no projection onto the surface.
        /// </summary>
        public PointMarkerToothInfo(GalronexViewPort galronexViewPort, ToothGalronexVisual3D tooth, Point3D positionBegin, Point3D positionEnd)
        {
            MeshBuilder mb = new MeshBuilder();
            mb.AddEllipsoid(positionBegin, 0.5, 0.5, 0.5);
            var modelVisual3D = mb.ToModelVisual3D(HelixToolkit.Wpf.Materials.Blue);

            BasePoint = new ToothMeasurementMarkerVsiVisual(galronexViewPort.MainViewModel.Bases.First(p => p.ParentTheModel.Arch == tooth.ParentTheModel.Arch), galronexViewPort.MainViewModel.mainWindow.ViewPort1, tooth.MyContainer, modelVisual3D.GetGeometryModel3D());
            BasePoint.MyTooth = tooth;
            BasePoint.Color = Colors.Blue;
            BasePoint.UpdateTransform();
            BasePoint.IsHidden = false;
            BasePoint.Show();

            mb = new MeshBuilder();
            mb.AddEllipsoid(positionEnd, 0.5, 0.5, 0.5);
            modelVisual3D = mb.ToModelVisual3D(HelixToolkit.Wpf.Materials.Blue);
            DirectionalPoint = new ToothMeasurementMarkerVsiVisual(galronexViewPort.MainViewModel.Bases.First(p => p.ParentTheModel.Arch == tooth.ParentTheModel.Arch), galronexViewPort.MainViewModel.mainWindow.ViewPort1, tooth.MyContainer, modelVisual3D.GetGeometryModel3D(), Colors.Yellow);
            DirectionalPoint.MyTooth = tooth;
            DirectionalPoint.Color = Colors.Blue;
            DirectionalPoint.UpdateTransform();
            DirectionalPoint.IsHidden = false;
            DirectionalPoint.Show();
        }
    }
}
