/*
 * Builds an axis-aligned box around a tooth from a Rect3D and names its eight corners as distal or
 * mesial, occlusal or gingival, and front or back, using the tooth's quadrant. It also puts a
 * small gold sphere at every corner so the box can be displayed. UpdateBox is the only method that
 * sets the corner properties, Rect, Tooth and ModelVisual3Ds. Until it runs, the corners are
 * (0,0,0) and ModelVisual3Ds is null. The four Center properties are recomputed from the current
 * corners on every read, so they change as soon as UpdateBox reassigns those corners.
 */
namespace DalreMex.Modeling
{
    using System.Windows;
    using System.Windows.Media.Media3D;

    using Extensions;

    using HelixToolkit.Wpf;

    public class ToothBox
    {
        public ToothGalronexVisual3D Tooth { get; set; }
        /// <summary>
        /// Which rect corner each of these receives depends on the quadrant branch in UpdateBox.
        /// </summary>
        public Point3D DistalOcclussal { get; set; }
        public Point3D BackDistalOcclussal { get; set; }
        public Point3D BackDistalGingival { get; set; }
        public Point3D DistalGingival { get; set; }
        public Point3D MesialOcclussal { get; set; }
        public Point3D BackMesialOcclussal { get; set; }
        public Point3D BackMesialGingival { get; set; }
        public Point3D MesialGingival { get; set; }
        
        /// <summary>
        /// These are midpoints of corner pairs: the front occlusal edge, the back occlusal edge,
        /// the distal front edge and the mesial front edge. With the Right mapping, CenterOcclussal
        /// lies between a and e, on the rect's minimum-X, minimum-Y edge.
        /// </summary>
        public Point3D CenterOcclussal => DistalOcclussal.GetMidPoint3D(MesialOcclussal);
        public Point3D BackCenterOcclussal => BackDistalOcclussal.GetMidPoint3D(BackMesialOcclussal);
        public Point3D CenterDistal => DistalOcclussal.GetMidPoint3D(DistalGingival);
        public Point3D CenterMesial => MesialOcclussal.GetMidPoint3D(MesialGingival);

        /// <summary>
        /// UpdateBox replaces this with a new container on each call, so anyone holding the
        /// previous one keeps the old spheres. ToothBoxGalronexVisual re-adds it after every
        /// update.
        /// </summary>
        public ModelVisual3D ModelVisual3Ds { get; set; }

