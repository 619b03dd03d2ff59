/*
 * Turns pointer and keyboard input on a Helix 3D viewport into edits of the treatment scene:
 * selecting, hovering, dragging brackets, attachments and trim-line or reference points,
 * wheel-driven adjustments and single-key shortcuts. A press records what lies under the cursor in
 * DownVisual and DownManipulator, and for trim-line spheres also in DownTrimLinePoint and
 * DownTrimLineBase. Mouse moves drag only that captured object. The release compares its own hit
 * with the press target to decide between selecting, clearing the selection or doing nothing, then
 * resets all four. Selection flows out through the VisualSelected, VisualHover and AllDeselected
 * events, while modes live in context-menu items that properties read back by header text. The
 * main window and view model are reached through Application.Current on every access, and the
 * mouse button handlers are attached only by AttachEvents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviLio;
using GarroLix.Aligners;
using DalreMex.Modeling;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using DalreMex;
using DalreMex.Aligners;
using g3;
using GarroLix.Tools;
using Converter.Tools;
using GarroTor;
using System.Windows;
using System.Windows.Media.Effects;
using System.IO;
using DalreMex.VM;
using System.Windows.Controls.Primitives;
using GarroLix.Treatments;
using System.Xml.Serialization;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using TorviLio.Tools;
using DalreMex.Modifications;
using System.Windows.Input;
using System.Reflection;
using DalreMex.Extensions;
using GarroLix.Modeling;
using GarroLix.VM;

namespace DalreMex
{
    /// <summary>
    /// Helix viewport that turns mouse and keyboard input into selection, hover, drag and shortcut
    /// actions on the treatment visuals. It reaches the main window and view model through
    /// Application.Current.
    /// </summary>
    public class GalronexViewPort : HelixViewport3D
    {
        #region Classes
        #region Events

        #region InvisibleMode
        /// <summary>
        /// Raised when the "Active" item is clicked and when the slider moves; each event carries
        /// both the on/off flag and the current 0 to 1 value, so listeners never need to read this
        /// control's properties.
        /// </summary>
        public event EventHandler<InvisibleModeEventArgs> InvisibleModeChanged;
        protected virtual void OnInvisibleModeChanged(InvisibleModeEventArgs e)
        {
            // The delegate is copied to a local before the null check, so a handler removed
            // between the check and the call cannot turn the call into a null dereference.
            EventHandler<InvisibleModeEventArgs> handler = InvisibleModeChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        #region Selected
        /// <summary>
        /// The constructor subscribes GalronexViewPort_VisualSelected, which sets the IsSelected
        /// flags; any other subscriber added later runs after it and therefore already sees the
        /// updated flags.
        /// </summary>
        public event EventHandler<VisualSelectedEventArgs> VisualSelected;
        /// <summary>
        /// Raises VisualSelected only for IClickable visuals, so a null selection skips the event
        /// but still refreshes the couple button and the detail borders. The event is invoked
        /// without a null check, so at least one handler must be attached; the constructor attaches
        /// one.
        /// </summary>
        public void OnVisualSelected(Visual3D selectedVisual, MouseEventArgs mouseButtonEventArgs, Vector3D vector, Point3D? point, int? positionIndex, RayMeshGeometry3DHitTestResult hit)
        {
            if (selectedVisual is IClickable)
            {
                VisualSelected(this, new VisualSelectedEventArgs(selectedVisual, mouseButtonEventArgs, vector, point, positionIndex, hit));
            }

            // These two refreshes run after the VisualSelected handlers, so the IsSelected flags
            // they read already reflect this click, including when the click cleared everything.
            ShowCoupleBn();

            FinishedSelecting();
        }
        /// <summary>
        /// Collapses the detail borders belonging to other selection kinds. The print-bar branch is
        /// the only one that makes its own border visible.
        /// </summary>
        private void FinishedSelecting()
        {
            // The five checks are independent ifs, not an else-if chain, so several can run in one
            // call. SelectedTooth also returns the tooth of a selected bracket, so selecting a
            // bracket runs this branch and collapses the other borders.
            if (SelectedTooth != null)
            {
                this.MainWindow.SelectedAttachmentBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedPonticBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedGumBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Collapsed;
            }

            // SelectedAttachment comes from VsiList through SelectedVisual3, a different list from
            // the one SelectedTooth reads, so this branch and the tooth branch can both run in the
            // same call.
            if (SelectedAttachment != null)
            {
                this.MainWindow.SelectedToothBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedPonticBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedGumBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Collapsed;
            }

            if (SelectedPontic != null)
            {
                this.MainWindow.SelectedToothBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedAttachmentBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedGumBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Collapsed;
            }

            if (SelectedBase != null)
            {
                this.MainWindow.SelectedToothBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedAttachmentBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedPonticBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Collapsed;
            }

            // This branch comes last, so its Visible setting wins over the collapse of the same
            // border by any earlier branch in this call.
            if (SelectedPrintBar != null)
            {
                this.MainWindow.SelectedToothBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedAttachmentBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedPonticBorder.Visibility = Visibility.Collapsed;
                this.MainWindow.SelectedPrintbarBorder.Visibility = Visibility.Visible;
            }


        }
        /// <summary>
        /// The couple button appears only with the admin panel visible, exactly two selected
        /// visuals (one tooth and one bracket), and when the two are not already linked to each
        /// other. Any exception leaves the button collapsed.
        /// </summary>
        private void ShowCoupleBn()
        {
            try
            {
                // SelectedVisuals counts only Galronex visuals that are children of the upper or
                // lower model, so a selected visual outside those two models does not count toward
                // the two.
                if (this.MainWindow.AdminPanel.Visibility == Visibility.Visible && SelectedVisuals.Count() == 2)
                {
                    // The tooth and bracket are read from MainWindow.ViewPort1 rather than from
                    // this instance, while the count above uses this instance's selection.
                    var tooth = this.MainWindow.ViewPort1.SelectedVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault();
                    var bracket = this.MainWindow.ViewPort1.SelectedVisuals.OfType<BracketGalronexVisual3D>().FirstOrDefault();
                    // Worked case: tooth T with MyBracket B, and B.MyTooth is T. Then none of the
                    // four tests is true, so the pair is already coupled and the button stays
                    // collapsed. If T has no bracket yet, the first test alone shows it.
                    if (tooth != null && bracket != null && (tooth.MyBracket == null || bracket.MyTooth == null || !Object.Equals(tooth.MyBracket.MyTooth, bracket.MyTooth) || !Object.Equals(tooth.MyBracket, bracket)))
                    {
                        this.MainWindow.ReviseSetupControl.CoupleBn.Visibility = Visibility.Visible;
                        return;
                    }
                }
            }
            catch
            { }

            this.MainWindow.ReviseSetupControl.CoupleBn.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Hover
        public event EventHandler<VisualSelectedEventArgs> VisualHover;
        /// <summary>
        /// Unlike OnVisualSelected this raise is null-checked, so hovering works with no
        /// subscribers; it passes on the hit visual even when it is null.
        /// </summary>
        public void OnVisualHover(Visual3D selectedVisual, MouseEventArgs mouseEventArgs, Vector3D vector, Point3D? point, int? positionIndex, RayMeshGeometry3DHitTestResult hit)
        {
            if (VisualHover != null)
            {
                VisualHover(this, new VisualSelectedEventArgs(selectedVisual, mouseEventArgs, vector, point, positionIndex, hit));
            }
        }
        #endregion

        #region AllDeselected
        public event EventHandler<MouseEventArgs> AllDeselected;
        /// <summary>
        /// Does nothing unless VisualSelected has subscribers. With them it refreshes the view
        /// model before notifying the AllDeselected listeners.
        /// </summary>
        public void OnAllDeselected(MouseEventArgs mouseButtonEventArgs)
        {
            if (VisualSelected != null)
            {
                // The view model is refreshed before the AllDeselected listeners run, so they
                // observe the state after the update rather than before it.
                MainViewModel.Update(false);
                if (AllDeselected != null)
                {
                    AllDeselected(this, mouseButtonEventArgs);
                }
            }
        }
        #endregion

        #endregion
        #endregion

        #region Constructors
        /// <summary>
        /// Builds the context menu. Every item starts collapsed, so CanShowContextMenu stays false
        /// until a mode makes some item visible.
        /// </summary>
        public GalronexViewPort()
        {
            // Subscribing here also makes VisualSelected non-null for every instance, which
            // OnVisualSelected's unchecked invoke and OnAllDeselected's subscriber check both
            // depend on.
            VisualSelected += GalronexViewPort_VisualSelected;
            this.MouseMove += GalronexViewPort_MouseMove;


            // The menu exists before any item is created because CreateItem is called on it; the
            // properties that look up items by header rely on these items being added here.
            GalronexContextMenu = new GalronexContextMenu();

            // The parent item holds a checkable "Active" child and a Slider; the slider is a plain
            // child of that submenu, not a MenuItem.
            MenuItem itemInvisibleMode = new MenuItem() { Header = "Invisible Mode" };
            MenuItem itemInvisibleModeActive = new MenuItem() { Header = "Active", IsCheckable = true };
            itemInvisibleModeActive.Click += invisibleMode_Click;
            itemInvisibleMode.Items.Add(itemInvisibleModeActive);
            var itemInvisibleModeSlider = new Slider()
            {
                Minimum = 0,
                Maximum = 100,
                Interval = 1,
                Width = 100,
                Value = 15
            };
            itemInvisibleModeSlider.ValueChanged += invisibleModeSlider_ValueChanged;
            // Kept in step with the slider's initial value of 15 on the 0 to 100 scale; the slider
            // handler divides by 100 the same way.
            InvisibleModeValue = 0.15;
            itemInvisibleMode.Items.Add(itemInvisibleModeSlider);
            // Collapsed like every other item here; BasicMode collapses it again, and nothing in
            // this class makes it visible.
            itemInvisibleMode.Visibility = Visibility.Collapsed;
            GalronexContextMenu.Items.Add(itemInvisibleMode);


            // This item and the others below are also looked up later by their header text, so
            // renaming a header breaks GetMenuItem and every property that reads the item.
            MenuItem itemDoctorTransformations = GalronexContextMenu.CreateItem("Show Doctor's Transformations");
            // Checked from the start, so ShowDoctorsTransformation reads true until a user
            // unchecks it; a TransformClick from the revise setup control checks it again.
            itemDoctorTransformations.IsCheckable = true;
            itemDoctorTransformations.IsChecked = true;
            itemDoctorTransformations.Visibility = Visibility.Collapsed;

            // Kept as a property because the Space key toggles it and its Click handler can reset
            // it.
            SingleObject = GalronexContextMenu.CreateItem("Show Single Object");
            SingleObject.IsCheckable = true;
            SingleObject.Click += SingleObject_Click;
            SingleObject.Visibility = Visibility.Collapsed;


            // These handlers only receive keys while this control or one of its children has
            // keyboard focus, as usual for WPF keyboard events.
            this.KeyDown += new KeyEventHandler(GalronexViewPort_KeyDown);
            this.KeyUp += new KeyEventHandler(GalronexViewPort_KeyUp);
            this.MouseWheel += GalronexViewPort_MouseWheel;


            // Checked by default, so ToothAxisMode is true until the Show Tooth Axis item is
            // unchecked; that handler also clears this item.
            var itemToothAxis = GalronexContextMenu.CreateItem("Tooth Axis Mode");
            itemToothAxis.IsChecked = true;
            itemToothAxis.IsCheckable = true;
            itemToothAxis.Visibility = Visibility.Collapsed;
            // Unchecked by default; the Alt wheel adjustments of bracket height and mesial-distal
            // value only run while this item is checked.
            MenuItem itemBracketPrecision = GalronexContextMenu.CreateItem("Bracket Precision Mode");
            itemBracketPrecision.IsChecked = false;
            itemBracketPrecision.IsCheckable = true;
            itemBracketPrecision.Visibility = Visibility.Collapsed;
            MenuItem itemToothSymmetry = GalronexContextMenu.CreateItem("Tooth Symmetry Mode");
            itemToothSymmetry.IsChecked = false;
            itemToothSymmetry.IsCheckable = true;
            itemToothSymmetry.Visibility = Visibility.Collapsed;
            MenuItem itemShowToothOrientation = GalronexContextMenu.CreateItem("Show Tooth Axis");
            itemShowToothOrientation.IsChecked = false;
            itemShowToothOrientation.IsCheckable = true;
            itemShowToothOrientation.Visibility = Visibility.Collapsed;
            // Checking shows axis visuals on every tooth that has one, and unchecking hides them;
            // both handlers also flip Tooth Axis Mode to match.
            itemShowToothOrientation.Checked += ShowToothAxis_Checked;
            itemShowToothOrientation.Unchecked += ShowToothAxis_Unchecked;
            ToothNumberingMode = GalronexContextMenu.CreateItem("Tooth Numbering Mode");
            ToothNumberingMode.IsChecked = false;
            ToothNumberingMode.IsCheckable = true;
            ToothNumberingMode.Visibility = Visibility.Collapsed;

            // The item state is mirrored into the MovePlaneWithTooths property by its two
            // handlers, and the property is seeded from the item right after creation so both
            // start false.
            MenuItem itemMovePlaneWithTooths = GalronexContextMenu.CreateItem("Move Plane With Teeth");
            itemMovePlaneWithTooths.IsChecked = false;
            itemMovePlaneWithTooths.IsCheckable = true;
            itemMovePlaneWithTooths.Visibility = Visibility.Collapsed;
            itemMovePlaneWithTooths.Checked += movePlaneWithTooths_Checked;
            itemMovePlaneWithTooths.Unchecked += movePlaneWithTooths_Unchecked;
            MovePlaneWithTooths = itemMovePlaneWithTooths.IsChecked;

            ArchWireEditMode = GalronexContextMenu.CreateItem("Arch Wire Edit Mode");
            // IsChecked is set before the handlers are attached, so construction does not fire the
            // Checked cascade that turns on wire plane edit mode and the wire.
            ArchWireEditMode.IsChecked = true;
            ArchWireEditMode.IsCheckable = true;
            ArchWireEditMode.Checked += ArchWireEditMode_Checked;
            ArchWireEditMode.Unchecked += ArchWireEditMode_Unchecked;
            ArchWireEditMode.Visibility = Visibility.Collapsed;


            WirePlaneEditMode = GalronexContextMenu.CreateItem("Wire Plane Edit Mode");
            // Same order as above: the initial true state is set before subscribing, so
            // WirePlaneEditMode_Checked does not run during construction.
            WirePlaneEditMode.IsChecked = true;
            WirePlaneEditMode.IsCheckable = true;
            WirePlaneEditMode.Checked += WirePlaneEditMode_Checked;
            WirePlaneEditMode.Unchecked += WirePlaneEditMode_Unchecked;
            WirePlaneEditMode.Visibility = Visibility.Collapsed;


            ShowWire = GalronexContextMenu.CreateItem("Show Wire");
            // Set before subscribing, so ShowWire_Checked does not touch the main window's
            // checkbox during construction, when that window may not exist yet.
            ShowWire.IsChecked = true;
            ShowWire.IsCheckable = true;
            ShowWire.Checked += ShowWire_Checked;
            ShowWire.Unchecked += ShowWire_Unchecked;
            ShowWire.Visibility = Visibility.Collapsed;

            var itemJigs = GalronexContextMenu.CreateItem("Show Jigs");

            // Left unchecked by default; IsCheckable lets a click toggle it, which raises Checked
            // or Unchecked.
            itemJigs.IsCheckable = true;
            itemJigs.Checked += jigs_Checked;
            // Both checking and unchecking call Show on every jig; the jig decides its own
            // visibility.
            itemJigs.Unchecked += jigs_Checked;
            itemJigs.Visibility = Visibility.Collapsed;
            try
            {
                // The main window may not exist yet while this control is being constructed; in
                // that case the transform click hook is skipped.
                if ((MainWindow)System.Windows.Application.Current.MainWindow != null)
                {
                    var setup = (MainWindow)System.Windows.Application.Current.MainWindow != null ? ((MainWindow)System.Windows.Application.Current.MainWindow).ReviseSetupControl : null;
                    if (setup != null)
                    {
                        // Hooks the revise setup control so a transform click forces "Show
                        // Doctor's Transformations" back on.
                        setup.TransformClick += ReviseSetupControl_TransformClick;
                    }
                }
            }
            catch
            { }


        }

        /// <summary>
        /// Whichever mouse button does not rotate is used for picking. With left-click rotation,
        /// picking moves to the right button; otherwise the right-button handlers are bound to the
        /// left button.
        /// </summary>
        public void AttachEvents()
        {
            if (this.RotateGesture.MouseAction == MouseAction.LeftClick)
            {
                // Call this once, after RotateGesture has been set; each call adds another
                // subscription, so calling it twice makes every press and release run its handler
                // twice.
                this.MouseRightButtonUp += this.GalronexViewPort_MouseRightButtonUp;
                this.MouseRightButtonDown += this.GalronexViewPort_MouseRightButtonDown;
            }
            else
            {
                // The right-button handlers are reused as-is for the left button; their names do
                // not change which button they serve.
                this.MouseLeftButtonUp += this.GalronexViewPort_MouseRightButtonUp;
                this.MouseLeftButtonDown += this.GalronexViewPort_MouseRightButtonDown;
            }
        }
        /// <summary>
        /// Ctrl held adds to the selection; otherwise every other visual in both visual lists is
        /// deselected.
        /// </summary>
        private void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            // A visual that is not ISelectable, or a null visual, leaves galronexVisual null; no
            // visual equals null, so without Ctrl every visual in both lists is deselected.
            var galronexVisual = e.SelectedVisual as ISelectable;
            if (galronexVisual != null)
            {
                galronexVisual.IsSelected = true;
            }

            // Only the left Ctrl key is tested, so holding right Ctrl still replaces the
            // selection.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                foreach (var v in MainViewModel.AllVisuals.Where(p => !Object.Equals(p, galronexVisual)))
                    (v).IsSelected = false;

                // AllVisuals2 is filtered with OfType, so items in it that are not ISelectable are
                // skipped rather than cast.
                foreach (var v in MainViewModel.AllVisuals2.OfType<ISelectable>().Where(p => !Object.Equals(p, galronexVisual)))
                {
                    v.IsSelected = false;
                }
            }
        }

        public void ShowWire_Checked(object sender, RoutedEventArgs e)
        {


            // Copies the menu item's state into the main window's checkbox so the two controls
            // agree.
            this.MainWindow.control.ShowWireCb.IsChecked = ShowWire.IsChecked;
            this.MainWindow.ShowWireButton.IsChecked = true;
            MainViewModel.Update(false);
        }
        /// <summary>
        /// Syncs both the wire checkbox and the wire button to ShowWire's current state, without
        /// changing ShowWire itself.
        /// </summary>
        public void ArchWireEditMode_Unchecked(object sender, RoutedEventArgs e)
        {


            this.MainWindow.control.ShowWireCb.IsChecked = ShowWire.IsChecked;
            this.MainWindow.ShowWireButton.IsChecked = ShowWire.IsChecked;
            MainViewModel.Update(false);
        }
        private void ShowWire_Unchecked(object sender, RoutedEventArgs e)
        {

            // Hiding the wire also leaves wire plane edit mode, since that mode needs the wire
            // shown.
            this.WirePlaneEditMode.IsChecked = false;

            // When wire plane edit mode was checked, unchecking it above fires
            // WirePlaneEditMode_Unchecked, which also calls Update, so one uncheck can refresh the
            // model twice.
            MainViewModel.Update(false);
        }

        public MenuItem ShowWire { get; set; }

        private void WirePlaneEditMode_Unchecked(object sender, RoutedEventArgs e)
        {
            MainViewModel.Update(false);
        }

        private void WirePlaneEditMode_Checked(object sender, RoutedEventArgs e)
        {
            // Wire plane editing and the occlusogram checkbox are not left on together; entering
            // this mode clears the checkbox.
            var control = ((MainWindow)System.Windows.Application.Current.MainWindow).control;
            control.OcclussogramCb.IsChecked = false;

            // If the wire was hidden, this fires ShowWire_Checked, which syncs the wire controls
            // and refreshes the model before the Update on the next line.
            this.ShowWire.IsChecked = true;
            MainViewModel.Update(false);
        }

        /// <summary>
        /// Checks both arch models, so a visual is removed from whichever of them holds it; null is
        /// ignored.
        /// </summary>
        public void RemoveIfExist(Visual3D visual)
        {
            if (visual != null && this.MainWindow.MainViewModel.UpperModel.Children.Contains(visual))
            {
                this.MainWindow.MainViewModel.UpperModel.Children.Remove(visual);
            }
            if (visual != null && this.MainWindow.MainViewModel.LowerModel.Children.Contains(visual))
            {
                this.MainWindow.MainViewModel.LowerModel.Children.Remove(visual);
            }
        }

        /// <summary>
        /// Adds only to the upper model, whatever the visual's arch; a visual already present is
        /// not added twice.
        /// </summary>
        public void AddIfNotExist(Visual3D visual)
        {
            if (visual != null && !this.MainWindow.MainViewModel.UpperModel.Children.Contains(visual))
            {
                this.MainWindow.MainViewModel.UpperModel.Children.Add(visual);
            }
        }

        private void ArchWireEditMode_Checked(object sender, RoutedEventArgs e)
        {

            // Arch wire edit mode turns on wire plane edit mode and the wire display together.
            this.WirePlaneEditMode.IsChecked = true;
            this.ShowWire.IsChecked = true;
            MainViewModel.Update(false);
        }
        public MenuItem WirePlaneEditMode { get; set; }
        public MenuItem ArchWireEditMode { get; set; }

        #endregion

        #region Private Methods

        private void movePlaneWithTooths_Checked(object sender, RoutedEventArgs e)
        {
            MovePlaneWithTooths = true;
            // Moving the plane with the teeth also unchecks the base checkbox in the main window;
            // unchecking this mode does not restore it.
            this.MainWindow.control.ShowBaseCb.IsChecked = false;
        }

        private void movePlaneWithTooths_Unchecked(object sender, RoutedEventArgs e)
        {
            MovePlaneWithTooths = false;
        }

        /// <summary>
        /// The wheel has several independent effects that can fire together. A selected attachment
        /// is scaled along Y, Z or X by 1% per notch depending on the held modifiers. Every
        /// stripper changes size by 0.1. Without modifiers the wheel zooms the camera.
        /// </summary>
        private void GalronexViewPort_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // SelectedVisual3 reads the first selected item of VsiList, so an attachment counts
            // only when it is the first selected entry there.
            AttachmentVsiVisual att = this.SelectedVisual3 as AttachmentVsiVisual;

            if (att != null)
            {
                // The factor depends only on the sign of Delta, not on its size; a turn reported
                // as -240 still scales by 0.99 once.
                var factor = 1.01;
                if (e.Delta < 0)
                {
                    factor = .99;
                }

                // The three modifier tests are independent: Shift plus Ctrl scales both Y and Z by
                // the same factor in one event.
                if (Keyboard.IsKeyDown(Key.LeftShift))
                {
                    MainWindow.ScaleAttachment(att, factor, "Y");
                }
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    MainWindow.ScaleAttachment(att, factor, "Z");
                }
                if (Keyboard.IsKeyDown(Key.LeftAlt))
                {
                    MainWindow.ScaleAttachment(att, factor, "X");
                }
                // The revision event is raised for a selected attachment even when no modifier was
                // held and nothing was scaled.
                att.OnRevisionTransformed(new EventArgs());
            }
            // Every stripper resizes on every wheel event, whatever modifiers are held and whether
            // or not anything is selected. Example: a size of 1.0 becomes 1.1 on a forward turn.
            // No bound is applied to the new size here.
            foreach (var stripper in this.MainViewModel.Strippers)
            {
                var delta = 0.1;

                if (e.Delta < 0)
                {
                    delta = delta * -1;
                }

                var size = stripper.Size + delta;
                stripper.Size = size;
                stripper.ChangeBoxSize(size);
            }


            // Zoom is re-enabled only when no modifier is held, so modified wheel turns never also
            // zoom.
            if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.LeftAlt) && !Keyboard.IsKeyDown(Key.RightAlt))
            {
                // Returning here means every branch below runs only while at least one of the
                // tested modifiers is held.
                this.IsZoomEnabled = true;
                return;
            }

            if (Keyboard.IsKeyDown(Key.LeftCtrl) && this.MainWindow.ReviseSetupControl.Visibility == Visibility.Visible)
            {
                if (this.SelectedVisual is IWireScrollable wirescroll)
                {
                    // The raw Delta is passed, typically 120 or -120 per notch, with the Shift
                    // state as the second argument.
                    wirescroll.Scroll((int)e.Delta, Keyboard.IsKeyDown(Key.LeftShift), false);
                }
            }

            // Left Alt changes the specified bracket height by 0.1 per notch. It only works in
            // precision mode with the revise setup visible and a height already specified.
            if (Keyboard.IsKeyDown(Key.LeftAlt) && this.MainWindow.ReviseSetupControl.Visibility == Visibility.Visible && this.SelectedTooth != null && this.SelectedTooth.AxisToothVisual != null && this.ShowBracketPrecision)
            {
                var factor = 0.1;

                // Example: a specified height of 5.0 becomes 5.1 after a forward notch and 4.9
                // after a backward one; the size of Delta does not matter, only its sign.
                if (this.SelectedTooth.SpecifiedBracketHeight != null)
                {
                    if (e.Delta > 0)
                    {
                        this.SelectedTooth.SpecifiedBracketHeight += factor;
                    }
                    else
                    {
                        this.SelectedTooth.SpecifiedBracketHeight -= factor;
                    }

                    // The redraw here differs from the Right Alt branch only in the fourth
                    // argument, which is true here and false there.
                    this.SelectedTooth.AddBox(false, false, true, true, false, true, false);
                }
            }

            // Right Alt changes the mesial-distal value instead, but the guard still tests the
            // height for null.
            if (Keyboard.IsKeyDown(Key.RightAlt) && this.MainWindow.ReviseSetupControl.Visibility == Visibility.Visible && this.SelectedTooth != null && this.SelectedTooth.AxisToothVisual != null && this.ShowBracketPrecision)
            {
                var factor = 0.1;

                if (this.SelectedTooth.SpecifiedBracketHeight != null)
                {
                    if (e.Delta > 0)
                    {
                        this.SelectedTooth.SpecifiedBracketMesialDistal += factor;
                    }
                    else
                    {
                        this.SelectedTooth.SpecifiedBracketMesialDistal -= factor;
                    }

                    this.SelectedTooth.AddBox(false, false, true, false, false, true, false);
                }
            }




            // Shift alone applies torque to the selected bracket. Shift combined with 1 to 4 edits
            // the wing geometry of a bracket fixed to the wire.
            if (Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.D1) && !Keyboard.IsKeyDown(Key.D2) && !Keyboard.IsKeyDown(Key.D3) && !Keyboard.IsKeyDown(Key.D4))
            {
                // The raw Delta goes to ApplyTorque, so a faster wheel that reports a larger Delta
                // applies a proportionally larger value.
                BracketGalronexVisual3D someBracketd = SelectedBracket;
                if (someBracketd != null)
                {
                    someBracketd.ApplyTorque(e.Delta);
                }
            }

            // The digit branches are independent ifs: holding Shift with 1 and 2 together changes
            // both the separation and the margins in one event.
            if (Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.D1))
            {
                BracketGalronexVisual3D someBracket = this.SelectedBracket;

                if (someBracket != null)
                {
                    if (someBracket.FixedToWire)
                    {
                        // A standard wheel notch of 120 changes the separation by 0.05.
                        someBracket.WingSeparation = someBracket.WingSeparation + (e.Delta / 2400d);
                        // The zero-delta Scroll call follows each wing edit and runs only for a
                        // bracket fixed to the wire.
                        someBracket.Scroll(0, false, false);
                    }
                }
            }
            if (Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.D2))
            {
                BracketGalronexVisual3D someBracket = this.SelectedBracket;

                if (someBracket != null)
                {
                    if (someBracket.FixedToWire)
                    {
                        // One notch changes a margin by 0.024; key 2 changes both margins, key 3
                        // only the mesial one, key 4 only the distal one.
                        someBracket.MesialWingMargin = someBracket.MesialWingMargin + (e.Delta / 5000d);
                        someBracket.DistalWingMargin = someBracket.DistalWingMargin + (e.Delta / 5000d);
                        someBracket.Scroll(0, false, false);
                    }
                }
            }

            if (Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.D3))
            {
                BracketGalronexVisual3D someBracket = this.SelectedBracket;

                if (someBracket != null)
                {
                    if (someBracket.FixedToWire)
                    {
                        someBracket.MesialWingMargin = someBracket.MesialWingMargin + (e.Delta / 5000d);
                        someBracket.Scroll(0, false, false);
                    }
                }
            }

            if (Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.D4))
            {
                BracketGalronexVisual3D someBracket = this.SelectedBracket;

                if (someBracket != null)
                {
                    if (someBracket.FixedToWire)
                    {
                        someBracket.DistalWingMargin = someBracket.DistalWingMargin + (e.Delta / 5000d);
                        someBracket.Scroll(0, false, false);
                    }
                }
            }
        }
        private void GalronexViewPort_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl)
            {

                // ToList takes a snapshot first, so the per-tooth call can change the visual
                // collections without breaking the enumeration.
                foreach (var vis in this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.AxisToothVisual != null && p.AxisToothVisual.MandatoryOnScreen).ToList())
                {
                    RemoveTempAxisManipulator(vis);
                }
            }
            // Only Ctrl and Shift re-enable zoom on release; releasing Alt does not, and zoom then
            // waits for the next wheel turn without modifiers.
            if (e.Key == Key.LeftCtrl || e.Key == Key.LeftShift)
            {
                this.IsZoomEnabled = true;
            }


            if (e.Key == Key.T)
            {
                // T repaints every on-screen Galronex visual on both key down and key up.
                foreach (var vis in this.GalronexScreenVisuals())
                {
                    vis.Paint();
                }
            }

            // Releasing T with exactly two teeth selected on the same arch spreads space between
            // them for the current section. It then splits the aligners, records an undo step and
            // refreshes the checkpoint and movement table.
            if (e.Key == Key.T)
            {
                // The teeth are taken from AllVisuals by their IsSelected flags, so a selected
                // tooth counts even when it is not on screen.
                var lSelected = this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.IsSelected).ToList();
                if (lSelected.Count == 2 && lSelected[0].ParentTheModel.Arch == lSelected[1].ParentTheModel.Arch)
                {
                    var arch = lSelected[0].ParentTheModel.Arch;
                    // This assumes a base exists for that arch; otherwise the null access below
                    // throws.
                    var b = this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch).FirstOrDefault();

                    var Section = this.MainViewModel.ModelStatus.Section;
                    IDictionary<string, Tuple<double, Vector3d>> sdis = new Dictionary<string, Tuple<double, Vector3d>>();
                    // Each result is keyed by tooth ObjectId and holds a distance plus a
                    // direction. The dictionary created on the line above is replaced by this
                    // call.
                    sdis = this.MainViewModel.SpaceDistribution(lSelected[0].ObjectId, lSelected[1].ObjectId, b.ParentTheModel.Arch, Section, true);
                    foreach (var mov in sdis)
                    {
                        // First throws if no tooth has the returned ObjectId, so every key must
                        // name an existing tooth.
                        var tooth = this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ObjectId == mov.Key);
                        // The aligner for the current section is taken from the tooth's Aligners,
                        // indexed by the section number.
                        var aligner = tooth.Aligners[this.MainViewModel.ModelStatus.Section];
                        // Each tooth moves along the direction returned for it, scaled by the
                        // returned distance.
                        aligner.Transformation = Transform3DHelper.CombineTransform(aligner.Transformation, new TranslateTransform3D(mov.Value.Item2.x * mov.Value.Item1, mov.Value.Item2.y * mov.Value.Item1, mov.Value.Item2.z * mov.Value.Item1));
                        // Example: distance 0.5 with direction (1, 0, 0) appends a translation of
                        // (0.5, 0, 0), and the tooth's visual takes the new aligner transform.
                        tooth.Transform = aligner.Transformation;
                    }
                    // Aligners are split only after every tooth has moved, so each split sees the
                    // final positions.
                    foreach (var mov in sdis)
                    {
                        var tooth = this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ObjectId == mov.Key);
                        this.MainViewModel.ActualSplitAligners(tooth, false);
                    }

                    // The undo entry type is chosen by the arch of the two teeth, so undo restores
                    // the arch that was split.
                    this.MainViewModel.AddUndoAction(arch == Arches.Upper ? ActionType.UpperSplitToothAligner : ActionType.LowerSplitToothAligner);

                    // The checkpoint icon is loaded from an Images folder beside the executing
                    // assembly, using an absolute file URI.
                    this.MainViewModel.mainWindow.CheckPointBn.Source = new BitmapImage(new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/flat20r.png"), UriKind.Absolute));
                    this.MainViewModel.mainWindow.CheckPointActive = true;
                    this.MainViewModel.mainWindow.UpdateNumberOfCheckPoints();

                    this.MainViewModel.mainWindow.ClearBarTableofMovements();
                    Arches ArchType;
                    // The movement table is refilled for the upper arch when its button is the
                    // default button, otherwise for the lower arch.
                    if (this.MainViewModel.mainWindow.BarTableOfMovementsUpperBn.IsDefault)
                    {
                        ArchType = Arches.Upper;
                    }
                    else
                    {
                        ArchType = Arches.Lower;
                    }
                    this.MainViewModel.mainWindow.FillBarTableofMovements(ArchType);
                    this.MainViewModel.mainWindow.UpdateBarTableOfMovementActiveStep();
                    this.MainViewModel.mainWindow.HighlightBarTableOfMovements();
                }
            }

            // E works as press-and-hold: key down builds the overlay, key up clears the flag so
            // the next press toggles it.
            if (e.Key == Key.E)
            {
                PostTreatmentSuperImpose = false;
            }
        }

        private void RemoveTempAxisManipulator(ToothGalronexVisual3D tooth)
        {
        }

        public MenuItem ToothNumberingMode { get; set; }

        private void jigs_Checked(object sender, RoutedEventArgs e)
        {
            // Called for both check and uncheck; each jig's Show applies its own visibility rule.
            foreach (var jig in this.MainViewModel.AllVisuals.OfType<IJig>())
            {
                jig.Show();
            }
        }

        private void ShowToothAxis_Unchecked(object sender, RoutedEventArgs e)
        {
            // Axis visuals are hidden on every tooth, but manipulators are switched back only on
            // the teeth currently selected.
            foreach (var tooth in this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().ToList())
            {
                tooth.HideToothAxis();
            }

            foreach (var tooth in SelectedTeeth)
            {
                tooth.HideToothAxisManipulator();
                tooth.UpdateManipulator();
            }

            // Looked up by header text, so it depends on the "Tooth Axis Mode" header set in the
            // constructor.
            this.GalronexContextMenu.GetMenuItem("Tooth Axis Mode").IsChecked = false;
        }

        /// <summary>
        /// Shift held resets the axis of selected teeth to identity before showing it. Each axis
        /// visual is added to its arch's model only once.
        /// </summary>
        private void ShowToothAxis_Checked(object sender, RoutedEventArgs e)
        {
            // ToList takes a snapshot, because adding axis visuals to the arch models below
            // changes the scene during the loop.
            foreach (var tooth in this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.AxisToothVisual != null).ToList())
            {
                // The Shift reset applies only to selected teeth; other teeth keep their axis
                // transform.
                if (tooth.IsSelected && Keyboard.IsKeyDown(Key.LeftShift))
                {
                    tooth.AxisToothVisual.OriginalTransform3D = Transform3D.Identity;
                    tooth.AxisToothVisual.Transform = tooth.AxisToothVisual.GetFinalTransform3D();
                }

                // Any exception for one tooth is swallowed, so one tooth's failure does not stop
                // the rest from being processed.
                try
                {
                    // Every arch other than Upper is treated as lower, and Show runs only when the
                    // axis visual is newly added.
                    if (tooth.ParentTheModel.Arch == Arches.Upper)
                    {
                        if (!this.MainViewModel.UpperModel.Children.Contains(tooth.AxisToothVisual))
                        {
                            this.MainViewModel.UpperModel.Children.Add(tooth.AxisToothVisual);
                            tooth.Show();
                        }
                    }
                    else if (!this.MainViewModel.LowerModel.Children.Contains(tooth.AxisToothVisual))
                    {
                        this.MainViewModel.LowerModel.Children.Add(tooth.AxisToothVisual);
                        tooth.Show();
                    }
                }
                catch
                { }
            }

            // For selected teeth the regular manipulator is swapped for the axis manipulator, the
            // reverse of what the Unchecked handler does.
            foreach (var tooth in SelectedTeeth)
            {
                tooth.ShowAxisManipulator();
                tooth.RemoveManipulator();
            }

            this.GalronexContextMenu.GetMenuItem("Tooth Axis Mode").IsChecked = true;
        }

        private void GalronexViewPort_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl)
            {
                // The Ctrl handling runs unless the portal is "weltera" with a Doctor role or no
                // role.
                if (!(App.Portal == "weltera") || (App.UserRole != null && App.UserRole != "Doctor"))
                {
                    if (this.MainWindow.CanMakeMovements)
                    {
                        var teethInCtrl = this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.AxisToothVisual != null && p.ShouldManipulatorBeOnScreen).ToList();
                        foreach (var tooth in teethInCtrl)
                        {
                        }
                    }
                }
            }

            if (e.Key == Key.LeftShift)
            {
                // Only the attachment captured by the current press is notified, so Shift does
                // nothing to an attachment unless a button is held over it.
                AttachmentVsiVisual att = DownVisual as AttachmentVsiVisual;
                if (att != null)
                {
                    att.ShiftPressed();
                }
            }

            if (e.Key == Key.R)
            {
                // The visibility check runs before the upper opacity is set to 0, so that zero
                // opacity is what is left when the camera moves.
                this.MainWindow.CheckVisibility();
                this.MainWindow.control.UpperOpacitySlider.Value = 0;

                // IsChecked is a nullable bool; only an explicit false is changed to true, and an
                // indeterminate null is left as it is.
                var junk = this.MainWindow.control.ViewLowerCb.IsChecked;
                if (junk == false)
                {
                    this.MainWindow.control.ViewLowerCb.IsChecked = true;

                }

                // R resets the view: the upper arch becomes fully transparent, the lower arch is
                // shown, and the camera animates over 800 ms.
                CameraHelper.AnimateTo(this.MainWindow.ViewPort1.Camera, new Point3D(0, 190, -220), new Vector3D(0, -190, 0), new Vector3D(0, 0, 1), 800, this.MainWindow.CameraWidth, this.MainWindow.ViewPort1.Viewport);

                // The size-changed handler is invoked directly with null event args to redo the
                // window layout after the camera reset.
                this.MainWindow.MainAppWindow_SizeChanged(this, null);
            }

            // The flag ignores the auto-repeat KeyDown events sent while E is held, so one press
            // toggles the overlay only once.
            if (e.Key == Key.E && !PostTreatmentSuperImpose)
            {
                this.PostTreatmentSuperImpose = true;
                // Alternates between building a pre-treatment overlay of light blue clones at 0.7
                // opacity, simulated at the largest section tick, and removing it.
                if (SuperImposedModelList == null || SuperImposedModelList.Count == 0)
                {
                    SuperImposedModelList = new List<ClonedVisual3D>();
                    // Only ISuperImposable visuals that are on screen are cloned; a visual that is
                    // not a ModelVisual3D gives the clone a null Source.
                    foreach (var visual in this.MainViewModel.AllVisuals.OfType<ISuperImposable>().Where(p => p.OnScreen))
                    {
                        var nVisual = new ClonedVisual3D()
                        {
                            Source = visual as ModelVisual3D,
                            Transform = visual.SimulatedPreTreatmenTransform3D(((int)this.MainWindow.SectionsSlider.Ticks.Max())),
                        };

                        if (nVisual.Content.ToGeometryModel3D() != null)
                        {
                            nVisual.Content.ToGeometryModel3D().Material = MaterialHelper.CreateMaterial(Colors.LightBlue, opacity: 0.7);
                        }



                        // Clones go into the cutting plane group, the same collection the removal
                        // branch searches, so they can be taken out again.
                        this.CuttingPlaneChildrens.Add(nVisual);



                        this.SuperImposedModelList.Add(nVisual);
                    }
                }
                else
                {
                    foreach (ClonedVisual3D visual in SuperImposedModelList)
                    {
                        if (this.CuttingPlaneChildrens.Contains(visual))
                        {
                            this.CuttingPlaneChildrens.Remove(visual);
                        }
                    }
                    // A fresh empty list marks the overlay as removed, so the next E press builds
                    // it again.
                    this.SuperImposedModelList = new List<ClonedVisual3D>();
                }



            }

            if (e.Key == Key.Space)
            {
                // Setting IsChecked in code does not raise the item's Click event, so the guard
                // that unchecks single-object mode without a selection does not run for this
                // toggle.
                this.SingleObject.IsChecked = !this.SingleObject.IsChecked;
                // Tags are shown only if they were hidden and exporting tooth tags is enabled;
                // otherwise they are hidden.
                this.MainWindow.tag_visibility = !this.MainWindow.tag_visibility && this.MainWindow._portalConfig.ExportTagTooth ? true : false;
                foreach (var tooth in this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
                {
                    tooth.ShowTag(this.MainWindow.tag_visibility);
                }
                // The bar is shown only when single-object mode is now off and the window's bar
                // flag is true; otherwise it is hidden.
                this.MainWindow.visibilityBarAction((this.SingleObject.IsChecked == false && this.MainWindow.bar_visibility == true) ? true : false);
            }

            // Tests SelectedVisual, the visual set by the last click, not the IsSelected flags;
            // both the mode and an existing axis visual are required.
            if (e.Key == Key.Escape && this.ToothAxisMode && this.SelectedVisual is ToothGalronexVisual3D && ((ToothGalronexVisual3D)this.SelectedVisual).AxisToothVisual != null)
            {
                ((ToothGalronexVisual3D)this.SelectedVisual).RemoveToothAxis();
            }



            // Zoom is disabled while a modifier is held so the wheel can drive the modified
            // actions; KeyUp and an unmodified wheel turn re-enable it.
            if (e.Key == Key.LeftCtrl || e.Key == Key.LeftShift || Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {

                // Ctrl and Shift are tested through the pressed key, but Alt through the keyboard
                // state, so any key pressed while either Alt is held also disables zoom.
                this.IsZoomEnabled = false;
            }

            if (e.Key == Key.T)
            {

                foreach (var vis in this.GalronexScreenVisuals())
                {
                    vis.Paint();
                }
            }

            if (e.Key == Key.P)
            {
                // P only hides post-treatment visuals; nothing in this class shows them again.
                foreach (var cut in this.MainViewModel.AllVisuals.OfType<PostTreatmentGalronexVisual3D>())
                {
                    cut.Hide();
                }
            }

            if (e.Key == Key.Escape)
            {
                // Escape also reaches this block, after the tooth-axis removal above, and removes
                // trim lines from every base that should be on screen.
                foreach (var bse in this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().Where(p => p.ShouldBeOnScreen))
                {
                    // Shift+Escape removes the trim line only for the specific aligner.
                    bool specificAligner = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                    bse.RemoveTrimLine(specificAligner);
                }
            }

            // Ctrl+Shift+D toggles the dummy flag on the selected bases and redraws every visual
            // for each toggled base.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift) && e.Key == Key.D)
            {
                // ToList snapshots the selected bases first. For each toggled base every visual's
                // Show runs again, so with two selected bases each visual is shown twice.
                foreach (var bse in this.MainViewModel.Bases.Where(p => p.IsSelected).ToList())
                {
                    bse.IsDummy = !bse.IsDummy;
                    bse.Show();
                    foreach (var vis in MainViewModel.AllVisuals)
                    {
                        vis.Show();
                    }
                }
            }
        }

        /// <summary>
        /// Starts null; the E handler treats null and an empty list alike as no overlay present.
        /// </summary>
        public List<ClonedVisual3D> SuperImposedModelList { get; set; }
        /// <summary>
        /// Set on E key down and cleared on E key up; it is the only state tying the two handlers
        /// together.
        /// </summary>
        public bool PostTreatmentSuperImpose { get; set; }

        public MouseGesture BackupZoomGesture { get; set; }

        private void SingleObject_Click(object sender, RoutedEventArgs e)
        {
            // Single-object mode cannot stay on without a selection.
            if (!ScreenVisuals().OfType<ISelectable>().Any(p => p.IsSelected))
            {
                this.SingleObject.IsChecked = false;
            }
        }

        public MenuItem SingleObject { get; set; }

        #endregion

        #region Public Properties
        /// <summary>
        /// Set when a click on a Galronex visual is released and cleared on a release over empty
        /// space; it is separate from SelectedVisual2, which reads IsSelected flags.
        /// </summary>
        public GalronexVisual3D SelectedVisual
        {
            get;
            set;
        }

        public GalronexContextMenu GalronexContextMenu
        {
            get;
            set;
        }

        public bool InvisibleMode
        {
            get;
            set;
        }

        public double InvisibleModeValue
        {
            get;
            set;
        }

        /// <summary>
        /// Throws if the viewport has no CuttingPlaneGroup child.
        /// </summary>
        public CuttingPlaneGroup CuttingPlaneGroup
        {
            get
            {
                return this.Children.OfType<CuttingPlaneGroup>().First();
            }
        }

        public Visual3DCollection CuttingPlaneChildrens
        {
            get
            {
                // Inherits the getter above, so it throws when no CuttingPlaneGroup child exists.
                return CuttingPlaneGroup.Children;
            }
        }

        /// <summary>
        /// Returns the first selected visual across all visuals, not only those on screen. The
        /// Selected* helpers built on it take a single selection.
        /// </summary>
        public GalronexVisual3D SelectedVisual2
        {
            get
            {
                if (MainViewModel == null)
                    return null;
                // The lambda's comparison with true is needed only if IsSelected is nullable; it
                // returns the first flagged visual in AllVisuals order.
                return MainViewModel.AllVisuals.FirstOrDefault(p => p.IsSelected == true);
            }
        }

        public DalreMex.Modeling.ISelectable SelectedVisual3
        {
            get
            {
                MainViewModel.VsiList.OfType<ISelectable>().FirstOrDefault(p => p.IsSelected == true);

                // Reads VsiList, a different list from AllVisuals; the attachment, pontic and
                // print-bar getters below are built on this result.
                return MainViewModel.VsiList.OfType<ISelectable>().FirstOrDefault(p => p.IsSelected == true);
            }
        }

        public IEnumerable<GalronexVisual3D> SelectedVisuals
        {
            get
            {
                // Lazily evaluated, so each enumeration re-queries the upper and lower model
                // children and reflects the current IsSelected flags.
                return GalronexScreenVisuals().Where(p => p.IsSelected == true);
            }
        }
        public MainWindow MainWindow
        {
            get
            {
                // The cast throws when the main window is some other type and returns null when no
                // main window exists.
                return (MainWindow)System.Windows.Application.Current.MainWindow;
            }
        }

        public IEnumerable<Visual3D> ScreenVisuals()
        {
            // A new list is filled from the cutting plane group on every call, so callers get a
            // snapshot rather than a live view.
            var lslist = new List<Visual3D>();
            this.CuttingPlaneGroup.FindChilds(lslist);

            return lslist;
        }
        public IEnumerable<GalronexVisual3D> GalronexScreenVisuals()
        {
            // Upper-model visuals come before lower-model ones; only direct children of the two
            // models are included.
            return this.MainWindow.MainViewModel.UpperModel.Children.OfType<GalronexVisual3D>().Concat(this.MainWindow.MainViewModel.LowerModel.Children.OfType<GalronexVisual3D>());
        }

        public IEnumerable<VsiVisual> GalronexScreenVisuals2()
        {
            // Only direct children of the cutting plane group that are VsiVisual are returned,
            // lazily.
            return this.CuttingPlaneChildrens.OfType<VsiVisual>();
        }

        private void ReviseSetupControl_TransformClick(object sender, TransformEventArgs e)
        {
            var showDoctorTransformMenuItem = this.GalronexContextMenu.GetMenuItem("Show Doctor's Transformations");
            // Only ever sets the item to checked; it never unchecks it.
            if (!showDoctorTransformMenuItem.IsChecked)
                showDoctorTransformMenuItem.IsChecked = true;
        }

        public bool ShowDoctorsTransformation
        {
            get
            {
                // Each read looks the item up by its header text, so the value always follows the
                // menu's current check state.
                return this.GalronexContextMenu.GetMenuItem("Show Doctor's Transformations").IsChecked;
            }
        }

        public bool ToothAxisMode
        {
            get { return this.GalronexContextMenu.GetMenuItem("Tooth Axis Mode").IsChecked; }
        }

        public bool ShowToothAxis
        {
            get { return this.GalronexContextMenu.GetMenuItem("Show Tooth Axis").IsChecked; }
        }

        public bool ShowBracketPrecision
        {
            get { return this.GalronexContextMenu.GetMenuItem("Bracket Precision Mode").IsChecked; }
        }

        public bool ShowToothSymmetry
        {
            get { return this.GalronexContextMenu.GetMenuItem("Tooth Symmetry Mode").IsChecked; }
        }

        #endregion

        #region Event Handlers
        private void invisibleMode_Click(object sender, RoutedEventArgs e)
        {
            // WPF toggles a checkable item's IsChecked before Click is raised, so the sender's
            // state is already the new one.
            InvisibleMode = ((MenuItem)sender).IsChecked;
            OnInvisibleModeChanged(new InvisibleModeEventArgs() { InvisibleMode = InvisibleMode, InvisibleModeValue = InvisibleModeValue });
        }
        private void invisibleModeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The 0 to 100 slider is mapped to 0 to 1; for example 15 becomes 0.15.
            InvisibleModeValue = e.NewValue / 100;
            // The event repeats the current on/off flag, so moving the slider while the mode is
            // off still notifies listeners with the flag set to false.
            OnInvisibleModeChanged(new InvisibleModeEventArgs() { InvisibleMode = InvisibleMode, InvisibleModeValue = InvisibleModeValue });
        }

        public void GalronexViewPort_MouseMove(object sender, MouseEventArgs e)
        {



            Point3D hitPoint;
            Vector3D hitNormal;
            DependencyObject hitVisual;
            int positionIndex;
            RayMeshGeometry3DHitTestResult rayMeshResult = null;

            // Find the nearest mesh
            var v = sender as HelixViewport3D;

            // The sender is expected to be this viewport; any other sender ends the handler before
            // hover is raised.
            if (v == null)
                return;

            // This result feeds hover and the cursor when no drag is in progress; the drag branch
            // below replaces it with a tooth-only hit.
            Viewport3DHelper.FindNearest<SmilePhotoPlaneVisual>(v.Viewport, e.GetPosition(v), out hitPoint, out hitNormal, out hitVisual, out positionIndex, out rayMeshResult, true);

            // Dragging is driven only by the visual captured on button down: a bracket, an
            // attachment, or a sphere whose name contains "TrimLinePoint" or "ReferencePoint".
            if (this.MainViewModel != null && this.MainViewModel.ModelStatus != null && (DownVisual is BracketGalronexVisual3D || DownVisual is AttachmentVsiVisual || (DownVisual != null && AttachedProperties.GetName(DownVisual) != null && (AttachedProperties.GetName(DownVisual).Contains("TrimLinePoint") || AttachedProperties.GetName(DownVisual).Contains("ReferencePoint")))))
            {
                
                var bracketHover = DownVisual as BracketGalronexVisual3D;
                var attHover = DownVisual as AttachmentVsiVisual;
                // The name tests use Contains, so both the Upper and Lower prefixed sphere names
                // match.
                Visual3D clickLine = DownVisual != null && AttachedProperties.GetName(DownVisual) != null && AttachedProperties.GetName(DownVisual).Contains("TrimLinePoint") ? DownVisual : null;
                Visual3D refPointBox = DownVisual != null && AttachedProperties.GetName(DownVisual) != null && AttachedProperties.GetName(DownVisual).Contains("ReferencePoint") ? DownVisual : null;

                // Re-hit-testing for teeth only overwrites the earlier hit results. From here on,
                // hitVisual refers to the tooth under the cursor (or null), which the attachment
                // and bracket drags below rely on.
                Viewport3DHelper.FindNearest<ToothGalronexVisual3D>(v.Viewport, e.GetPosition(v), out hitPoint, out hitNormal, out hitVisual, out positionIndex, out rayMeshResult, false);


                if (refPointBox != null)
                {
                    Point3D hitPoint2;
                    Vector3D hitNormal2;
                    DependencyObject hitVisual2;
                    int positionIndex2;
                    RayMeshGeometry3DHitTestResult rayMeshResult2 = null;
                    // A second hit test against bases gives an alternative surface when the tooth
                    // test misses or lies farther from the camera.
                    Viewport3DHelper.FindNearest<BaseGalronexVisual3D>(v.Viewport, e.GetPosition(v), out hitPoint2, out hitNormal2, out hitVisual2, out positionIndex2, out rayMeshResult2, false);

                    if (rayMeshResult != null || rayMeshResult2 != null)
                    {
                        DependencyObject selectedVisual = hitVisual;
                        // The container used for the inverse transform comes from whichever visual
                        // is non-null, preferring the tooth.
                        System.Windows.Media.Media3D.Point3D hitPointe = ((hitVisual ?? hitVisual2) as GalronexVisual3D).MyContainer.Transform.Inverse.Transform(hitPoint);


                        if (rayMeshResult == null)
                        {
                            selectedVisual = hitVisual2;
                            hitPointe = ((hitVisual2 ?? hitVisual) as GalronexVisual3D).MyContainer.Transform.Inverse.Transform(hitPoint2);
                        }
                        // When both are hit, the base wins only if it is strictly nearer the
                        // camera; equal distances keep the tooth.
                        if (rayMeshResult2 != null && rayMeshResult != null && rayMeshResult2.DistanceToRayOrigin < rayMeshResult.DistanceToRayOrigin)
                        {
                            selectedVisual = hitVisual2;
                            hitPointe = ((hitVisual2 ?? hitVisual) as GalronexVisual3D).MyContainer.Transform.Inverse.Transform(hitPoint2);

                        }
                        var selectedVisualAI = selectedVisual as GalronexVisual3D;
                        double distance = Double.MaxValue;
                        // The section is looked up per visual, so teeth and bases can map to
                        // different sections.
                        var zoomSestion = this.MainViewModel.ModelStatus.GetSection(selectedVisualAI);

                        var baseon = this.MainViewModel.MainModelManager.Bases.FirstOrDefault(p => p.Value.Arch == selectedVisualAI.ParentTheModel.Arch);
                        var baseOjecId = baseon.Value.ObjectId;
                        // The distance computed here is not used afterwards; only the
                        // reference-point refresh has an effect.
                        if (this.MainViewModel.MainModelManager.CompletedAligners[baseOjecId].ContainsKey(zoomSestion))
                        {
                            foreach (var indx in this.MainViewModel.MainModelManager.CompletedAligners[baseOjecId][zoomSestion].VertexIndices())
                            {
                                var vert = this.MainViewModel.MainModelManager.CompletedAligners[baseOjecId][zoomSestion].GetVertex(indx);
                                var verts = new System.Windows.Media.Media3D.Point3D(vert.x, vert.y, vert.z);
                                var dist = hitPointe.DistanceTo(verts);
                                if (dist < distance)
                                {
                                    distance = dist;
                                }
                            }
                        }
                        (DownTrimLineBase ?? this.MainViewModel.Bases.FirstOrDefault(p => p.ParentTheModel.Arch == selectedVisualAI.ParentTheModel.Arch))?.RefreshReferencePoints();



                    }

                }


                if (clickLine != null)
                {
                    Point3D hitPoint2;
                    Vector3D hitNormal2;
                    DependencyObject hitVisual2;
                    int positionIndex2;
                    RayMeshGeometry3DHitTestResult rayMeshResult2 = null;
                    Viewport3DHelper.FindNearest<BaseGalronexVisual3D>(v.Viewport, e.GetPosition(v), out hitPoint2, out hitNormal2, out hitVisual2, out positionIndex2, out rayMeshResult2, false);

                    if (rayMeshResult != null || rayMeshResult2 != null)
                    {
                        DependencyObject selectedVisual = hitVisual;
                        RayMeshGeometry3DHitTestResult selectedRayMeshResult = rayMeshResult;
                        // Hit points are converted into the container's local space because the
                        // aligner vertices they are compared against are stored untransformed.
                        System.Windows.Media.Media3D.Point3D hitPointe = ((hitVisual ?? hitVisual2) as GalronexVisual3D).MyContainer.Transform.Inverse.Transform(hitPoint);
                        int positionIndexe = positionIndex;
                        Vector3D hitNormale = hitNormal;

                        if (rayMeshResult == null)
                        {
                            selectedVisual = hitVisual2;
                            selectedRayMeshResult = rayMeshResult2;
                            hitPointe = ((hitVisual2 ?? hitVisual) as GalronexVisual3D).MyContainer.Transform.Inverse.Transform(hitPoint2);
                            positionIndexe = positionIndex2;
                            hitNormale = hitNormal2;
                        }
                        // When both the tooth and the base are hit, the one nearer the camera
                        // wins, so a trim-line point snaps to the visible surface.
                        if (rayMeshResult2 != null && rayMeshResult != null && rayMeshResult2.DistanceToRayOrigin < rayMeshResult.DistanceToRayOrigin)
                        {
                            selectedVisual = hitVisual2;
                            selectedRayMeshResult = rayMeshResult2;
                            hitPointe = ((hitVisual2 ?? hitVisual) as GalronexVisual3D).MyContainer.Transform.Inverse.Transform(hitPoint2);
                            positionIndexe = positionIndex2;
                            hitNormale = hitNormal2;
                        }

                        // DownTrimLinePoint is null unless the press hit a sphere named exactly
                        // UpperTrimLinePoint or LowerTrimLinePoint and its base found a matching
                        // node.
                        if (this.DownTrimLinePoint != null && selectedVisual is GalronexVisual3D)
                        {

                            var selectedVisualAI = selectedVisual as GalronexVisual3D;

                            // These member assignments compile only if PointData is a reference
                            // type, so the node's data is changed in place and the base's linked
                            // list sees it without reinsertion.
                            this.DownTrimLinePoint.Value.GalronexVisual3D = selectedVisualAI;
                            this.DownTrimLinePoint.Value.GalronexVisual3DObjectId = selectedVisualAI.ObjectId;
                            this.DownTrimLinePoint.Value.Geometry3D = selectedVisualAI.Geometry;
                            // The triangle's three vertex indices and barycentric weights are
                            // stored so the point can be rebuilt on the mesh from its vertices.
                            this.DownTrimLinePoint.Value.Hit = new BracketHit()
                            {
                                VertexIndex1 = selectedRayMeshResult.VertexIndex1,
                                VertexIndex2 = selectedRayMeshResult.VertexIndex2,
                                VertexIndex3 = selectedRayMeshResult.VertexIndex3,
                                VertexWeight1 = selectedRayMeshResult.VertexWeight1,
                                VertexWeight2 = selectedRayMeshResult.VertexWeight2,
                                VertexWeight3 = selectedRayMeshResult.VertexWeight3,
                            };
                            this.DownTrimLinePoint.Value.Index = positionIndexe;
                            this.DownTrimLinePoint.Value.Point3D = hitPointe;
                            Console.WriteLine(hitPointe);

                            double distance = Double.MaxValue;
                            // Stays -1 when the aligner mesh has no vertices.
                            int minDist = -1;
                            var zoomSestion = this.MainViewModel.ModelStatus.GetSection(selectedVisualAI);

                            var baseon = this.MainViewModel.MainModelManager.Bases.FirstOrDefault(p => p.Value.Arch == selectedVisualAI.ParentTheModel.Arch);
                            var baseOjecId = baseon.Value.ObjectId;
                            // Finds the nearest vertex of the completed aligner mesh for this arch
                            // and section by brute force, so the cost grows linearly with the
                            // vertex count on every mouse move. If no aligner exists for the
                            // section, the point keeps its previous mesh index.
                            if (this.MainViewModel.MainModelManager.CompletedAligners[baseOjecId].ContainsKey(zoomSestion))
                            {
                                foreach (var indx in this.MainViewModel.MainModelManager.CompletedAligners[baseOjecId][zoomSestion].VertexIndices())
                                {
                                    var vert = this.MainViewModel.MainModelManager.CompletedAligners[baseOjecId][zoomSestion].GetVertex(indx);
                                    var verts = new System.Windows.Media.Media3D.Point3D(vert.x, vert.y, vert.z);
                                    var dist = hitPointe.DistanceTo(verts);
                                    if (dist < distance)
                                    {
                                        distance = dist;
                                        minDist = indx;
                                    }
                                }

                                // The nearest vertex index and the base's ObjectId together tie
                                // the point to the completed aligner mesh.
                                this.DownTrimLinePoint.Value.PointMeshIndex = minDist;
                                this.DownTrimLinePoint.Value.PointObjectId = baseOjecId;

                                Vector3d mouseVec = new Vector3d(hitNormale.X, hitNormale.Y, hitNormale.Z);
                                // Dropping the y component projects the normal onto the XZ plane;
                                // the angle between the two measures the vertical tilt.
                                Vector3d mouseOnPlane = new Vector3d(mouseVec.x, 0, mouseVec.z);
                                // The rotation axis is perpendicular to both the normal and its XZ
                                // projection, so rotating about it tilts the normal up or down
                                // without swinging it sideways. If the normal already lies in the
                                // XZ plane, the cross product is zero and normalizing it gives no
                                // usable axis.
                                var normieEquie = mouseVec.Cross(mouseOnPlane);
                                normieEquie.Normalize();

                                // Angle in degrees between the hit normal and its projection onto
                                // the XZ plane; that is, how far the normal tilts out of that
                                // plane. Example: a normal of (0, 1, 1)/√2 projects to (0, 0, 1)
                                // and gives 45.
                                var result = 180 * g3.MathUtil.AngleBetween2Vectors_1(mouseVec, mouseOnPlane) / Math.PI;
                                var angle = 180 * g3.MathUtil.AngleBetween2Vectors(mouseVec, mouseOnPlane) / Math.PI;

                                Vector3d finalVec = mouseVec;

                                // The lower and upper arches use mirrored signs: for the same
                                // normal, the lower arch rotates by the negative of the angle the
                                // upper arch uses. Section 0 targets a 20 degree offset and
                                // section 2 a 45 degree offset; any other section keeps the raw
                                // normal.
                                if (this.DownTrimLinePoint.Value.GalronexVisual3D.ParentTheModel.Arch == Arches.Lower)
                                {
                                    if (this.DownTrimLinePoint.Value.Section == 0)
                                    {
                                        double theta0 = 0.0d;

                                        // Example for section 0 with result = 10: a normal
                                        // pointing up gives theta0 = -10, and one pointing down
                                        // gives theta0 = 30.
                                        if (mouseVec.y > 0)
                                        {
                                            theta0 = -1 * (20 - result);
                                        }
                                        else
                                        {
                                            theta0 = 20 + result;
                                        }

                                        var finalTheta = theta0 * Math.PI / 180;
                                        var sinTheta = Math.Sin(finalTheta);
                                        var cosTheta = Math.Cos(finalTheta);

                                        Vector3d normie = normieEquie;

                                        // This is the Rodrigues rotation matrix about the unit
                                        // axis normie by finalTheta, applied to the hit normal.
                                        // The rows are written out in full so each entry can be
                                        // compared with the formula.
                                        finalVec = new Matrix3d(
                                            new Vector3d(cosTheta + normie.x * normie.x * (1 - cosTheta), normie.x * normie.y * (1 - cosTheta) - normie.z * sinTheta, normie.x * normie.z * (1 - cosTheta) + normie.y * sinTheta),
                                            new Vector3d(normie.y * normie.x * (1 - cosTheta) + normie.z * sinTheta, cosTheta + normie.y * normie.y * (1 - cosTheta), normie.y * normie.z * (1 - cosTheta) - normie.x * sinTheta),
                                            new Vector3d(normie.z * normie.x * (1 - cosTheta) - normie.y * sinTheta, normie.z * normie.y * (1 - cosTheta) + normie.x * sinTheta, cosTheta + normie.z * normie.z * (1 - cosTheta)), true) * mouseVec;
                                    }
                                    else if (this.DownTrimLinePoint.Value.Section == 2)
                                    {
                                        double theta0 = 0.0d;

                                        // Section 2 on the lower arch with result = 10: a normal
                                        // pointing up gives theta0 = -35, and one pointing down
                                        // gives 55.
                                        if (mouseVec.y > 0)
                                        {
                                            theta0 = -1 * (45 - result);
                                        }
                                        else
                                        {
                                            theta0 = 45 + result;
                                        }

                                        var finalTheta = theta0 * Math.PI / 180;
                                        var sinTheta = Math.Sin(finalTheta);
                                        var cosTheta = Math.Cos(finalTheta);

                                        Vector3d normie = normieEquie;

                                        finalVec = new Matrix3d(
                                            new Vector3d(cosTheta + normie.x * normie.x * (1 - cosTheta), normie.x * normie.y * (1 - cosTheta) - normie.z * sinTheta, normie.x * normie.z * (1 - cosTheta) + normie.y * sinTheta),
                                            new Vector3d(normie.y * normie.x * (1 - cosTheta) + normie.z * sinTheta, cosTheta + normie.y * normie.y * (1 - cosTheta), normie.y * normie.z * (1 - cosTheta) - normie.x * sinTheta),
                                            new Vector3d(normie.z * normie.x * (1 - cosTheta) - normie.y * sinTheta, normie.z * normie.y * (1 - cosTheta) + normie.x * sinTheta, cosTheta + normie.z * normie.z * (1 - cosTheta)), true) * mouseVec;
                                    }
                                }
                                else if (this.DownTrimLinePoint.Value.GalronexVisual3D.ParentTheModel.Arch == Arches.Upper)
                                {
                                    if (this.DownTrimLinePoint.Value.Section == 0)
                                    {
                                        double theta0 = 0.0d;

                                        // Mirror of the lower-arch case with result = 10: a normal
                                        // pointing up gives theta0 = 30, and one pointing down
                                        // gives -10.
                                        if (mouseVec.y > 0)
                                        {
                                            theta0 = 20 + result;
                                        }
                                        else
                                        {
                                            theta0 = -1 * (20 - result);
                                        }

                                        var finalTheta = theta0 * Math.PI / 180;
                                        var sinTheta = Math.Sin(finalTheta);
                                        var cosTheta = Math.Cos(finalTheta);

                                        Vector3d normie = normieEquie;

                                        finalVec = new Matrix3d(
                                            new Vector3d(cosTheta + normie.x * normie.x * (1 - cosTheta), normie.x * normie.y * (1 - cosTheta) - normie.z * sinTheta, normie.x * normie.z * (1 - cosTheta) + normie.y * sinTheta),
                                            new Vector3d(normie.y * normie.x * (1 - cosTheta) + normie.z * sinTheta, cosTheta + normie.y * normie.y * (1 - cosTheta), normie.y * normie.z * (1 - cosTheta) - normie.x * sinTheta),
                                            new Vector3d(normie.z * normie.x * (1 - cosTheta) - normie.y * sinTheta, normie.z * normie.y * (1 - cosTheta) + normie.x * sinTheta, cosTheta + normie.z * normie.z * (1 - cosTheta)), true) * mouseVec;
                                    }
                                    else if (this.DownTrimLinePoint.Value.Section == 2)
                                    {
                                        double theta0 = 0.0d;

                                        // Section 2 on the upper arch with result = 10: a normal
                                        // pointing up gives theta0 = 55, and one pointing down
                                        // gives -35.
                                        if (mouseVec.y > 0)
                                        {
                                            theta0 = 45 + result;
                                        }
                                        else
                                        {
                                            theta0 = -1 * (45 - result);
                                        }

                                        var finalTheta = theta0 * Math.PI / 180;
                                        var sinTheta = Math.Sin(finalTheta);
                                        var cosTheta = Math.Cos(finalTheta);

                                        Vector3d normie = normieEquie;

                                        finalVec = new Matrix3d(
                                            new Vector3d(cosTheta + normie.x * normie.x * (1 - cosTheta), normie.x * normie.y * (1 - cosTheta) - normie.z * sinTheta, normie.x * normie.z * (1 - cosTheta) + normie.y * sinTheta),
                                            new Vector3d(normie.y * normie.x * (1 - cosTheta) + normie.z * sinTheta, cosTheta + normie.y * normie.y * (1 - cosTheta), normie.y * normie.z * (1 - cosTheta) - normie.x * sinTheta),
                                            new Vector3d(normie.z * normie.x * (1 - cosTheta) - normie.y * sinTheta, normie.z * normie.y * (1 - cosTheta) + normie.x * sinTheta, cosTheta + normie.z * normie.z * (1 - cosTheta)), true) * mouseVec;
                                    }
                                }
                                // A rotation keeps length, but the hit normal may not be unit
                                // length, so the result is normalized before being stored.
                                finalVec.Normalize();


                                // The stored vector is the negated rotated normal, so it points
                                // into the surface rather than out of it.
                                this.DownTrimLinePoint.Value.Vector = new System.Windows.Media.Media3D.Vector3D(-finalVec.x, -finalVec.y, -finalVec.z);

                                // DownTrimLineBase is set together with DownTrimLinePoint on
                                // press, and that node is found only when a base exists, so the
                                // base is present here.
                                DownTrimLineBase.RefreshTrimLine();
                            }
                        }
                    }
                }

                // An attachment follows the cursor only while it stays over its own tooth and the
                // view-only slider is hidden.
                if (this.MainWindow.ViewOnlySectionsSlider.Visibility == Visibility.Collapsed && attHover != null && Object.Equals(hitVisual, attHover.MyTooth))
                {
                    // At this point hitVisual is the tooth from the tooth-only hit test, and
                    // hitPoint is on its surface.
                    attHover.ApplyTransformToVisual(hitVisual, hitPoint);

                    // The surface fit and the revision event follow the move, and the scale
                    // manipulators are updated last so they match the final placement.
                    attHover.ApplySurface();

                    attHover.OnRevisionTransformed(new EventArgs());

                    attHover.UpdateScaleManipulatos();
                }

                // A bracket is dragged only in section 0, and only across its own tooth.
                if (bracketHover != null && Object.Equals(hitVisual, bracketHover.MyTooth) && this.MainViewModel.ModelStatus.Section == 0)
                {
                    // bepo moves the bracket's base centre onto the hit point in the current view.
                    // qespo is the same move measured after the tooth's simulated pre-treatment
                    // transform at 100; its inverse is recorded as the tooth revision.
                    var bepo = new TranslateTransform3D(hitPoint - bracketHover.GetFinalTransform3D().Transform(bracketHover.BracketPoints.BasePointCenter));
                    // Example for bepo: base centre at (1, 2, 3) and hit at (1.5, 2, 3) give a
                    // translation of (0.5, 0, 0) that puts the centre on the hit.
                    var qespo = new TranslateTransform3D(bracketHover.MyTooth.SimulatedPreTreatmenTransform3D(100).Transform(hitPoint) - bracketHover.MyTooth.SimulatedPreTreatmenTransform3D(100).Transform(bracketHover.GetFinalTransform3D().Transform(bracketHover.BracketPoints.BasePointCenter)));

                    bracketHover.Transform = Transform3DHelper.CombineTransform(bracketHover.GetFinalTransform3D(), bepo);
                    // The inverse of qespo is what gets recorded, so the revision stored on the
                    // tooth is the opposite of the pre-treatment-space move.
                    bracketHover.MyTooth.AddRevision((Transform3D)qespo.Inverse);
                    bracketHover.AddBracketRevision();

                    // The bracket is reset from GetFinalTransform3D after the revisions are added,
                    // so its shown transform is the one derived from the stored revisions.
                    bracketHover.Transform = bracketHover.GetFinalTransform3D();
                    bracketHover.MyTooth.ReapplyTooth();

                    // Revisions are renewed after applying them so later edits do not mutate the
                    // objects just recorded.
                    bracketHover.LastRevision = GarroTors.ReNew(bracketHover.LastRevision);
                    bracketHover.MyTooth.LastRevision = GarroTors.ReNew(bracketHover.MyTooth.LastRevision);

                    // Rotating the bracket to the tooth happens before the axis box is redrawn, so
                    // the redrawn arrows and boxes use the moved bracket.
                    bracketHover.MyTooth.RotateBracketRotation();
                    if (bracketHover.MyTooth.AxisVisualBox != null)
                    {
                        bracketHover.MyTooth.AxisVisualBox.Children.Clear();
                        bracketHover.MyTooth.DrawAxisBoxArrows();
                        bracketHover.MyTooth.DrawBracketHeightBox();
                        bracketHover.MyTooth.DrawBracketMesialDistalBox();
                        // The specified height and mesial-distal values are resynced from the new
                        // bracket position, so later wheel adjustments start from the dragged
                        // placement.
                        bracketHover.MyTooth.SpecifiedBracketHeight = bracketHover.MyTooth.GetBracketHeight();
                        bracketHover.MyTooth.SpecifiedBracketMesialDistal = bracketHover.MyTooth.GetBracketMesialDistal();
                        bracketHover.MyTooth.AxisVisualBox.OnBoxUpdated();
                    }
                }
            }

            // Hover is raised on every move, even when no drag is in progress and even with a null
            // hit.
            OnVisualHover(hitVisual as Visual3D, e, Camera.LookDirection, hitPoint, positionIndex, rayMeshResult);

            if (hitVisual != null)
            {
                // The active cursor marks objects that can be picked or dragged: teeth, brackets,
                // attachments and manipulators.
                if (hitVisual is ToothGalronexVisual3D || hitVisual is BracketGalronexVisual3D || hitVisual is AttachmentVsiVisual || hitVisual is Manipulator)
                {
                    this.Cursor = this.MainWindow.CursorActive;
                }
                else
                {
                    this.Cursor = this.MainWindow.CursorNormal;
                }
            }
            else
            {
                this.Cursor = this.MainWindow.CursorNormal;
            }
        }

        public bool CanShowContextMenu
        {
            get
            {
                // Non-MenuItem children such as the slider become null here and would throw when
                // their Visibility is read.
                return GalronexContextMenu.Items.Cast<object>()
                    .Select(item => item as MenuItem)
                    .Any(mi => mi.Visibility != Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Returns null when there is no main window or it is not a MainWindow.
        /// </summary>
        public MainViewModel MainViewModel
        {
            get
            {
                try
                {
                    // The catch turns both a missing main window and one of another type into
                    // null, so callers must handle null.
                    return ((MainWindow)System.Windows.Application.Current.MainWindow).MainViewModel;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public bool MovePlaneWithTooths
        {
            // Written only by the Move Plane With Teeth item's handlers and its initial sync in
            // the constructor.
            get;
            set;
        }

        /// <summary>
        /// Records what was under the cursor on press. A trim-line sphere is mapped to its list
        /// node on the base of the matching arch, looked up by the sphere's centre. Failures are
        /// ignored.
        /// </summary>
        public void GalronexViewPort_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point3D hitPoint;
            Vector3D hitNormal;
            DependencyObject hitVisual;
            int positionIndex;
            RayMeshGeometry3DHitTestResult rayMeshResult = null;

            // Find the nearest mesh
            var v = sender as HelixViewport3D;
            if (v == null)
                return;

            // The press uses the same hit test as the release, so DownVisual and the release's
            // hitVisual can be compared for equality.
            Viewport3DHelper.FindNearest<SmilePhotoPlaneVisual>(v.Viewport, e.GetPosition(v), out hitPoint, out hitNormal, out hitVisual, out positionIndex, out rayMeshResult, true);
            DownVisual = hitVisual as Visual3D;

            // A press on a manipulator records it here; a non-null value keeps a release over
            // empty space from clearing the selection.
            DownManipulator = hitVisual as CombinedManipulator;



            try
            {
                var name = AttachedProperties.GetName(DownVisual);
                if (!String.IsNullOrEmpty(name))
                {
                    if (name.Contains("TrimLinePoint") || name.Contains("ReferencePoint"))
                    {
                        // The sphere's bounding-box centre is the key used to find its node in the
                        // base's trim-line list.
                        var sphere = DownVisual.ToModelVisual3D();

                        LinkedListNode<PointData> trimLinePoint = null;

                        BaseGalronexVisual3D bse = null;
                        // Only the two exact names map to a base; a reference-point sphere leaves
                        // both the node and the base null.
                        if (name == "UpperTrimLinePoint")
                        {
                            bse = this.MainViewModel.Bases.Where(p => p.ParentTheModel.Arch == Arches.Upper).FirstOrDefault();
                            if (bse != null)
                            {
                                trimLinePoint = bse.FindTrimLinePoint(sphere.Content.Bounds.GetCenter());
                            }
                        }
                        else if (name == "LowerTrimLinePoint")
                        {
                            bse = this.MainViewModel.Bases.Where(p => p.ParentTheModel.Arch == Arches.Lower).FirstOrDefault();

                            if (bse != null)
                                trimLinePoint = bse.FindTrimLinePoint(sphere.Content.Bounds.GetCenter());
                        }

                        // Both are assigned even when null, so a press on a reference point does
                        // not leave a previous trim-line target in place.
                        DownTrimLinePoint = trimLinePoint;
                        DownTrimLineBase = bse;
                    }
                }
            }
            catch
            { }
        }
        public HelixToolkit.Wpf.CombinedManipulator DownManipulator { get; set; }

        /// <summary>
        /// Written only by the press handler and cleared at the end of every release, so it is
        /// non-null only while a button is held.
        /// </summary>
        public Visual3D DownVisual
        {
            get;
            private set;
        }

        /// <summary>
        /// A click selects only when press and release hit the same visual. Releasing over empty
        /// space with no press target clears the whole selection and shows the viewport menu if any
        /// of its items is visible. The press state is always reset at the end.
        /// </summary>
        public void GalronexViewPort_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point3D hitPoint;
            Vector3D hitNormal;
            DependencyObject hitVisual;
            int positionIndex;
            RayMeshGeometry3DHitTestResult rayMeshResult = null;



            var v = sender as HelixViewport3D;
            if (v == null)
                return;

            // This tooth-only hit test is overwritten by the next one, so only the second result
            // counts.
            Viewport3DHelper.FindNearest<ToothGalronexVisual3D>(v.Viewport, e.GetPosition(v), out hitPoint, out hitNormal, out hitVisual, out positionIndex, out rayMeshResult, false);

            Viewport3DHelper.FindNearest<SmilePhotoPlaneVisual>(v.Viewport, e.GetPosition(v), out hitPoint, out hitNormal, out hitVisual, out positionIndex, out rayMeshResult, true);

            if (hitVisual != null)
            {
                // A click counts only when the release hits the same IClickable as the press;
                // releasing on a different object is not a click.
                if (hitVisual is IClickable && object.Equals(DownVisual, hitVisual))
                {
                    var clickedObject = (IClickable)hitVisual;
                    if (clickedObject is GalronexVisual3D)
                    {
                        this.SelectedVisual = (GalronexVisual3D)clickedObject;
                        // A clicked Galronex visual brings its own context menu to the viewport.
                        this.ContextMenu = this.SelectedVisual.GalronexContextMenu;
                    }
                    else
                    {
                        // Other clickable objects leave the viewport with no context menu.
                        this.ContextMenu = null;
                    }

                    OnVisualSelected(hitVisual as Visual3D, e, Camera.LookDirection, hitPoint, positionIndex, rayMeshResult);

                }
                else
                {
                    ContextMenu = null;



                    if (DownVisual != null)
                    {
                        // Holding 2 during the release removes the trim-line point of the pressed
                        // sphere's arch.
                        if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.D2))
                        {

                            var name = AttachedProperties.GetName(DownVisual);
                            if (name != null && name.Contains("TrimLinePoint"))
                            {
                                if (name == "UpperTrimLinePoint")
                                {
                                    var bse = this.MainViewModel.Bases.Where(p => p.ParentTheModel.Arch == Arches.Upper).FirstOrDefault();
                                    // The removal is given the release hit point, not the centre
                                    // of the pressed sphere.
                                    if (bse != null)
                                        bse.RemoveTrimLinePoint(hitPoint);
                                }
                                else if (name == "LowerTrimLinePoint")
                                {
                                    var bse = this.MainViewModel.Bases.Where(p => p.ParentTheModel.Arch == Arches.Lower).FirstOrDefault();
                                    if (bse != null)
                                        bse.RemoveTrimLinePoint(hitPoint);
                                }
                            }
                        }
                    }

                    // A non-clickable visual pressed and released in place still calls
                    // OnVisualSelected; it raises no VisualSelected but still refreshes the couple
                    // button and borders.
                    if (Object.Equals(this.DownVisual, hitVisual))
                    {
                        OnVisualSelected(hitVisual as Visual3D, e, Camera.LookDirection, hitPoint, positionIndex, rayMeshResult);
                    }
                }
            }
            else if (DownVisual == null && DownManipulator == null)
            {
                // The viewport menu appears only if some item is visible; every item is created
                // collapsed.
                if (this.CanShowContextMenu)
                {
                    ContextMenu = GalronexContextMenu;
                }

                this.SelectedVisual = null;
                // A null visual skips the VisualSelected event but still refreshes the couple
                // button and the detail borders.
                OnVisualSelected(null, e, Camera.LookDirection, hitPoint, positionIndex, rayMeshResult);

                // OnAllDeselected refreshes the model and notifies listeners; clearing the
                // IsSelected flags is up to those listeners.
                OnAllDeselected(e);

                this.MainWindow.CamerasPanel.Visibility = Visibility.Collapsed;
                this.MainWindow.BracketMovementsGrid.Visibility = Visibility.Collapsed;
                // The panel row returns to automatic height after both panels inside it are
                // collapsed.
                this.MainWindow.CamerasPanelGrid.Height = new GridLength(1, GridUnitType.Auto);


            }
            else
            {
                // A press on something followed by a release over empty space keeps the menu only
                // when the pressed object was a Galronex visual.
                if (!(this.DownVisual is GalronexVisual3D))
                    ContextMenu = null;
            }

            // All press state is reset on every release path that reaches this point, so the next
            // mouse move drags nothing.
            DownVisual = null;
            DownManipulator = null;
            DownTrimLinePoint = null;
            DownTrimLineBase = null;
        }

        #endregion

        public void BasicMode()
        {
            // Collapses six items; the wire, bracket, symmetry, numbering and jig items keep
            // whatever visibility they have.
            this.SingleObject.Visibility = Visibility.Collapsed;
            this.GalronexContextMenu.GetMenuItem("Tooth Axis Mode").Visibility = Visibility.Collapsed;
            this.GalronexContextMenu.GetMenuItem("Show Tooth Axis").Visibility = Visibility.Collapsed;
            this.GalronexContextMenu.GetMenuItem("Show Doctor's Transformations").Visibility = Visibility.Collapsed;
            this.GalronexContextMenu.GetMenuItem("Invisible Mode").Visibility = Visibility.Collapsed;
            this.GalronexContextMenu.GetMenuItem("Move Plane With Teeth").Visibility = Visibility.Collapsed;
        }


        public void ShowOcclussogram()
        {
            // Cross view is turned off before the occlusogram flag is set, so the following Update
            // never sees both on.
            if (this.MainWindow.control.CbCrossView.IsChecked == true)
                this.MainWindow.control.CbCrossView.IsChecked = false;

            // Only the flag changes here; the refresh that follows reads it.
            this.Occlussogram = true;
            MainViewModel.Update(false);
        }
        public bool Occlussogram { get; set; }

        #region SelectedMutants
        public BracketGalronexVisual3D SelectedBracket
        {
            get
            {
                // When a tooth is selected, its bracket counts as the selected bracket, and the
                // selected tooth getter mirrors this. Both may be null.
                var toothSelected = this.MainWindow.ViewPort1.SelectedVisual2 as ToothGalronexVisual3D;

                // SelectedVisual2 returns the first selected visual only, so with several selected
                // this reflects just that first one.
                if (toothSelected != null)
                {
                    return toothSelected.MyBracket;
                }
                else
                {
                    return this.MainWindow.ViewPort1.SelectedVisual2 as BracketGalronexVisual3D;
                }
            }
        }
        public ToothGalronexVisual3D SelectedTooth
        {
            get
            {

                // With a bracket selected, its tooth is returned, which may be null if the bracket
                // has no tooth.
                var brax = this.MainWindow.ViewPort1.SelectedVisual2 as BracketGalronexVisual3D;
                if (brax != null)
                {
                    return brax.MyTooth;
                }
                else
                {
                    return this.MainWindow.ViewPort1.SelectedVisual2 as ToothGalronexVisual3D;
                }
            }
        }

        public List<ToothGalronexVisual3D> SelectedTeeth
        {
            get
            {
                var sbla = new List<ToothGalronexVisual3D>();
                // A tooth selected along with its bracket appears twice in this list.
                foreach (var sl in this.MainWindow.ViewPort1.SelectedVisuals)
                {
                    if (sl is BracketGalronexVisual3D)
                    {
                        // A bracket contributes its tooth, which may be null when the bracket has
                        // none.
                        sbla.Add((sl as BracketGalronexVisual3D).MyTooth);
                    }
                    else if (sl is ToothGalronexVisual3D)
                    {
                        sbla.Add((ToothGalronexVisual3D)sl);
                    }
                }

                return sbla;
            }
        }

        public AttachmentVsiVisual SelectedAttachment
        {
            get
            {
                // Read through MainWindow.ViewPort1, so the answer is the same whichever viewport
                // instance asks.
                return this.MainWindow.ViewPort1.SelectedVisual3 as AttachmentVsiVisual;

            }
        }

        public PonticVsiVisual SelectedPontic
        {
            get
            {
                return this.MainWindow.ViewPort1.SelectedVisual3 as PonticVsiVisual;

            }
        }

        public BaseGalronexVisual3D SelectedBase
        {
            get
            {
                // A base counts only when it is the first selected visual in AllVisuals.
                return this.MainWindow.ViewPort1.SelectedVisual2 as BaseGalronexVisual3D;

            }
        }

        public SmileBarVsiVisual SelectedPrintBar
        {
            get
            {
                // A print bar counts only when it is the first selected item in VsiList.
                return this.MainWindow.ViewPort1.SelectedVisual3 as SmileBarVsiVisual;

            }
        }

        #endregion

        public bool Replicated { get; set; }
        public bool DisableIPR { get; set; }


        /// <summary>
        /// Set on press for trim-line spheres and cleared on every release; mouse moves drag the
        /// node's data while it is set.
        /// </summary>
        public LinkedListNode<PointData> DownTrimLinePoint
        {
            get;
            set;
        }

        /// <summary>
        /// Always assigned together with DownTrimLinePoint; it receives the trim-line refresh after
        /// each drag step.
        /// </summary>
        public BaseGalronexVisual3D DownTrimLineBase
        {
            get;
            set;
        }

        public void HideOcclussogram()
        {
            // The flag is cleared before the textures are restored, and the model is refreshed
            // only after every tooth is done.
            this.Occlussogram = false;
            foreach (var tooth in this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
            {
                if (tooth.ToothNormalTexture != null)
                {
                    // Restores the saved normal texture coordinates, undoing the occlusogram
                    // colouring.
                    tooth.Geometry.TextureCoordinates = new PointCollection(tooth.ToothNormalTexture);
                }
            }


            MainViewModel.Update(false);
        }

        internal void SelectTooth(string toothId)
        {
            // Selecting the already selected tooth is a no-op; otherwise everything is deselected
            // first.
            if (SelectedTooth?.ToothId == toothId)
            {
                return;
            }

            // Passing null as the mouse args means AllDeselected listeners may receive null;
            // nothing runs if VisualSelected has no subscribers.
            OnAllDeselected(null);
            // If no tooth has that id, the deselection above still happened and nothing ends up
            // selected.
            var vis = this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault(p => p.ToothId == toothId);
            if (vis != null)
            {
                vis.IsSelected = true;
                // The tooth is shown after its flag is set, so it is drawn in its selected state.
                vis.Show();
            }
        }

        /// <summary>
        /// The points of the arch wires on screen for the arch: each wire's left and then right
        /// manipulator centres.
        /// </summary>
        public Point3D[] GetVisibleArchWire(Arches arch)
        {
            // For each wire, its left manipulator centres come before its right ones; wires of
            // other arches or not on screen are skipped, giving an empty array when none remain.
            return MainViewModel.AllVisuals.OfType<WireGalronexVisual3D>()
                .Where(w => w.ParentTheModel.Arch == arch && w.ShouldBeOnScreen)
                .SelectMany(w => w.LeftManipulators.Concat(w.RightManipulators))
                .Select(m => m.OriginalTransformCenter).ToArray();
        }
    }
}
