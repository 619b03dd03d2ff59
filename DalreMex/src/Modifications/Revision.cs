using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using DalreMex.Helpers;
using HelixToolkit.Wpf;

namespace DalreMex.Modifications
{
    public interface IRevision
    {
        Visual3D Visual3D { get; }
        Transform3D Transform { get; set; }
        CombinedManipulator Manipulator { get; set; }
        ToothRevision ToothRevision { get; }
        double RevisionNumber { get; set; }
    }

    /// <summary>
    /// A note and/or a transform the user attached to one visual of a version.
    /// </summary>
    public class Revision : IRevision
    {
        public Visual3D Visual3D { get; private set; }
        public Transform3D Transform { get; set; }
        public CombinedManipulator Manipulator { get; set; }
        public ToothRevision ToothRevision { get; } = new ToothRevision();
        public double RevisionNumber { get; set; }
        public Point3D Point3D { get; set; }

        public bool IsEditable
        {
            get { return !ToothRevision.NoteBox.IsReadOnly; }
            set { ToothRevision.NoteBox.IsReadOnly = !value; }
        }

        /// <summary>
        /// A revision for the visual under the given screen point, or null when there is none.
        /// </summary>
        public static Revision CreateNote(Point point, MainWindow mainWindow)
        {
            var viewport = mainWindow.ViewPort1;
            var visual = viewport.FindNearestVisual(point);
            var nearest = viewport.FindNearestPoint(point);
            if (visual == null || nearest == null)
                return null;
            return new Revision { Visual3D = visual, Point3D = nearest.Value };
        }

        /// <summary>
        /// Shows the note window beside an arrow pointing at the point (or at the stored point).
        /// </summary>
        public void ShowNote(MainWindow mainWindow, Point3D? point)
        {
            if (point.HasValue)
                Point3D = point.Value;
            RevisionHelper.Arrow(mainWindow.ViewPort1, Point3D);
            ToothRevision.Owner = mainWindow;
            ToothRevision.Show();
            RevisionHelper.SetWindowPos(ToothRevision, mainWindow.ViewPort1);
        }
    }

    /// <summary>
    /// The small window holding a revision's note text.
    /// </summary>
    public class ToothRevision : Window
    {
        public TextBox NoteBox { get; } = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };

        public ToothRevision()
        {
            Width = 220;
            Height = 120;
            WindowStyle = WindowStyle.ToolWindow;
            ShowInTaskbar = false;
            Title = "Note";
            Content = NoteBox;
            // Closing only hides the window, so the note text stays with its revision.
            Closing += (s, e) => { e.Cancel = true; Hide(); };
        }
    }
}