        public void UpdateBox(ToothGalronexVisual3D tooth, Rect3D rect, Transform3D transform)
        {
           
            Rect = rect;
            ModelVisual3Ds = new ModelVisual3D();
            Tooth = tooth;
            // a to h are the rect's eight corners. a is Location (minimum X, Y and Z), and b, c
            // and d complete the minimum-Z face at +X, +X+Y and +Y. e to h repeat that face at
            // Location.Z + SizeZ. For example, Location (0,0,0) with size (2,3,4) gives c =
            // (2,3,0) and g = (2,3,4). Point3D is a struct, so each copy of Location can be edited
            // without touching rect.
            Point3D a = rect.Location;
            Point3D b = rect.Location;
            b.X = b.X + rect.SizeX;
            Point3D c = rect.Location;
            c.X = c.X + rect.SizeX;
            c.Y = c.Y + rect.SizeY;
            Point3D d = rect.Location;
            d.Y = d.Y + rect.SizeY;
            Point3D e = rect.Location;
            e.Z = e.Z + rect.SizeZ;
            Point3D f = rect.Location;
            f.Z = f.Z + rect.SizeZ;
            f.X = f.X + rect.SizeX;
            Point3D g = rect.Location;
            g.Z = g.Z + rect.SizeZ;
            g.X = g.X + rect.SizeX;
            g.Y = g.Y + rect.SizeY;
            Point3D h = rect.Location;
            h.Z = h.Z + rect.SizeZ;
            h.Y = h.Y + rect.SizeY;
            // In the Right quadrant, distal is at minimum Z and mesial at maximum Z, occlusal at
            // minimum Y and gingival at maximum Y, and the front face is at minimum X with the
            // back at maximum X.
            if (tooth.ToothQuadrant == Quadrant.Right)
            {
                this.DistalOcclussal = a;
                this.DistalGingival = d;
                this.MesialOcclussal = e;
                this.MesialGingival = h;
                this.BackMesialOcclussal = f;
                this.BackDistalOcclussal = b;
                this.BackDistalGingival = c;
                this.BackMesialGingival = g;
            }

            // The Left quadrant keeps the distal/mesial and occlusal/gingival axes but swaps front
            // and back, so its front face is at maximum X. For any other quadrant value neither
            // branch runs, and the corners keep what they held before.
            if (tooth.ToothQuadrant == Quadrant.Left)
            {
                this.DistalOcclussal = b;
                this.DistalGingival = c;
                this.MesialOcclussal = f;
                this.MesialGingival =  g;
                this.BackMesialOcclussal = e;
                this.BackDistalOcclussal = a;
                this.BackDistalGingival = d;
                this.BackMesialGingival = h;
            }

            // Each corner gets one gold sphere of radius 0.1 (20 by 10 divisions) in its own
            // ModelVisual3D. Names A to D mark the minimum-Z face and A1 to D1 the maximum-Z face,
            // so the names follow the raw corners rather than the quadrant labels.
            MeshBuilder builder = new MeshBuilder();
            builder.AddEllipsoid(a, 0.1, 0.1, 0.1, 20, 10);
            var visual3d = builder.ToModelVisual3D(Materials.Gold);
            AttachedProperties.SetName(visual3d, "A");
            this.ModelVisual3Ds.Children.Add(visual3d);

            MeshBuilder builder2 = new MeshBuilder(); 
            builder2.AddEllipsoid(b, 0.1, 0.1, 0.1, 20, 10);
            visual3d = builder2.ToModelVisual3D(Materials.Gold);
            AttachedProperties.SetName(visual3d, "B");
            this.ModelVisual3Ds.Children.Add(visual3d);

            MeshBuilder builder3 = new MeshBuilder();
            builder3.AddEllipsoid(c, 0.1, 0.1, 0.1, 20, 10);
            visual3d = builder3.ToModelVisual3D(Materials.Gold);
            AttachedProperties.SetName(visual3d, "C");
            this.ModelVisual3Ds.Children.Add(visual3d);


            var builder4 = new MeshBuilder();
            builder4.AddEllipsoid(d, 0.1, 0.1, 0.1, 20, 10);
            visual3d = builder4.ToModelVisual3D(Materials.Gold);
            AttachedProperties.SetName(visual3d, "D");
            this.ModelVisual3Ds.Children.Add(visual3d);
            
            var builder5 = new MeshBuilder();
            builder5.AddEllipsoid(e, 0.1, 0.1, 0.1, 20, 10);
            visual3d = builder5.ToModelVisual3D(Materials.Gold);
            AttachedProperties.SetName(visual3d, "A1");
            this.ModelVisual3Ds.Children.Add(visual3d);

            MeshBuilder builder6 = new MeshBuilder();
            builder6.AddEllipsoid(f, 0.1, 0.1, 0.1, 20, 10);
            visual3d = builder6.ToModelVisual3D(Materials.Gold);
            AttachedProperties.SetName(visual3d, "B1");
            this.ModelVisual3Ds.Children.Add(visual3d);

            MeshBuilder builder7 = new MeshBuilder();
            builder7.AddEllipsoid(g, 0.1, 0.1, 0.1, 20, 10);
            visual3d = builder7.ToModelVisual3D(Materials.Gold);
            AttachedProperties.SetName(visual3d, "C1");
            this.ModelVisual3Ds.Children.Add(visual3d);


            var builder8 = new MeshBuilder();
            builder8.AddEllipsoid(h, 0.1, 0.1, 0.1, 20, 10);
            visual3d = builder8.ToModelVisual3D(Materials.Gold);
            AttachedProperties.SetName(visual3d, "D1");
            this.ModelVisual3Ds.Children.Add(visual3d);
        }

        /// <summary>
        /// UpdateBox sets this first, to the rect the corners were taken from.
        /// </summary>
        public Rect3D Rect { get; set; }
    }
}
