/*
 * A printable model visual shown only when the view model's print flag is on; CutBase trims its
 * mesh at a horizontal plane.
 */
using DalreMex.Extensions;
using GarroTor;
using GarroLix.Tools;
using HelixToolkit.Wpf;
using System.Windows.Media.Media3D;
using static DalreMex.Extensions.Extensions;

namespace DalreMex.Modeling
{
    public class PrintGalronexVisual3D : GalronexVisual3D
    {
        public PrintGalronexVisual3D(int index, TheModel parentTheModel, GalronexViewPort galronexViewPort, System.Windows.Media.Media3D.Model3D content)
            : base(index, parentTheModel, galronexViewPort, content)
        {
        }
        public override bool ShouldBeOnScreen => base.ShouldBeOnScreen && MainViewModel.ShowPrintModel;
        public void CutBase(Point3D? cutPoint)
        {
            // cutPoint must have a value; Value throws on a null nullable.
            Point3D point3D = cutPoint.Value;
            // The plane normal points down (-Y) for lower arches and up (+Y) for the upper arch.
            var normal = new Vector3D(0, -1, 0);
            if(ParentTheModel.Arch == Arches.Upper)
            {
                normal = new Vector3D(0, 1, 0);
            }
            // The cut mesh, the full mesh and the plane go to MeshPlaneCut, and the returned mesh
            // replaces the content geometry.
            var mesh = GarroTors.MeshPlaneCut(Geometry.ToMeshGeometry3D().Cut(point3D, normal), Geometry.ToMeshGeometry3D(), new Plane3D(point3D, normal));
            Content.ToGeometryModel3D().Geometry = mesh;
        }
    }
}
