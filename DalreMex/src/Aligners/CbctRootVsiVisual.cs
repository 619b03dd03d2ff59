/*
 * CbctRootVsiVisual shows a root mesh built from CBCT data next to a tooth, and works out whether
 * it is visible from the arch's CBCT opacity, its own hide flag, the tooth's visibility and the
 * ShowCbctRoot checkbox. It gets a CBCTRootRevision from the tooth's AddRootRevision. That
 * revision's StaticMode flag decides whether the root follows the tooth's transform and whether a
 * selection click is passed on to the tooth. In CBCT orientation mode, clicks on a selected root
 * collect numbered points instead, and these are drawn as small blue spheres among the viewport's
 * cutting-plane children.
 */
using GarroLix.Tools;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Modifications;
using DalreMex.Tools;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex.Aligners
{
    public class CbctRootVsiVisual : VsiVisual, IShowable, IListable, IPaintable, IHaveTooth, ITransformable, ISelectable, IClickable
    {
        private Arches _arch;
        public List<Visual3D> OrientationPointVisuals { get; set; } = new List<Visual3D>();
        public List<OrientationPoint> OrientationPoints { get; set; } = new List<OrientationPoint>();

        public CbctRootVsiVisual(ToothGalronexVisual3D tooth, GalronexViewPort galronexViewPort, ModelVisual3D parentVisual, Model3D content, Arches arch) 
            : base(galronexViewPort, parentVisual, content)
        {
            MyTooth = tooth;
            this.GalronexViewPort = galronexViewPort;
            _arch = arch;
            // GetFinalTransform and the selection handler both read StaticMode through this
            // revision without a null check, so it has to be set before either runs.
            CBCTRevision = tooth.AddRootRevision(this);
        }
        

        public bool ShouldBeOnScreen
        {
            get
            {
                try
                {
                    // An opacity below 0.0001 counts as fully transparent, so the root is taken
                    // off screen instead of being drawn invisible.
                    if (Arch == Arches.Lower && GalronexViewPort.MainViewModel.LowerCbctOpacity < 0.0001)
                        return false;
                    if (Arch == Arches.Upper && GalronexViewPort.MainViewModel.UpperCbctOpacity < 0.0001)
                        return false;
                    // When the root has a tooth, it can only be on screen while that tooth is too.
                    if (MyTooth != null)
                        return !IsHidden &&
                               MyTooth.ShouldBeOnScreen && GalronexViewPort.MainWindow.control.ShowCbctRoot.IsChecked == true;
                    else
                        return !IsHidden && GalronexViewPort.MainWindow.control.ShowCbctRoot.IsChecked == true;
                }
                catch (Exception)
                {
                    // Any exception while reading the window or view model makes the getter return
                    // true, so the root stays visible instead of disappearing.
                    return true;
                }
            }
        }

        public void Show()
        {
            if (ShouldBeOnScreen)
                AddVisualToScreen();
            else
                RemoveFromScreen();
        }

        public bool IsHidden { get; set; }
        public bool IsSelected { get; set; }

        public void SingleObject_Checked(object sender, RoutedEventArgs e)
        {
            // A root that is selected, or whose tooth is selected, ignores the hide request and
            // keeps its current visibility.
            if(MyTooth.IsSelected || IsSelected) return;
            IsHidden = true;
            Show();
        }

        public void SingleObject_Unchecked(object sender, RoutedEventArgs e)
        {
            IsHidden = false;
            Show();
        }

        public void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            if (Equals(e.SelectedVisual, this))
            {
                var show = ShouldBeOnScreen;

                // In static mode the root is unlinked and stays the selection. Otherwise the tooth
                // is marked selected and e.SelectedVisual is replaced, so later handlers of the
                // same event see the tooth instead of the root.
                if (CBCTRevision.StaticMode)
                {
                    GalronexViewPort.MainWindow.UnlinkRoot.Tag = "Link Root";
                }
                else
                {
                    GalronexViewPort.MainWindow.UnlinkRoot.Tag = "Unlink Root";
                    MyTooth.IsSelected = true;
                    MyTooth.Show();
                    e.SelectedVisual = MyTooth;
                    
                }
                GalronexViewPort.MainWindow.UnlinkRoot.Visibility = Visibility.Visible;

                // Points are only collected when the root itself is selected. The counter lives on
                // MainWindow and is incremented before use, so indices follow click order across
                // all roots. The early return keeps the click from reaching the tooth's handler,
                // and a null e.Point only repaints.
                if (GalronexViewPort.MainWindow.CBCTOrientationMode && IsSelected)
                {
                    if (e.Point != null)
                    {
                        GalronexViewPort.MainWindow.OrientationPointsIndex++;
                        OrientationPoints.Add(new OrientationPoint(){Point = e.Point.Value, Index = GalronexViewPort.MainWindow.OrientationPointsIndex });
                    }
                    PaintOrientationPoints();
                    return;
                }

                // The tooth receives the same event args, which after the non-static branch
                // already name the tooth as the selected visual.
                MyTooth.GalronexViewPort_VisualSelected(sender, e);
            }
        }


        /// <summary>
        /// Redraws all points from scratch: the previous spheres are removed from
        /// CuttingPlaneChildrens, one sphere of radius 0.2 is built per point in Index order, and
        /// the new spheres are added. Exceptions are swallowed, so a failure partway through can
        /// leave only some spheres drawn.
        /// </summary>
        public void PaintOrientationPoints()
        {
            try
            {
                foreach (Visual3D pVisual in OrientationPointVisuals)
                {
                    var removingVisual = GalronexViewPort.CuttingPlaneChildrens.FirstOrDefault(p => p.Equals(pVisual));
                    if (removingVisual != null)
                        GalronexViewPort.CuttingPlaneChildrens.Remove(removingVisual);
                }
                OrientationPointVisuals.Clear();

                foreach (var point in OrientationPoints.OrderBy(p => p.Index))
                {
                    var meshBuilder = new MeshBuilder();
                    meshBuilder.AddEllipsoid(point.Point, 0.2, 0.2, 0.2, 20, 10);
                    var newVisual = meshBuilder.ToModelVisual3D(Materials.Blue);
                    OrientationPointVisuals.Add(newVisual);
                }

                foreach (Visual3D newVisual in OrientationPointVisuals)
                {
                    GalronexViewPort.CuttingPlaneChildrens.Add(newVisual);
                }
            }
            catch (Exception)
            {
            }
        }

        public void GalronexViewPort_AllDeselected(object sender, MouseEventArgs e)
        {
        }

        public void HideOptions()
        {
        }

        public Color Color
        {
            get
            {
                return IsHover ? Colors.Bisque : Colors.Beige;
            }
        }

        /// <summary>
        /// Any arch other than Upper uses the lower-arch opacity.
        /// </summary>
        public double Opacity
        {
            get
            {
                if (Arch != Arches.Upper)
                    return GalronexViewPort.MainWindow.MainViewModel.LowerCbctOpacity;
                return GalronexViewPort.MainWindow.MainViewModel.UpperCbctOpacity;
            }
        }

       

        public Material Material { get; set; }
        public bool IsHover { get; set; }

        public override Arches Arch
        {
            get
            {
                return _arch;
            }
        }

        public ToothGalronexVisual3D MyTooth { get; set; }
        public Transform3D PreTreatmentTransform3D { get; set; }
        /// <summary>
        /// A static root keeps only its pre-treatment placement; a linked root also has the tooth's
        /// final transform combined in, so it moves with the tooth.
        /// </summary>
        public Transform3D GetFinalTransform()
        {
            if (CBCTRevision.StaticMode)
                return PreTreatmentTransform3D;
            
            return PreTreatmentTransform3D.CombineTransform(MyTooth.GetFinalTransform3D(null));
        }

        public void UpdateTransform()
        {
            // Clone gives the visual its own Transform instance instead of the one
            // GetFinalTransform built or stored.
            Transform = GetFinalTransform().Clone();
        }

        public GalronexContextMenu GalronexContextMenu { get; }
        public CBCTRootRevision CBCTRevision { get; set; }
    }

    public class CBCTRootRevision
    {
        public bool StaticMode { get; set; }
        public Point3D Center { get; set; }
    }
}
