/*
 * Keeps every tooth revision (a note, a transform or both) in one application-wide singleton, and
 * drives the viewport context menu, note display, transform baking and serialization of revisions
 * into a SmartProperty tree. SetViewPort must run before anything else, because it stores the main
 * window that the MovingVisual setter and the menu logic use. ObjectSelector writes MouseDownPoint
 * and _selectedManipulator, and the context-menu handler reads them to choose between committing a
 * pending move, keeping the menu closed, and setting up Add/View Note items. Each revision is
 * keyed by its Visual3D; a transform is first applied to the visual, then baked into
 * Content.Transform and copied into the revision's Transform.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DalreMex.Extensions;
using DalreMex.Helpers;
using DalreMex.Modeling;
using DynamicProperty;
using HelixToolkit.Wpf;

namespace DalreMex.Modifications
{
    /// <summary>
    /// Only reachable through Instance; enumerating it walks RevisionList.
    /// </summary>
    public sealed class Revisions : IEnumerable<IRevision>
    {
        /// <summary>
        /// At most one revision per Visual3D is expected, since lookups return the first match.
        /// </summary>
        public HashSet<IRevision> RevisionList { get; set; }

        public MainWindow _mainWindow;
        public Guid? RevisionGuid { get; set; }

        /// <summary>
        /// Every caller shares this single static instance.
        /// </summary>
        public static Revisions Instance
        {
            get
            {
                return Instancce;
            }
        }

        public HelixViewport3D Viewport3D { get; set; }
        public IRevision SelectedRevisionNote { get; set; }
        public Point MouseDownPoint { get; set; }
        /// <summary>
        /// Non-manipulator visual under the last context-menu click; AddRevision and the
        /// manipulator rebuilds in ObjectSelector act on it.
        /// </summary>
        public Visual3D MenuVisual3D { get; set; }
        private bool _movingVisual;

        /// <summary>
        /// The setter also shows the Reset button while moving and hides it otherwise, so
        /// _mainWindow has to be set beforehand.
        /// </summary>
        public bool MovingVisual
        {
            get
            {
                return _movingVisual;
            }
            set
            {
                _movingVisual = value;
                if (value == true)
                {
                    _mainWindow.ReviseSetupControl.Reset.Visibility = Visibility.Visible;
                    return;
                }
                _mainWindow.ReviseSetupControl.Reset.Visibility = Visibility.Hidden;
                return;
            }
        }

        SmartProperty props = new SmartProperty();

        private static readonly Revisions Instancce = new Revisions();

        private Revisions()
        {
            RevisionList = new HashSet<IRevision>();
        }

        /// <summary>
        /// Gives the selected revision a fresh identity transform and applies it to its model,
        /// clearing any stored rotation or translation; nothing happens when nothing is selected.
        /// </summary>
        public void ResetToothTransform()
        {
            if (SelectedRevisionNote == null)
                return;

            SelectedRevisionNote.Transform = new MatrixTransform3D();

            var revisionModelVisual3d = SelectedRevisionNote.Visual3D as ModelVisual3D;
            if (revisionModelVisual3d != null)
            {
                revisionModelVisual3d.Content.Transform = SelectedRevisionNote.Transform;
            }
        }
        /// <summary>
        /// Composes the given transform onto the selected model's content transform. The revision's
        /// stored Transform is not updated here.
        /// </summary>
        public void ApplyTransform(Transform3D transform)
        {
            if (SelectedRevisionNote == null)
                return;

            var revisionModelVisual3d = SelectedRevisionNote.Visual3D as ModelVisual3D;

            if (revisionModelVisual3d != null)
            {
                revisionModelVisual3d.Content.Transform = Transform3DHelper.CombineTransform(revisionModelVisual3d.Content.Transform, transform);
            }
        }
        public ObjectSelector ObjectSelector { get; set; }

        public void SetObjectSelector(ObjectSelector objectSelector)
        {
            ObjectSelector = objectSelector;
        }

        /// <summary>
        /// Stores the window and viewport, installs the context menu built by ModelContextMenu and
        /// hooks its opening event. It must run before any other member that touches _mainWindow.
        /// </summary>
        public void SetViewPort(MainWindow mw)
        {
            Viewport3D = mw.ViewPort1;
            _mainWindow = mw;
            // add context menu to viewport. this could also be defined on XAML
            var menu = new ModelContextMenu();
            menu.MainWindow = _mainWindow;
            Viewport3D.ContextMenu = menu.GetMenu();
            Viewport3D.ContextMenuOpening += vp_ContextMenuOpening;
        }
        /// <summary>
        /// Ends a move: bakes the manipulator-driven visual transform into the content, stores it,
        /// removes the manipulator and leaves moving mode.
        /// </summary>
        private void ApplyTransform(bool removeSelected = true)
        {
            if (SelectedRevisionNote == null)
                return;

            var revisionModelVisual3d = SelectedRevisionNote.Visual3D as ModelVisual3D;

            if (revisionModelVisual3d != null)
            {
                // The visual's Transform is merged into Content.Transform and then reset to an
                // empty group, so the pose remains but the visual no longer carries it.
                revisionModelVisual3d.Content.Transform = Transform3DHelper.CombineTransform(revisionModelVisual3d.Content.Transform, revisionModelVisual3d.Transform);
                revisionModelVisual3d.Transform = new Transform3DGroup();
                // An empty Transform3DGroup has the identity matrix, so an unchanged pose never
                // replaces the stored Transform.
                if (revisionModelVisual3d.Content.Transform.Value != new Transform3DGroup().Value)
                    SelectedRevisionNote.Transform = revisionModelVisual3d.Content.Transform;
                // Pruning runs after the store, so a revision whose new pose isn't identity
                // survives even if its note is empty.
                CleanRevisions();
            }

            Viewport3D.Children.Remove(SelectedRevisionNote.Manipulator);

            if (removeSelected)
                SelectedRevisionNote = null;
            MovingVisual = false;
        }

        /// <summary>
        /// Drops every revision with neither a non-identity transform nor note text.
        /// </summary>
        public void CleanRevisions()
        {
            var removing = new List<IRevision>();

            foreach (var revision in RevisionList)
            {
                // A default Matrix3D is the identity, so only revisions that really moved are kept
                // here.
                if (revision.Transform != null && revision.Transform.Value != new Matrix3D())
                    continue;
                if (revision.ToothRevision.NoteBox.Text == string.Empty)
                    removing.Add(revision);
            }

            // Removal happens in a second loop because a HashSet can't be changed while it is
            // being enumerated.
            foreach (var revision in removing)
            {
                RevisionList.Remove(revision);
            }
        }

        /// <summary>
        /// Runs before the viewport menu opens and decides whether to commit a move, keep the menu
        /// closed, or set up its items for the clicked visual.
        /// </summary>
        private void vp_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // When the toggle shows a label containing "Orig", it is unchecked and the stored
            // transforms are applied again before any selection work.
            if (_mainWindow.ToggleButton.Content.ToString().Contains("Orig"))
            {
                _mainWindow.ToggleButton.IsChecked = false;
                Instance.RestoreTransformToSelected();
            }
            // A manipulator remembered on mouse down wins over a fresh hit test at the stored
            // click point.
            var visual3d = ObjectSelector._selectedManipulator ?? Viewport3D.FindNearestVisual(MouseDownPoint);
            // A click on empty space never opens the menu; it either drops an idle selection or
            // commits the active move.
            if (visual3d == null)
            {
                e.Handled = true;
                if (SelectedRevisionNote == null || SelectedRevisionNote.Manipulator == null)
                {
                    CleanRevisions();
                    SelectedRevisionNote = null;
                    MovingVisual = false;
                    return;
                }
                ApplyTransform();
                return;
            }
            // The remembered manipulator is used only once.
            ObjectSelector._selectedManipulator = null;
            var isManipulator = visual3d is RotateManipulator || visual3d is TranslateManipulator;
            // Clicking another tooth during a move commits the move, and since that clears
            // MovingVisual, the menu goes on to open for the new tooth.
            if (!isManipulator && SelectedRevisionNote != null && SelectedRevisionNote.Visual3D != visual3d)
            {
                ApplyTransform();
            }

            // Still moving at this point means a manipulator was clicked, so the menu stays closed
            // and the move goes on.
            if (MovingVisual)
            {
                e.Handled = true;
                return;
            }
            // Before the menu opens, notes are hidden, an empty unmoved selected note is dropped
            // and the selection is cleared.
            HideAllNotes();
            RemoveNote();
            SelectedRevisionNote = null;
            RevisionHelper.UnselecVisuals(_mainWindow, false);
            if (e.Source is FrameworkElement == false) return;
            var frameworkElement = (FrameworkElement)e.Source;
            var menu = frameworkElement.ContextMenu;

            var header = "Add Note";
            var item = menu.Items[0] as MenuItem;
            var item2 = menu.Items[1] as MenuItem;

            // Item 1 starts enabled only when both sliders are at their maximum.
            if (item2 != null)
            {
                item2.IsEnabled = (_mainWindow.SectionsSlider.Value == _mainWindow.SectionsSlider.Maximum && _mainWindow.VersionSlider.Value == _mainWindow.VersionSlider.Maximum);
            }

            // For a tooth that has a revision, item 0 reads "View Note" when the note has text and
            // is always enabled, and item 1 needs only the sections slider at its maximum.
            if (Contains(visual3d))
            {
                if (this[visual3d].ToothRevision.NoteBox.Text != string.Empty)
                {
                    header = "View Note";
                }

                var locationItem = menu.Items[1] as MenuItem;
                if (locationItem != null)
                {
                    locationItem.IsEnabled = (_mainWindow.SectionsSlider.Value == _mainWindow.SectionsSlider.Maximum);
                }       
                if (item != null)
                {
                    item.IsEnabled = true;
                }
            }
            else
            {
                // For a tooth without a revision, item 0 needs both sliders at their maximum.
                if (item != null)
                {
                    item.IsEnabled = (_mainWindow.SectionsSlider.Value == _mainWindow.SectionsSlider.Maximum && _mainWindow.VersionSlider.Value == _mainWindow.VersionSlider.Maximum);
                }
            }
            if (item != null)
            {
                item.Header = header;
            }

            // Manipulators never become the menu target; the tooth stays the target.
            if (!isManipulator) MenuVisual3D = visual3d;
        }

        /// <summary>
        /// Handles Add/View Note. An existing revision on the clicked tooth is reopened at the
        /// clicked point, otherwise a new editable note is created.
        /// </summary>
        public void AddRevision()
        {
            var visual3d = Viewport3D.FindNearestVisual(MouseDownPoint);
            // The stored click point is hit-tested again, so the result matches the menu's target
            // even if the mouse has moved since.
            if (visual3d != null && Contains(visual3d))
            {
                var nearest = Viewport3D.FindNearestPoint(MouseDownPoint);
                if (nearest != null)
                {
                    var point3D = nearest.Value;
                    SelectedRevisionNote = this[visual3d];
                    var revision = SelectedRevisionNote as Revision;
                    if (revision != null)
                    {
                        revision.Point3D = point3D;
                        var visual3dGeometry = visual3d.GetGeometryModel3D();
                        if (visual3dGeometry != null)
                            visual3dGeometry.Material = Materials.ToothSelectedHover;
                        revision.ShowNote(_mainWindow, revision.Point3D);
                    }
                }
                return;
            }

            // New notes can only be made on the last version at the maximum section, matching the
            // menu item's enabled rule.
            bool isLast = (_mainWindow.VersionSlider.Value == _mainWindow.VersionSlider.Maximum);
            var isFirstStep = (_mainWindow.SectionsSlider.Value == _mainWindow.SectionsSlider.Maximum);
            if (isLast & isFirstStep)
            {             
                var revision = Revision.CreateNote(MouseDownPoint, _mainWindow);
                if (revision == null) return;

                // The note is stamped with the current version value, which SaveNotes later
                // filters on.
                revision.RevisionNumber = _mainWindow.VersionSlider.Value;
                revision.IsEditable = true;
                revision.ShowNote(_mainWindow, null);
                RevisionList.Add(revision);
                SelectedRevisionNote = revision;
            }
        }

        /// <summary>
        /// Hides the arrow and the note box of each revision that is a Revision.
        /// </summary>
        public void HideAllNotes()
        {
            RevisionHelper.HideArrow(Viewport3D);
            var revisions = RevisionList.Where(p => p is Revision);
            foreach (var currentRevision in revisions)
            {
                var revision = (Revision)currentRevision;
                revision.ToothRevision.Hide();
            }
        }

        /// <summary>
        /// Returns false when moving or when nothing is selected, and true otherwise, even if the
        /// selection isn't a Revision and nothing was shown.
        /// </summary>
        public bool ShowSelectedRevisionNote()
        {
            if (MovingVisual || SelectedRevisionNote == null) return false;
            var revision = SelectedRevisionNote as Revision;
            if (revision != null)
            {
                revision.ShowNote(_mainWindow, null);
            }
            return true;
        }
        public bool Contains(Visual3D visual3D)
        {
            return RevisionList.Any(p => p.Visual3D == visual3D);
        }

        /// <summary>
        /// Throws when no revision has this visual, so callers check Contains first.
        /// </summary>
        public IRevision this[Visual3D visual3D]
        {
            get { return RevisionList.First(p => p.Visual3D == visual3D); }
        }

        /// <summary>
        /// Drops the selected revision only when it is a Revision with empty note text and no
        /// manipulator.
        /// </summary>
        private void RemoveNote()
        {
            if (SelectedRevisionNote == null) return;
            var revisionNote = SelectedRevisionNote as Revision;
            if (revisionNote != null && (revisionNote.ToothRevision.NoteBox.Text.Equals(string.Empty) && revisionNote.Manipulator == null))
            {
                RevisionList.Remove(revisionNote);
            }
        }

        public IEnumerator<IRevision> GetEnumerator()
        {
            return RevisionList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Builds a new SmartProperty tree from revisions of the latest version after committing
        /// any pending move.
        /// </summary>
        private void SaveNotes()
        {
            HideAllNotes();
            props = new SmartProperty();
            int i = 1;

            if (SelectedRevisionNote != null)
            {
                var selectedVisual = SelectedRevisionNote.Visual3D as ModelVisual3D;
                if (selectedVisual != null)
                {
                    // The same baking as in ApplyTransform, except the resulting transform is
                    // always stored, even when it is identity.
                    selectedVisual.Content.Transform = Transform3DHelper.CombineTransform(selectedVisual.Content.Transform, selectedVisual.Transform);
                    selectedVisual.Transform = new Transform3DGroup();
                    SelectedRevisionNote.Transform = selectedVisual.Content.Transform;
                }
                Viewport3D.Children.Remove(SelectedRevisionNote.Manipulator);
            }
            MovingVisual = false;
            // Records the highest version value; only revisions stamped with exactly this value
            // are written.
            props["RevisionNumber"].Value = _mainWindow.VersionSlider.Maximum.ToString();
            var currentRevisions = Instancce.Where(p => p.RevisionNumber == _mainWindow.VersionSlider.Maximum);

            foreach (var currentRevision in currentRevisions)
            {
                // Only teeth backed by a GalronexVisual3D are written; the file name omits the
                // directory of the parent model's path.
                var tooth = currentRevision.Visual3D as GalronexVisual3D;
                if (tooth != null)
                {
                    string galronexFileName = Path.GetFileName(tooth.ParentTheModel.Path);
                    if (currentRevision.ToothRevision != null && currentRevision.ToothRevision.NoteBox.Text != string.Empty)
                    {
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["Filename"].Value = galronexFileName;
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["Index"].Value = tooth.Index.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Note 1"].ExtendedProperties["Category"].Value = "Note";
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Note 1"].ExtendedProperties["Value"].Value = currentRevision.ToothRevision.NoteBox.Text;
                    }
                    
                    // The transform block is written only for a non-identity matrix; note and
                    // transform can share one ItemN.
                    if (currentRevision.Transform != null && currentRevision.Transform.Value != new Matrix3D())
                    {
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["Filename"].Value = galronexFileName;
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["Index"].Value = tooth.Index.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["Category"].Value = "TransForm";

                        // Matrix entries are written in invariant culture so reading them back
                        // doesn't depend on the locale's decimal separator.
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M11"].Value = currentRevision.Transform.Value.M11.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M12"].Value = currentRevision.Transform.Value.M12.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M13"].Value = currentRevision.Transform.Value.M13.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M14"].Value = currentRevision.Transform.Value.M14.ToString(CultureInfo.InvariantCulture);

                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M21"].Value = currentRevision.Transform.Value.M21.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M22"].Value = currentRevision.Transform.Value.M22.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M23"].Value = currentRevision.Transform.Value.M23.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M24"].Value = currentRevision.Transform.Value.M24.ToString(CultureInfo.InvariantCulture);

                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M31"].Value = currentRevision.Transform.Value.M31.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M32"].Value = currentRevision.Transform.Value.M32.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M33"].Value = currentRevision.Transform.Value.M33.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M34"].Value = currentRevision.Transform.Value.M34.ToString(CultureInfo.InvariantCulture);

                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["M44"].Value = currentRevision.Transform.Value.M44.ToString(CultureInfo.InvariantCulture);
                        
                        // Matrix3D exposes the fourth row's first three entries as OffsetX,
                        // OffsetY and OffsetZ, which is why there is no M41–M43.
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["OffsetX"].Value = currentRevision.Transform.Value.OffsetX.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["OffsetY"].Value = currentRevision.Transform.Value.OffsetY.ToString(CultureInfo.InvariantCulture);
                        props["RevisionCollection"].ExtendedProperties["Item" + i].ExtendedProperties["RevisionsCollection"].ExtendedProperties["Transform 1"].ExtendedProperties["OffsetZ"].Value = currentRevision.Transform.Value.OffsetZ.ToString(CultureInfo.InvariantCulture);
                    }
                    // i grows for every GalronexVisual3D revision, even one with nothing written;
                    // with three teeth and an empty identity second one, Item1 and Item3 are
                    // written and Item2 is absent.
                    i++;
                }
            }
            RevisionHelper.UnselecVisuals(_mainWindow, true);
            }

        /// <summary>
        /// Clears selection and highlighting, then applies each revision's stored transform to its
        /// model.
        /// </summary>
        public void LoadNotes()
        {
            SelectedRevisionNote = null;
            RevisionHelper.UnselecVisuals(_mainWindow, true);
            SetTransforms();
        }

        /// <summary>
        /// Creates a note at the stored click point without adding it to RevisionList.
        /// </summary>
        public Revision CreateRevision()
        {
            return Revision.CreateNote(MouseDownPoint, _mainWindow);
        }

        /// <summary>
        /// Applies each non-null stored Transform to its ModelVisual3D content; revisions without
        /// one keep their current pose.
        /// </summary>
        private static void SetTransforms()
        {
            foreach (var revision in Instancce)
            {
                if (revision.Transform != null)
                {
                    var modelVisual3D = revision.Visual3D as ModelVisual3D;
                    
                    if (modelVisual3D != null)
                    {
                        modelVisual3D.Content.Transform = revision.Transform;
                    }
                }
            }
        }
        /// <summary>
        /// Resets every revision model's content to identity while keeping each stored Transform,
        /// so RestoreTransformToSelected can reapply the poses later.
        /// </summary>
        public void ApplyIdentityToSelected()
        {
            var models = Instancce.Select(revision => revision.Visual3D as ModelVisual3D);

            foreach (var modelVisual in models)
            {
            
                if (modelVisual != null)
                {
                    modelVisual.Content.Transform = new MatrixTransform3D();
                }
            }
        }

        /// <summary>
        /// Reapplies each stored Transform to its model's content, undoing ApplyIdentityToSelected.
        /// </summary>
        public void RestoreTransformToSelected()
        {
            foreach (var revision in Instancce)
            {
                if (revision.Transform != null)
                {
                    var revisionModelVisual3d = revision.Visual3D as ModelVisual3D;
                    if (revisionModelVisual3d != null)
                    {
                        revisionModelVisual3d.Content.Transform = revision.Transform;
                    }
                }
            }
        }
    }
}
