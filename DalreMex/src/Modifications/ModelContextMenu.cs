/*
 * Supplies a context menu whose two items act on the shared Revisions instance. One adds a note
 * revision and clears the moving flag. The other attaches a rotate manipulator to the
 * right-clicked visual and sets the moving flag.
 */
using System;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using System.Windows.Controls;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Helpers;
using System.Linq;

namespace DalreMex.Modifications
{
    public class ModelContextMenu : ContextMenu
    {
        public MainWindow MainWindow { get; set; }
        public ModelContextMenu()
        {
            CreateMenu();
        }        

        private void CreateMenu()
        {
            MenuItem item1 = new MenuItem();
            item1.Click += new System.Windows.RoutedEventHandler(addNote_Click);
            item1.Header = "Add Note";

            MenuItem item2 = new MenuItem();
            item2.Click += new System.Windows.RoutedEventHandler(moveTooth_Click);
            item2.Header = "Move Element";

            base.Items.Add(item1);
            base.Items.Add(item2);

        }

        private void addNote_Click(object sender, EventArgs e)
        {
            Revisions.Instance
                     .AddRevision();
                     

            Revisions.Instance.MovingVisual = false;        
        }

        private void moveTooth_Click(object sender, EventArgs e)
        {
            // A visual with no revision yet gets a new editable one numbered at the version
            // slider's maximum, so MainWindow must be set before this runs. MenuVisual3D must also
            // be a ModelVisual3D for the cast to succeed.
            if (Revisions.Instance.MenuVisual3D != null && !Revisions.Instance.Contains(Revisions.Instance.MenuVisual3D))
            {
                var manipulator = RevisionHelper.AddRotateManipulatortoVisual(Revisions.Instance.Viewport3D.Viewport, (ModelVisual3D)Revisions.Instance.MenuVisual3D, null, false);

                var revision = Revisions.Instance.CreateRevision();
                revision.IsEditable = true;
                revision.RevisionNumber = MainWindow.VersionSlider.Maximum;
                revision.Manipulator = manipulator;
                Revisions.Instance.RevisionList.Add(revision);
                Revisions.Instance.SelectedRevisionNote = revision;
            }
            else
            {
                // A visual that already has a revision keeps it, and only its manipulator is
                // replaced with a fresh one before it becomes the selected note.
                Revisions.Instance[Revisions.Instance.MenuVisual3D].Manipulator = RevisionHelper.AddRotateManipulatortoVisual(Revisions.Instance.Viewport3D.Viewport, (ModelVisual3D)Revisions.Instance.MenuVisual3D, null, false);
                Revisions.Instance.SelectedRevisionNote = Revisions.Instance[Revisions.Instance.MenuVisual3D];
            }

            // This is set after either branch, so move mode is on once a manipulator is attached.
            Revisions.Instance.MovingVisual = true;
        }
        public ContextMenu GetMenu()
        {
            return this;
        }        
    }
}
