/*
 * Turns mouse and keyboard input on the 3D viewport into hover highlighting, selection and
 * manipulator updates for tooth revisions, and shares state through the Revisions singleton. The
 * constructor hands itself and the main window to Revisions and subscribes the handlers. A
 * right-button press stores the click point in Revisions.MouseDownPoint, and it may remember a
 * manipulator hit in _selectedManipulator; Revisions reads both when the context menu opens. Mouse
 * moves swap tooth materials between the hover, selected-hover, with-note and normal looks.
 * Holding Space sets _isAltDown, which is passed on each time the rotate manipulator is rebuilt.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using DalreMex.Helpers;
using HelixToolkit.Wpf;

namespace DalreMex.Modifications
{
    /// <summary>
    /// Create one per viewport and call UnregisterEvents before dropping it, because the viewport
    /// and window keep references to its handlers.
    /// </summary>
    public class ObjectSelector
    {
        
        private HelixViewport3D Viewport3D { get; set; }
        public MainWindow MainWindow { get; set; }
        /// <summary>
        /// Visual of the selected revision note, captured on right-button press; hovering it gives
        /// the selected-hover material rather than the plain hover.
        /// </summary>
        private Visual3D _selected;
        /// <summary>
        /// Visual hovered on the previous qualifying mouse move, whose material is restored once
        /// the cursor leaves it.
        /// </summary>
        private Visual3D _lastHover;
        /// <summary>
        /// True while Space is held; forwarded to RevisionHelper.AddRotateManipulatortoVisual on
        /// every manipulator rebuild.
        /// </summary>
        private bool _isAltDown;
        /// <summary>
        /// Manipulator under the cursor at the last right-button press while a visual was being
        /// moved; Revisions.vp_ContextMenuOpening reads it and resets it to null.
        /// </summary>
        public Manipulator _selectedManipulator;
        /// <summary>
        /// The lambdas are kept in fields so UnregisterEvents can detach these exact delegate
        /// instances.
        /// </summary>
        private readonly SizeChangedEventHandler _sizeChangedHandler;
        private readonly EventHandler _locationChangedHandler;
        private readonly RoutedEventHandler _cameraChangedHandler;

        public ObjectSelector(MainWindow mainWindow)
        {
            Viewport3D = mainWindow.ViewPort1;
            MainWindow = mainWindow;
            Revisions.Instance.SetViewPort(MainWindow);
            Revisions.Instance.SetObjectSelector(this);
            // Resizing or moving the window re-shows the selected note so it stays placed over its
            // tooth.
            _sizeChangedHandler = (s, e) => Revisions.Instance.ShowSelectedRevisionNote();
            _locationChangedHandler = (s, e) => Revisions.Instance.ShowSelectedRevisionNote();
            // A camera change also rebuilds the rotate manipulator, so it keeps pace with the new
            // view while a visual is moving.
            _cameraChangedHandler = (s, e) =>
            {
                Revisions.Instance.ShowSelectedRevisionNote();
                UpdateManipulator();
            };
            mainWindow.SizeChanged += _sizeChangedHandler;
            mainWindow.LocationChanged += _locationChangedHandler;
            Viewport3D.MouseMove += Viewport3D_MouseMove;
            Viewport3D.MouseRightButtonDown += Viewport3D_MouseDown;
            Viewport3D.MouseRightButtonUp += Viewport3D_MouseRightButtonUp;
            Viewport3D.KeyDown += Viewport3D_KeyDown;
            Viewport3D.KeyUp += Viewport3D_KeyUp;
            Viewport3D.CameraChanged += _cameraChangedHandler;
        }

        void Viewport3D_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            
        }

        /// <summary>
        /// Does nothing unless a visual is being moved; otherwise it re-attaches the rotate
        /// manipulator to MenuVisual3D with no hit point.
        /// </summary>
        private void UpdateManipulator()
        {
            if (Revisions.Instance.MovingVisual)
                RevisionHelper.AddRotateManipulatortoVisual(Viewport3D.Viewport,
                    (ModelVisual3D)Revisions.Instance.MenuVisual3D, null, _isAltDown);
        }

        /// <summary>
        /// Releasing Space clears the flag and rebuilds the manipulator; the check on _isAltDown
        /// keeps stray releases from rebuilding it.
        /// </summary>
        private void Viewport3D_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space && _isAltDown)
            {
                _isAltDown = false;
                UpdateManipulator();
            }
            // Every key release puts camera rotation back on left click, undoing the empty gesture
            // set on key down.
            var mouseGesture = new MouseGesture {MouseAction = MouseAction.LeftClick};
            Viewport3D.RotateGesture = mouseGesture;
        }

        private void Viewport3D_KeyDown(object sender, KeyEventArgs e)
        {
            // Any key press replaces the rotate gesture with an empty one, so the camera can't be
            // rotated by mouse while a key is down.
            Viewport3D.RotateGesture = new MouseGesture();
            // Auto-repeat sends many key downs while Space is held; the !_isAltDown test limits
            // the rebuild to the first one.
            if (e.Key == Key.Space && !_isAltDown)
            {
                _isAltDown = true;
                UpdateManipulator();
            }
        }

        public void UnregisterEvents()
        {
            MainWindow.SizeChanged -= _sizeChangedHandler;
            MainWindow.LocationChanged -= _locationChangedHandler;
            Viewport3D.MouseMove -= Viewport3D_MouseMove;
            Viewport3D.MouseRightButtonDown -= Viewport3D_MouseDown;
            Viewport3D.CameraChanged -= _cameraChangedHandler;
            Viewport3D.ContextMenu = null;
        }

        /// <summary>
        /// Handles right-button presses. The position is saved first because the context menu logic
        /// in Revisions runs later and hit-tests this point, not the current cursor.
        /// </summary>
        private void Viewport3D_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Revisions.Instance.MouseDownPoint = e.GetPosition(Viewport3D);
            if (Revisions.Instance.MovingVisual)
            {
                // During a move, a manipulator hit is remembered so the menu logic can tell a
                // manipulator drag from a click elsewhere; the event is marked handled so
                // selection is left alone.
                var visual3d = Viewport3D.FindNearestVisual(Revisions.Instance.MouseDownPoint);
                if (visual3d is Manipulator)
                {
                    _selectedManipulator = visual3d as Manipulator;
                }
                e.Handled = true;
                return;
            }
            // Outside a move, hover arrows, notes and highlights are cleared, and _selected is
            // refreshed from the selected note, which may be null.
            RevisionHelper.HideHoverArrow();
            Revisions.Instance.HideAllNotes();
            RevisionHelper.UnselecVisuals(MainWindow, false);
            _selected = Revisions.Instance.SelectedRevisionNote != null ? Revisions.Instance.SelectedRevisionNote.Visual3D : null;

        }

        private Point _mPosition;

        /// <summary>
        /// Hover handler. Work is skipped when the reported position equals the stored one, so
        /// repeated events at one point cost nothing.
        /// </summary>
        private void Viewport3D_MouseMove(object sender, MouseEventArgs e)
        {
            if (_mPosition != e.GetPosition(Viewport3D))
            {
                _mPosition = e.GetPosition(Viewport3D);
                var point3d = Viewport3D.FindNearestPoint(_mPosition);
                var visual = Viewport3D.FindNearestVisual(_mPosition);
                if (Revisions.Instance.MenuVisual3D != null)
                {
                    var visual3D = Revisions.Instance.MenuVisual3D;
                    // Rebuilds the rotate manipulator at the hit point only when the menu visual
                    // has a revision whose manipulator has a rotateXManipulator, the cursor is
                    // over a RotateManipulator and a surface point was found.
                    if (Revisions.Instance.Contains(visual3D) && Revisions.Instance[visual3D].Manipulator != null && Revisions.Instance[visual3D].Manipulator.rotateXManipulator != null && visual is RotateManipulator && point3d.HasValue)
                    {
                        var point3D = point3d.Value;
                        if (e.RightButton != MouseButtonState.Pressed)
                            RevisionHelper.AddRotateManipulatortoVisual(Viewport3D.Viewport,
                                (ModelVisual3D)Revisions.Instance.MenuVisual3D, point3D, _isAltDown);
                    }
                }
                // Hover highlighting is skipped while either button is held, so dragging doesn't
                // repaint teeth.
                if (e.RightButton == MouseButtonState.Pressed || e.LeftButton == MouseButtonState.Pressed)
                    return;
                RevisionHelper.HideHoverArrow();
                var nearest = Viewport3D.FindNearestVisual(e.GetPosition(Viewport3D));
                if (nearest == null) return;
                // Hovering a visual other than the selected one clears highlights and applies the
                // hover look at the hit point.
                if (_selected == null || nearest != _selected)
                {
                    RevisionHelper.UnselecVisuals(MainWindow, true);
                    var nearestPoint = Viewport3D.FindNearestPoint(e.GetPosition(Viewport3D));
                    if (nearestPoint != null) RevisionHelper.HoverVisual(nearest, nearestPoint.Value);
                }
                // On the selected visual, the selected-hover material is applied and the method
                // returns without updating _lastHover; an exception here is caught and ignored,
                // and execution reaches the _lastHover assignment.
                if (nearest == _selected)
                {
                    try
                    {
                        var geometryModel3D = nearest.GetGeometryModel3D();
                        if (geometryModel3D != null)
                            geometryModel3D.Material = Materials.ToothSelectedHover;
                        return;
                    }
                    catch 
                    {
                   
                    }
                }
                else
                {
                    // On entering a new visual, the old one goes back to ToothWithNote when a
                    // revision exists for it, otherwise to ToothNormal; exceptions, as when
                    // _lastHover is still null, are ignored.
                    if (_lastHover != nearest)
                    {
                        try
                        {
                            var geometryModel3D = _lastHover.GetGeometryModel3D();
                            if (geometryModel3D != null)
                                geometryModel3D.Material = Revisions.Instance.Contains(_lastHover)
                                    ? Materials.ToothWithNote
                                    : Materials.ToothNormal;
                        }
                        catch 
                        {
                    
                        }
                        
                    }
                }
                _lastHover = nearest;
            }
        }
    }
}
