// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// Mesh visuals: each rebuilds its geometry with MeshBuilder whenever one of its properties changes.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>A visual showing one mesh built from its properties.</summary>
    public abstract class MeshElement3D : ModelVisual3D
    {
        public static readonly DependencyProperty MaterialProperty = DependencyProperty.Register(
            nameof(Material), typeof(Material), typeof(MeshElement3D), new UIPropertyMetadata(Materials.Blue, MaterialChanged));

        /// <summary>
        /// BackMaterial defaults to null in this stub, so back faces are not drawn, whereas Helix's
        /// MeshElement3D defaults it to a light blue material.
        /// </summary>
        public static readonly DependencyProperty BackMaterialProperty = DependencyProperty.Register(
            nameof(BackMaterial), typeof(Material), typeof(MeshElement3D), new UIPropertyMetadata(null, MaterialChanged));

        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
            nameof(Fill), typeof(Brush), typeof(MeshElement3D), new UIPropertyMetadata(null, FillChanged));

        public static readonly DependencyProperty VisibleProperty = DependencyProperty.Register(
            nameof(Visible), typeof(bool), typeof(MeshElement3D), new UIPropertyMetadata(true, GeometryChanged));

        protected MeshElement3D()
        {
            Model = new GeometryModel3D();
            Content = Model;
            UpdateMaterials();
        }

        /// <summary>The model holding the built mesh.</summary>
        protected GeometryModel3D Model { get; }

        public Material Material { get => (Material)GetValue(MaterialProperty); set => SetValue(MaterialProperty, value); }
        public Material BackMaterial { get => (Material)GetValue(BackMaterialProperty); set => SetValue(BackMaterialProperty, value); }
        /// <summary>Setting a brush sets Material to a material of that brush.</summary>
        public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
        /// <summary>When false the mesh is removed (the visual stays in the tree).</summary>
        public bool Visible { get => (bool)GetValue(VisibleProperty); set => SetValue(VisibleProperty, value); }

        /// <summary>Builds the mesh from the current property values.</summary>
        protected abstract MeshGeometry3D Tessellate();

        /// <summary>Rebuilds the mesh now.</summary>
        protected void UpdateModel()
        {
            Model.Geometry = Visible ? Tessellate() : null;
        }

        private void UpdateMaterials()
        {
            Model.Material = Material;
            Model.BackMaterial = BackMaterial;
        }

        protected static void GeometryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((MeshElement3D)d).UpdateModel();

        private static void MaterialChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((MeshElement3D)d).UpdateMaterials();

        private static void FillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (MeshElement3D)d;
            element.Material = e.NewValue is Brush b ? MaterialHelper.CreateMaterial(b) : null;
        }

        protected static DependencyProperty Register<TOwner, TValue>(string name, TValue defaultValue)
        {
            return DependencyProperty.Register(name, typeof(TValue), typeof(TOwner), new UIPropertyMetadata(defaultValue, GeometryChanged));
        }
    }

    public class SphereVisual3D : MeshElement3D
    {
        public static readonly DependencyProperty CenterProperty = Register<SphereVisual3D, Point3D>(nameof(Center), new Point3D());
        public static readonly DependencyProperty RadiusProperty = Register<SphereVisual3D, double>(nameof(Radius), 1.0);

        public SphereVisual3D() { UpdateModel(); }

        public Point3D Center { get => (Point3D)GetValue(CenterProperty); set => SetValue(CenterProperty, value); }
        public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }

        protected override MeshGeometry3D Tessellate()
        {
            var b = new MeshBuilder();
            // The 60 and 30 divisions are fixed in this stub, whereas Helix's SphereVisual3D
            // exposes them as its ThetaDiv and PhiDiv properties.
            b.AddSphere(Center, Radius, 60, 30);
            return b.ToMesh();
        }
    }

    public class ArrowVisual3D : MeshElement3D
    {
        public static readonly DependencyProperty Point1Property = Register<ArrowVisual3D, Point3D>(nameof(Point1), new Point3D());
        public static readonly DependencyProperty Point2Property = Register<ArrowVisual3D, Point3D>(nameof(Point2), new Point3D(0, 0, 10));
        public static readonly DependencyProperty DiameterProperty = Register<ArrowVisual3D, double>(nameof(Diameter), 1.0);

        public ArrowVisual3D() { UpdateModel(); }

        public Point3D Point1 { get => (Point3D)GetValue(Point1Property); set => SetValue(Point1Property, value); }
        public Point3D Point2 { get => (Point3D)GetValue(Point2Property); set => SetValue(Point2Property, value); }
        public double Diameter { get => (double)GetValue(DiameterProperty); set => SetValue(DiameterProperty, value); }

        protected override MeshGeometry3D Tessellate()
        {
            var b = new MeshBuilder();
            // The head length of 3 and the 36 divisions are fixed in this stub, and there are no
            // Origin or Direction properties; Helix's ArrowVisual3D has HeadLength, ThetaDiv,
            // Origin and Direction properties.
            b.AddArrow(Point1, Point2, Diameter, 3, 36);
            return b.ToMesh();
        }
    }

    /// <summary>A cone with a closed base standing on Origin, pointing along Normal.</summary>
    public class TruncatedConeVisual3D : MeshElement3D
    {
        public static readonly DependencyProperty OriginProperty = Register<TruncatedConeVisual3D, Point3D>(nameof(Origin), new Point3D());
        public static readonly DependencyProperty NormalProperty = Register<TruncatedConeVisual3D, Vector3D>(nameof(Normal), new Vector3D(0, 0, 1));
        public static readonly DependencyProperty BaseRadiusProperty = Register<TruncatedConeVisual3D, double>(nameof(BaseRadius), 1.0);
        public static readonly DependencyProperty HeightProperty = Register<TruncatedConeVisual3D, double>(nameof(Height), 2.0);

        public TruncatedConeVisual3D() { UpdateModel(); }

        public Point3D Origin { get => (Point3D)GetValue(OriginProperty); set => SetValue(OriginProperty, value); }
        public Vector3D Normal { get => (Vector3D)GetValue(NormalProperty); set => SetValue(NormalProperty, value); }
        public double BaseRadius { get => (double)GetValue(BaseRadiusProperty); set => SetValue(BaseRadiusProperty, value); }
        public double Height { get => (double)GetValue(HeightProperty); set => SetValue(HeightProperty, value); }

        protected override MeshGeometry3D Tessellate()
        {
            var b = new MeshBuilder();
            // In this stub the top radius is always 0, the top is never capped and there are
            // always 35 divisions, whereas Helix's TruncatedConeVisual3D sets these with its
            // TopRadius, TopCap, BaseCap and ThetaDiv properties.
            b.AddCone(Origin, Normal, BaseRadius, 0, Height, true, false, 35);
            return b.ToMesh();
        }
    }

    /// <summary>A 2-D section swept along a path.</summary>
    public class ExtrudedVisual3D : MeshElement3D
    {
        public static readonly DependencyProperty PathProperty = Register<ExtrudedVisual3D, Point3DCollection>(nameof(Path), null);
        public static readonly DependencyProperty SectionProperty = Register<ExtrudedVisual3D, PointCollection>(nameof(Section), null);

        public ExtrudedVisual3D() { UpdateModel(); }

        public Point3DCollection Path { get => (Point3DCollection)GetValue(PathProperty); set => SetValue(PathProperty, value); }
        public PointCollection Section { get => (PointCollection)GetValue(SectionProperty); set => SetValue(SectionProperty, value); }

        protected override MeshGeometry3D Tessellate()
        {
            var b = new MeshBuilder();
            if (Path != null && Path.Count > 1 && Section != null && Section.Count > 1)
                b.AddTube(Path, Section, false, true, true);
            return b.ToMesh();
        }
    }

    /// <summary>A round tube of the given diameter along Path.</summary>
    public class TubeVisual3D : ExtrudedVisual3D
    {
        public static readonly DependencyProperty DiameterProperty = DependencyProperty.Register(
            nameof(Diameter), typeof(double), typeof(TubeVisual3D), new UIPropertyMetadata(0.1, SectionChanged));

        public TubeVisual3D() { UpdateSection(); }

        public double Diameter { get => (double)GetValue(DiameterProperty); set => SetValue(DiameterProperty, value); }

        /// <summary>Sets Section from the current properties.</summary>
        protected virtual void UpdateSection()
        {
            var section = new PointCollection();
            // The section always has 36 points in this stub, whereas Helix's TubeVisual3D takes
            // this count from its ThetaDiv property.
            const int n = 36;
            for (int i = 0; i < n; i++)
            {
                double a = 2 * System.Math.PI * i / n;
                section.Add(new Point(System.Math.Cos(a) * Diameter / 2, System.Math.Sin(a) * Diameter / 2));
            }
            Section = section;
        }

        private static void SectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((TubeVisual3D)d).UpdateSection();
    }

    /// <summary>A tube with a rectangular section of the two sizes given (Diameter does not change it).</summary>
    public class RectangularTubeVisual3D : TubeVisual3D
    {
        public RectangularTubeVisual3D(double sectionWidth, double sectionHeight)
        {
            SectionWidth = sectionWidth;
            SectionHeight = sectionHeight;
            UpdateSection();
        }

        protected double SectionWidth { get; }
        protected double SectionHeight { get; }

        protected override void UpdateSection()
        {
            if (SectionWidth <= 0 || SectionHeight <= 0) return; // not yet set (base constructor)
            Section = SectionPoints();
        }

        protected virtual PointCollection SectionPoints()
        {
            double w = SectionWidth / 2, h = SectionHeight / 2;
            return new PointCollection { new Point(-w, -h), new Point(w, -h), new Point(w, h), new Point(-w, h) };
        }
    }

    /// <summary>A tube whose section is the upper half of a rectangle of the two sizes given (flat side on the path).</summary>
    public class HalfRectangularTubeVisual3D : RectangularTubeVisual3D
    {
        public HalfRectangularTubeVisual3D(double sectionWidth, double sectionHeight) : base(sectionWidth, sectionHeight) { }

        protected override PointCollection SectionPoints()
        {
            double w = SectionWidth / 2, h = SectionHeight / 2;
            return new PointCollection { new Point(-w, 0), new Point(w, 0), new Point(w, h), new Point(-w, h) };
        }
    }

    /// <summary>A visual showing a copy of another visual's content (and of its child visuals).</summary>
    public class ClonedVisual3D : ModelVisual3D
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
            nameof(Source), typeof(ModelVisual3D), typeof(ClonedVisual3D), new UIPropertyMetadata(null, (d, e) => ((ClonedVisual3D)d).UpdateClone()));

        public ModelVisual3D Source { get => (ModelVisual3D)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

        private void UpdateClone()
        {
            Children.Clear();
            Content = Source?.Content?.Clone();
            if (Source == null) return;
            foreach (var child in Source.Children.OfType<ModelVisual3D>())
                Children.Add(new ClonedVisual3D { Source = child, Transform = child.Transform?.Clone() });
        }
    }

    /// <summary>A set of default directional lights and an ambient light.</summary>
    public class DefaultLights : ModelVisual3D
    {
        public DefaultLights()
        {
            var group = new Model3DGroup();
            group.Children.Add(new AmbientLight(Color.FromRgb(60, 60, 60)));
            group.Children.Add(new DirectionalLight(Color.FromRgb(180, 180, 180), new Vector3D(-1, -1, -1)));
            group.Children.Add(new DirectionalLight(Color.FromRgb(120, 120, 120), new Vector3D(1, -1, -0.1)));
            group.Children.Add(new DirectionalLight(Color.FromRgb(60, 60, 60), new Vector3D(0.1, 1, -1)));
            group.Children.Add(new DirectionalLight(Color.FromRgb(50, 50, 50), new Vector3D(0.1, 0.1, 1)));
            Content = group;
        }
    }
}
