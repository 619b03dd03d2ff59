/*
 * Stripper holds the box visual between two teeth together with its manipulator, and ChangeBoxSize
 * rebuilds that mesh at a new length while keeping its placement. StripperData stores the same
 * values in plain form, with the transform as a Matrix3D and the teeth as strings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Modeling.Draw_Elements;
using DalreMex.Tools;
using HelixToolkit.Wpf;

namespace DalreMex.Aligners
{
    public class Stripper
    {
        public ModelVisual3D Visual3D { get; set; }
        public CombinedManipulator CombinedManipulator { get; set; }
        public double Size { get; set; }
        public Point3D Center { get; set; }
        public int Section { get; set; }
        public Visual3DCollection ParentVisual { get; set; }
        public ToothGalronexVisual3D Tooth1 { get; set; }
        public ToothGalronexVisual3D Tooth2 { get; set; }
        public StripperIndicatorVsiVisual StripperIndicator { get; set; }

        public void ChangeBoxSize(double newSize)
        {
            // The old transform is captured before the visual is replaced, so the new mesh keeps
            // the same placement.
            var t = Visual3D.Transform;

            var meshOnBuilder = new MeshBuilder();
            // The ends lie newSize/2 on either side of Center along X, so a size of 4 spans X−2 to
            // X+2 as a solid pipe of diameter 8.
            var point1 = new Point3D(Center.X + newSize / 2, Center.Y, Center.Z);
            var point2 = new Point3D(Center.X - newSize / 2, Center.Y, Center.Z);
            meshOnBuilder.AddPipe(point1, point2, 0, 8, 60);

            Size = newSize;

            if(ParentVisual.Contains(Visual3D))
                ParentVisual.Remove(Visual3D);

            var newViusal = meshOnBuilder.ToModelVisual3D(HelixToolkit.Wpf.MaterialHelper.CreateMaterial(Colors.CornflowerBlue, 0.5));
            newViusal.Transform = t;
            // The manipulator is bound to the new visual, and its TargetTransform is set
            // explicitly to the carried-over transform.
            CombinedManipulator.Bind(newViusal);
            CombinedManipulator.TargetTransform = newViusal.Transform;
            ParentVisual.Add(newViusal);
            Visual3D = newViusal;

            var w = ((MainWindow)Application.Current.MainWindow);
            // Invariant culture keeps the period as the decimal separator in the status text.
            w.StatusTb.Text = newSize.ToString(CultureInfo.InvariantCulture);
        }

       
    }

    public class StripperData
    {
        public Matrix3D Transformation { get; set; }
        public Point3D Center { get; set; }
        public double Size { get; set; }
        public string Tooth1 { get; set; }
        public string Tooth2 { get; set; }
        public int Section { get; set; }
    }
}
