/*
 * Base for model pieces shown in the 3D viewport. The constructor stores the content, viewport and
 * parent, then wires viewport and view-model events depending on which of ISelectable, IListable
 * and IPaintable the concrete class implements. Dispose undoes that same wiring and detaches the
 * visual. Placement helpers add, remove and reorder the visual among ParentVisual's children.
 * Geometry queries read the first child of a Model3DGroup (or, for TotalDistance, a bare
 * GeometryModel3D). Hover and opacity events both end in Paint, which rebuilds front and back
 * materials from the IPaintable material or its color and opacity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GarroLix.Tools;
using DalreMex.Aligners;
using DalreMex.Extensions;
using HelixToolkit.Wpf;

namespace DalreMex.Modeling
{
    /// <summary>
    /// Derived classes supply Arch. Transparency, Paint and the hover handler cast this to
    /// IPaintable, so they expect a derived class that implements it.
    /// </summary>
    public abstract class VsiVisual : ModelVisual3D, IDisposable, IGalronexVisual, IOpacityControl
    {
        public abstract Arches Arch { get; }

        /// <summary>
        /// Shared selection and hover tints for derived visuals; each is a fixed opaque RGB color.
        /// </summary>
        protected static readonly Color ToothSelected = Color.FromRgb(217, 255, 219);
        protected static readonly Color ToothSelectedHover = Color.FromRgb(179, 255, 183);
        protected static readonly Color ToothHover = Color.FromRgb(202, 255, 248);


        public GalronexViewPort GalronexViewPort { get; set; }

        /// <summary>The viewport under the name the older pieces use.</summary>
        public GalronexViewPort ArcadViewPort => GalronexViewPort;

        /// <summary>
        /// True only while ParentVisual directly holds this visual. ParentVisual must be set, or
        /// reading this throws a NullReferenceException.
        /// </summary>
        public bool OnScreen => ParentVisual.Children.Contains(this);
        public ModelVisual3D ParentVisual { get; set; }

        

        /// <summary>
        /// Removes the visual only when present, so repeated calls leave the collection unchanged.
        /// </summary>
        public void RemoveFromScreen()
        {
            if (ParentVisual.Children.Contains(this))
            {
                ParentVisual.Children.Remove(this);
            }
        }

        /// <summary>
        /// Appends to ParentVisual's children only when absent, which keeps the visual from being
        /// added twice.
        /// </summary>
        public void AddVisualToScreen()
        {
            if (!ParentVisual.Children.Contains(this))
            {
                ParentVisual.Children.Add(this);
            }
        }

        /// <summary>
        /// Moves the visual to index 0 of ParentVisual's children whether or not it was already
        /// there, so a visual not yet in the collection is simply inserted at the front.
        /// </summary>
        public void AddToLast()
        {
            ParentVisual.Children.Remove(this);
            ParentVisual.Children.Insert(0,this);
        }

        /// <summary>
        /// Moves the visual to the end of ParentVisual's children, but unlike AddToLast it does
        /// nothing when the visual is not already a child.
        /// </summary>
        public void AddToFirst()
        {
            if (ParentVisual.Children.Contains(this))
            {
                ParentVisual.Children.Remove(this);
                ParentVisual.Children.Add(this);
            }
        }

        /// <summary>
        /// The viewport and parent are stored before RunBehaviours, because that method reads
        /// ArcadViewPort and its MainViewModel to subscribe handlers; running it first would hit a
        /// null viewport.
        /// </summary>
        protected VsiVisual(ArcadViewPort arcadViewPort, ModelVisual3D parentVisual, Model3D content)
        {
            Content = content;
            GalronexViewPort = arcadViewPort;
            ParentVisual = parentVisual;
            RunBehaviours();
        }

        /// <summary>
        /// Subscribes according to the interfaces the concrete type implements: selection handlers
        /// for ISelectable, registration in the view model's VsiList for IListable, and hover and
        /// opacity repaint for IPaintable. Dispose removes each of these in the same grouping, so a
        /// change here needs the matching change there.
        /// </summary>
        private void RunBehaviours()
        {
            if (this is ISelectable)
            {
                ArcadViewPort.SingleObject.Checked += ((ISelectable)this).SingleObject_Checked;
                ArcadViewPort.SingleObject.Unchecked += ((ISelectable)this).SingleObject_Unchecked;

                GalronexViewPort.VisualSelected += ((ISelectable)this).GalronexViewPort_VisualSelected;
                GalronexViewPort.AllDeselected += ((ISelectable)this).GalronexViewPort_AllDeselected;
            }

            if (this is IListable)
            {
                // The list keeps a reference to this visual until Dispose removes it.
                ArcadViewPort.MainViewModel.VsiList.Add(this);
            }

            // The IPaintable handlers are removed again in Dispose.
            if (this is IPaintable)
            {
                GalronexViewPort.VisualHover += ((IPaintable)this).GalronexViewPort_VisualHover;
                ArcadViewPort.MainViewModel.OpacityChanged += ((IPaintable)this).MainViewModel_OpacityChanged;
            }
        }

        /// <summary>
        /// Reads the mesh positions of the first child of a Model3DGroup content. Any other content
        /// gives null, and an empty group makes First throw.
        /// </summary>
        public Point3DCollection Positions
        {
            get
            {
                var modelGroup = Visual3DModel as Model3DGroup;
                var model3D = modelGroup?.Children.First();
                return model3D?.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions;
            }
        }

        /// <summary>
        /// Same first-child lookup as Positions, but returns the geometry without converting it to
        /// a mesh.
        /// </summary>
        public Geometry3D Geometry
        {
            get
            {
                var modelGroup = Visual3DModel as Model3DGroup;
                var model3D = modelGroup?.Children.First();
                return model3D?.ToGeometryModel3D().Geometry;
            }
        }

        /// <summary>
        /// Bounds center after this visual's own Transform. For example, a bounds center of (1,2,3)
        /// with a translation of (10,0,0) gives (11,2,3). Null content yields the origin.
        /// </summary>
        public Point3D Center => Content == null ? new Point3D() : Transform.Transform(Content.Bounds.GetCenter());

        /// <summary>
        /// Bounds center in the content's own coordinates, ignoring this visual's Transform.
        /// </summary>
        public Point3D OriginalCenter => Content == null ? new Point3D() : Content.Bounds.GetCenter();

        /// <summary>
        /// -1 marks content that is not a Model3DGroup; otherwise the count includes repeated
        /// vertices.
        /// </summary>
        public int TotalPositions
        {
            get
            {
                var modelGroup = Visual3DModel as Model3DGroup;
                return modelGroup?.Children.First().ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Count ?? -1;
            }
        }

        /// <summary>
        /// Point3D equality compares exact coordinates, so vertices that differ only by rounding
        /// noise count as distinct. -1 again marks non-group content.
        /// </summary>
        public int DistinctPositions
        {
            get
            {
                var modelGroup = Visual3DModel as Model3DGroup;
                return modelGroup?.Children.First().ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Distinct().Count() ?? -1;
            }
        }

        /// <summary>
        /// Cache for TotalDistance. Once filled, nothing in this class clears it, so later geometry
        /// changes do not alter the reported value.
        /// </summary>
        private int? _totalDistance { get; set; }

        /// <summary>
        /// Adds up distances between consecutive mesh positions, each rounded to four decimals, and
        /// truncates the sum to int; for example, a total of 12.98 becomes 12. The value is
        /// computed on the first read and cached after that.
        /// </summary>
        public virtual int TotalDistance
        {
            get
            {
                if (_totalDistance == null)
                {
                    Point3DCollection positions;
                    double total = 0;
                    var modelGroup = Visual3DModel as Model3DGroup;
                    if (modelGroup != null)
                    {
                        positions = modelGroup.Children.First().ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions;
                    }
                    else
                    {
                        // Non-group content must be a GeometryModel3D whose Geometry is a
                        // MeshGeometry3D; otherwise a cast gives null and the next access throws.
                        positions = ((Visual3DModel as GeometryModel3D).Geometry as MeshGeometry3D).Positions;
                    }

                    for (int i = 0; i < (positions.Count - 2); i++)
                    {
                        var point0 = positions[i];
                        var point1 = positions[i + 1];
                        var distance = Math.Round(point0.DistanceTo(point1), 4);
                        total += distance;
                    }

                    _totalDistance = (int)total;
                    return _totalDistance.Value;
                }
                else
                {
                    return _totalDistance.Value;
                }
            }
        }
        
        public double Transparency => (this as IPaintable).Opacity;


        public bool SectionSimulationMode { get; set; }
        /// <summary>
        /// Sets the front and back material on the single geometry model, or on each
        /// GeometryModel3D child of a group, skipping children that do not convert. A non-null
        /// IPaintable.Material is cloned before its opacity is changed, so the shared material
        /// keeps its own opacity. Without one, a new material is made from Color and Opacity. Null
        /// content leaves everything unchanged.
        /// </summary>
        public void Paint()
        {
            var visual = (this as IPaintable);
            switch (Content)
            {
                case null:
                    return;
                default:
                    if (visual.Material != null)
                    {
                        var material = visual.Material.Clone();
                        MaterialHelper.ChangeOpacity(material, visual.Opacity);


                        // A null conversion sends group content to the per-child loop; other
                        // content that does not convert is left unpainted.
                        switch (Content?.ToGeometryModel3D())
                        {
                            case null:
                                if (Content is Model3DGroup)
                                {
                                    Model3DGroup model = Content as Model3DGroup;
                                    foreach (Model3D m in model.Children)
                                    {
                                        var geoModel = m.ToGeometryModel3D();
                                        if (geoModel == null) continue;
                                        geoModel.Material = material;
                                        // Front and back share one material instance, so both
                                        // faces show the same tint.
                                        geoModel.BackMaterial = material;
                                    }
                                }
                                break;
                            default:
                                Content.ToGeometryModel3D().Material = material;
                                Content.ToGeometryModel3D().BackMaterial = material;
                                break;
                        }
                    }
                    else
                    {

                        switch(Content.ToGeometryModel3D())
                        {
                                case null:
                                    Model3DGroup model = Content as Model3DGroup;
                                    if (model != null)
                                    {
                                        foreach (Model3D m in model.Children)
                                        {
                                            GeometryModel3D geoModel = m.ToGeometryModel3D();
                                            if (geoModel != null)
                                            {
                                                // Each child gets its own new material, and its back
                                                // face reuses that same instance.
                                                geoModel.Material = MaterialHelper.CreateMaterial(visual.Color, visual.Opacity);
                                                geoModel.BackMaterial = geoModel.Material;
                                            }
                                        }
                                    }
                                break;
                                default:
                                    Content.ToGeometryModel3D().Material = MaterialHelper.CreateMaterial(visual.Color, visual.Opacity);
                                    Content.ToGeometryModel3D().BackMaterial = Content.ToGeometryModel3D().Material;
                                break;
                        }
                    }

                break;
            }
        }

        /// <summary>
        /// Every IPaintable visual receives each hover event. The hovered visual turns its hover
        /// state on, all others turn it off, and each one repaints. Visuals implementing
        /// IHoverAction change the state through ChangeHover instead of IsHover.
        /// </summary>
        public void GalronexViewPort_VisualHover(object sender, VisualSelectedEventArgs e)
        {
            var visual = (this as IPaintable);
            if (Equals(this, e.SelectedVisual))
            {
                if (this is IHoverAction)
                {
                    (this as IHoverAction).ChangeHover(true);
                }
                else
                {
                    visual.IsHover = true;
                }

                Paint();
            }
            else
            {
                if (this is IHoverAction)
                {
                    (this as IHoverAction).ChangeHover(false);
                }
                else
                {
                    visual.IsHover = false;
                }

                Paint();
            }
        }

        /// <summary>
        /// Repainting makes the current Opacity take effect.
        /// </summary>
        public void MainViewModel_OpacityChanged(object sender, OpacityEventArgs e)
        {
            Paint();
        }

        /// <summary>
        /// Undoes RunBehaviours subscription by subscription, then empties Children and detaches
        /// from ParentVisual if still shown. An override that skips this base leaves the viewport
        /// and view-model events holding references to the visual.
        /// </summary>
        public virtual void Dispose()
        {

            if (this is ISelectable)
            {
                ArcadViewPort.SingleObject.Checked -= ((ISelectable)this).SingleObject_Checked;
                ArcadViewPort.SingleObject.Unchecked -= ((ISelectable)this).SingleObject_Unchecked;

                GalronexViewPort.VisualSelected -= ((ISelectable)this).GalronexViewPort_VisualSelected;
                GalronexViewPort.AllDeselected -= ((ISelectable)this).GalronexViewPort_AllDeselected;
            }



            if (this is IListable)
            {
                ArcadViewPort.MainViewModel.VsiList.Remove(this);
            }

            if (this is IPaintable)
            {
                GalronexViewPort.VisualHover -= ((IPaintable)this).GalronexViewPort_VisualHover;
                ArcadViewPort.MainViewModel.OpacityChanged -= ((IPaintable)this).MainViewModel_OpacityChanged;
            }

            // Children are collected into a list first, because removing from a collection while
            // enumerating it throws.
            var listVisual3D = new List<Visual3D>();
            foreach (var visual3D in Children.ToList())
            {
                listVisual3D.Add(visual3D);
            }
            foreach (var visual3D in listVisual3D)
            {
                Children.Remove(visual3D);
            }

            // OnScreen reads ParentVisual, so ParentVisual must still be set at this point.
            if (OnScreen)
            {
                RemoveFromScreen();
            }
        }
        /// <summary>
        /// Raised through OnRevisionTransformed; WindowedVisual copies of attachments follow this
        /// event.
        /// </summary>
        public event EventHandler<EventArgs> RevisionTransformed;
        public void OnRevisionTransformed(EventArgs e)
        {
            // The handler is copied to a local so an unsubscription between the check and the call
            // cannot leave it null.
            var handler = RevisionTransformed;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// When the main window allows movements and is in expert mode, reveals the option border
        /// for the concrete kind and hides the other borders. It also syncs toggle buttons from the
        /// visual's flags and shows ReviseSetupControl. The delete button is set outside that
        /// condition, so it also becomes visible when the condition fails.
        /// </summary>
        public void ShowOptions()
        {

            if (ArcadViewPort.MainWindow.CanMakeMovements && ArcadViewPort.MainWindow.Expert)
            {

                if (this is AttachmentVsiVisual)
                {
                    ArcadViewPort.MainWindow.SelectedAttachmentBorder.Visibility = Visibility.Visible;
                    ArcadViewPort.MainWindow.SelectedToothBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedPonticBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedGumBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Hidden;
                    // FreeModeBn mirrors the attachment's FreeMode flag.
                    if ((this as AttachmentVsiVisual).FreeMode)
                    {
                        ArcadViewPort.MainWindow.FreeModeBn.IsChecked = true;
                    }
                    else
                    {
                        ArcadViewPort.MainWindow.FreeModeBn.IsChecked = false;
                    }
                }
                if (this is PonticVsiVisual)
                {
                    if (App.UserId == "viewer@sample-clinic.example")
                    {
                        return;
                    }
                    ArcadViewPort.MainWindow.SelectedPonticBorder.Visibility = Visibility.Visible;
                    ArcadViewPort.MainWindow.PonticScaleModeBn.IsChecked = (this as PonticVsiVisual).ScaleMode;
                    ArcadViewPort.MainWindow.PonticStaticBn.IsChecked = (this as PonticVsiVisual).IsStatic;
                    ArcadViewPort.MainWindow.PonticPrintOnlyBn.IsChecked = (this as PonticVsiVisual).IsPrintOnly;
                    ArcadViewPort.MainWindow.SelectedToothBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedAttachmentBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedGumBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Hidden;
                }
                if (this is PonticVsiVisual)
                {
                    ArcadViewPort.MainWindow.SelectedPonticBorder.Visibility = Visibility.Visible;
                    ArcadViewPort.MainWindow.PonticScaleModeBn.IsChecked = (this as PonticVsiVisual).ScaleMode;
                    ArcadViewPort.MainWindow.PonticStaticBn.IsChecked = (this as PonticVsiVisual).IsStatic;
                    ArcadViewPort.MainWindow.PonticPrintOnlyBn.IsChecked = (this as PonticVsiVisual).IsPrintOnly;
                    ArcadViewPort.MainWindow.SelectedToothBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedAttachmentBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedGumBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Hidden;
                }

                // A smile bar shows the print-bar border and hides the tooth, pontic, attachment
                // and gum borders.
                if (this is SmileBarVsiVisual)
                {
                    ArcadViewPort.MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Visible;
                    ArcadViewPort.MainWindow.SelectedPonticBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedToothBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedAttachmentBorder.Visibility = Visibility.Hidden;
                    ArcadViewPort.MainWindow.SelectedGumBorder.Visibility = Visibility.Hidden;
                }
                ArcadViewPort.MainWindow.ReviseSetupControl.Visibility = Visibility.Visible;
            }
            ArcadViewPort.MainWindow.ReviseSetupControl.DeleteAttachmentBn.Visibility = Visibility.Visible;
        }
    }
}
