// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// Selection commands for a Viewport3D (bound to mouse gestures): a point selection picks what is under the mouse;
// a rectangle selection picks every model whose projected bounds lie inside the rectangle dragged with the mouse.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// Point selection takes the nearest mesh hit under the mouse. Rectangle selection records the
    /// press point, captures the mouse and waits for the button to be released. It then walks every
    /// visual under the viewport and picks each mesh model whose eight transformed bounding-box
    /// corners all project inside the dragged rectangle. Both commands report to the two handlers
    /// given to the constructor, passing empty lists when nothing is selected.
    /// </summary>
    public class ModelsSelectedEventArgs : EventArgs
    {
        public ModelsSelectedEventArgs(IList<Model3D> selectedModels) { SelectedModels = selectedModels; }
        public IList<Model3D> SelectedModels { get; }
    }

    public class VisualsSelectedEventArgs : EventArgs
    {
        public VisualsSelectedEventArgs(IList<Visual3D> selectedVisuals) { SelectedVisuals = selectedVisuals; }
        public IList<Visual3D> SelectedVisuals { get; }
    }

    public abstract class SelectionCommand : ICommand
    {
        private readonly EventHandler<ModelsSelectedEventArgs> modelsSelected;
        private readonly EventHandler<VisualsSelectedEventArgs> visualsSelected;

        protected SelectionCommand(Viewport3D viewport, EventHandler<ModelsSelectedEventArgs> modelsSelectedEventHandler, EventHandler<VisualsSelectedEventArgs> visualsSelectedEventHandler)
        {
            Viewport = viewport;
            modelsSelected = modelsSelectedEventHandler;
            visualsSelected = visualsSelectedEventHandler;
        }

        protected Viewport3D Viewport { get; }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => Viewport != null;

        public abstract void Execute(object parameter);

        protected void OnSelected(IList<Model3D> models, IList<Visual3D> visuals)
        {
            modelsSelected?.Invoke(this, new ModelsSelectedEventArgs(models));
            visualsSelected?.Invoke(this, new VisualsSelectedEventArgs(visuals));
        }
    }

    public class PointSelectionCommand : SelectionCommand
    {
        public PointSelectionCommand(Viewport3D viewport, EventHandler<ModelsSelectedEventArgs> modelsSelectedEventHandler, EventHandler<VisualsSelectedEventArgs> visualsSelectedEventHandler)
            : base(viewport, modelsSelectedEventHandler, visualsSelectedEventHandler) { }

        public override void Execute(object parameter)
        {
            var hit = Viewport3DHelper.FindHits(Viewport, Mouse.GetPosition(Viewport)).FirstOrDefault();
            var models = new List<Model3D>();
            var visuals = new List<Visual3D>();
            if (hit != null)
            {
                models.Add(hit.RayHit.ModelHit);
                visuals.Add(hit.Visual);
            }
            OnSelected(models, visuals);
        }
    }

    public class RectangleSelectionCommand : SelectionCommand
    {
        private Point start;

        public RectangleSelectionCommand(Viewport3D viewport, EventHandler<ModelsSelectedEventArgs> modelsSelectedEventHandler, EventHandler<VisualsSelectedEventArgs> visualsSelectedEventHandler)
            : base(viewport, modelsSelectedEventHandler, visualsSelectedEventHandler) { }

        /// <summary>Starts the rectangle at the mouse; the selection is made when the mouse button is released.</summary>
        public override void Execute(object parameter)
        {
            start = Mouse.GetPosition(Viewport);
            Viewport.MouseUp += OnMouseUp;
            Viewport.CaptureMouse();
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            Viewport.MouseUp -= OnMouseUp;
            Viewport.ReleaseMouseCapture();
            var rect = new Rect(start, e.GetPosition(Viewport));
            var models = new List<Model3D>();
            var visuals = new List<Visual3D>();
            var toScreen = Viewport3DHelper.GetTotalTransform(Viewport);
            foreach (var visual in Viewport.Children) Collect(visual, rect, toScreen, models, visuals);
            OnSelected(models, visuals);
            // The selection's mouse-up ends here, so the viewport's own button-up does not act on it.
            e.Handled = true;
        }

        private static void Collect(Visual3D visual, Rect rect, Matrix3D toScreen, List<Model3D> models, List<Visual3D> visuals)
        {
            if (visual is ModelVisual3D mv && mv.Content is GeometryModel3D model && model.Geometry is MeshGeometry3D mesh)
            {
                var world = Viewport3DHelper.GetWorldMatrix(visual);
                var bounds = Visual3DHelper.PointsBounds(mesh.Positions, (model.Transform?.Value ?? Matrix3D.Identity) * world);
                if (!bounds.IsEmpty && Corners(bounds).All(c => Inside(toScreen, c, rect)))
                {
                    models.Add(model);
                    visuals.Add(visual);
                }
            }
            int n = VisualTreeHelper.GetChildrenCount(visual);
            for (int i = 0; i < n; i++)
                if (VisualTreeHelper.GetChild(visual, i) is Visual3D child) Collect(child, rect, toScreen, models, visuals);
        }

        private static IEnumerable<Point3D> Corners(Rect3D b)
        {
            for (int i = 0; i < 8; i++)
                yield return new Point3D(b.X + ((i & 1) != 0 ? b.SizeX : 0), b.Y + ((i & 2) != 0 ? b.SizeY : 0), b.Z + ((i & 4) != 0 ? b.SizeZ : 0));
        }

        private static bool Inside(Matrix3D toScreen, Point3D p, Rect rect)
        {
            var q = toScreen.Transform(new Point4D(p.X, p.Y, p.Z, 1));
            return q.W > 0 && rect.Contains(new Point(q.X / q.W, q.Y / q.W));
        }
    }
}
