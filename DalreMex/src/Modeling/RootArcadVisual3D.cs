/*
 * Two GalronexVisual3D subclasses that call Paint when constructed and narrow the base visibility
 * rule with a public Visible flag. The root variant also counts as on screen only when its mesh
 * has more than 1000 positions. It exposes that position count, holds a tooth reference and adds a
 * "Cut" item to its context menu.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;


namespace DalreMex.Modeling {

    public sealed class TemporaryRootGalronexVisual3D : GalronexVisual3D {
        public bool Visible = true;

        public TemporaryRootGalronexVisual3D(int index, TheModel parentTheModel, ArcadViewPort arcadViewPort, Model3D content)
            : base(index, parentTheModel, arcadViewPort, content) {
            Paint();
        }

        public override bool ShouldBeOnScreen {
            get { return (base.ShouldBeOnScreen && Visible); }
        }
    }

    public sealed class RootGalronexVisual3D : GalronexVisual3D {
        public bool Visible=true;

        public RootGalronexVisual3D(int             index
                                , TheModel       parentTheModel
                                , ArcadViewPort arcadViewPort
                                , Model3D        content)
            : base(index, parentTheModel, arcadViewPort, content) {
            Paint();
        }

        public override bool ShouldBeOnScreen {
            get { return (base.ShouldBeOnScreen && Valid && Visible); }
        }

        public bool Valid {
            get {
                // Each read converts the content to a mesh again. For example, a mesh with 1000
                // positions is not valid, while one with 1001 is.
                return this.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Count > 1000;
            }
        }

        public int PositionsCount {
            get {
                return this.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Count;
            }
        }

        public ToothArcadVisual3D MyTooth {
            get;
            set;
        }

        protected override void CreateContextMenu() {
            base.CreateContextMenu();
            _galronexContextMenu.CreateItem("Cut").Click += cut_Click; ;
        }

        void cut_Click(object sender, RoutedEventArgs e) {

        }
    }
}
