/*
 * Handles toolbar, window and tooth-movement input for the main window as one part of the partial
 * MainWindow class. The panel toggles read the button's old IsChecked, call
 * HideAllShowHideWindows, show their own border only when the button was off, and copy the new
 * state into a checkbox on control. Each tooth-movement border pairs a MouseEnter and MouseLeave
 * that swap a shared toolbar button's canvas resource and show the border's Tag as an explanation.
 * Its MouseDown passes the click to ReviseSetupControl, sets MainViewModel.something2update, and
 * refreshes the bar table of movements and the sequencing protocol when their borders are visible.
 * The two light sliders share ViewPort1.Lights: child 0 is the head light, and the scene slider
 * rebuilds the six axis lights after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GarroLix.Tools;
using DalreMex.Aligners;
using SmileStudio.Sequence;
using SmileStudio.Globals;
using DalreMex.Modeling;
using DalreMex.WizardTabs.AttachmentsWizard;
using DalreMex.Occlusogram;
using DalreMex;
using DalreMex.CustomUIs;
using DalreMex.UserControls;
using System.Windows.Controls.Primitives;
using DigitalRune.Geometry;
using HelixToolkit.Wpf;
using System.Windows.Media.Animation;
using Ionic.Zip;
using SmileStudio.Occlusogram;
using RP.Math;
using Color = System.Windows.Media.Color;
using Size = System.Windows.Size;
using TorviLio.Tools;
using DalreMex.Analysis.Arch;
using System.Net.Http.Headers;
using DalreMex.ApproveWizard.ApproveSubWizard;
using System.Net.Http;
using Newtonsoft.Json;
using SmileStudio;
using System.Runtime.Serialization.Json;
using System.Windows.Media.TextFormatting;
using CalculatorTest;
using Binding = System.Windows.Data.Binding;
using Key = System.Windows.Input.Key;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using RP.Math.Vector3;
using Microsoft.Win32;
using Point = System.Windows.Point;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Toggles the occlusogram panel. The old state is read before HideAllShowHideWindows runs,
        /// so the choice depends on what the button showed at the click. OcclusogramBorder is made
        /// visible only when the button was unchecked. The sender must be an
        /// ArcadToolBarCanvasButton, which is why the close handler further down passes
        /// OcclusogramButton itself.
        /// </summary>
        private void OcclusogramButton_Click(object sender, RoutedEventArgs e)
        {
            var oldState = ((ArcadToolBarCanvasButton)sender).IsChecked;

            HideAllShowHideWindows();

            if (!oldState)
            {
                OcclusogramBorder.Visibility = Visibility.Visible;
            }
            OcclusogramButton.IsChecked = !oldState;
            // The checkbox on control is set from the button's new state, so the two stay in step
            // whichever one the user sees.
            control.OcclussogramCb.IsChecked = OcclusogramButton.IsChecked;
        }
        /// <summary>
        /// Toggles only the grid flag and mirrors it into control.CbShowGrid. It does not call
        /// HideAllShowHideWindows, so any open panel stays open.
        /// </summary>
        private void ShowGridButton_Click(object sender, RoutedEventArgs e)
        {
            var oldState = ((ArcadToolBarCanvasButton)sender).IsChecked;
            ShowGridButton.IsChecked = !oldState;
            control.CbShowGrid.IsChecked = ShowGridButton.IsChecked;
        }
        /// <summary>
        /// Toggles the Bolton panel with the same old-state pattern as the occlusogram toggle, then
        /// copies the Bolton figures into the new text blocks.
        /// </summary>
        private void ShowBoltonButton_Click(object sender, RoutedEventArgs e)
        {
            var oldState = ((ArcadToolBarCanvasButton)sender).IsChecked;

            HideAllShowHideWindows();

            if (!oldState)
            {
                BoltonBorder.Visibility = Visibility.Visible;
            }
            ShowBoltonButton.IsChecked = !oldState;
            control.BoltonAnalisysCb.IsChecked = ShowBoltonButton.IsChecked;

            // The NewUI text blocks are refilled from the older Bolton text blocks on every click,
            // whether the panel opens or closes. They therefore show whatever those blocks hold at
            // that moment, and no values are recomputed here.
            TBCaseRatioTotalNewUI.Text = TBCaseRatioTotal.Text;
            TBCaseRatioAnteriorNewUI.Text = TBCaseRatioAnterior.Text;

            TBMaxillaTotalNewUI.Text = TBMaxillaTotal.Text;
            TBMandibleTotalNewUI.Text = TBMandibleTotal.Text;

            TBDiscrepancyTotalNewUI.Text = TBDiscrepancyTotal.Text;
            TBDiscrepancyAnteriorNewUI.Text = TBDiscrepancyAnterior.Text;

            TBMaxillaAnteriorNewUI.Text = TBMaxillaAnterior.Text;
            TBMandibleAnteriorNewUI.Text = TBMandibleAnterior.Text;

        }
        /// <summary>
        /// Clears the IsDefault mark on all four tab buttons first. It then sets the mark on this
        /// tab only when the revisions panel opens, so at most one tab carries it and closing
        /// leaves none marked. Hidden, rather than Collapsed, keeps the panel's space in the
        /// layout.
        /// </summary>
        private void RevisionTabButton_Click(object sender, RoutedEventArgs e)
        {
            UnCheckAllMenues();
            if (RevisionsBorder.Visibility == Visibility.Visible)
            {
                RevisionTabButton.IsDefault = false;
                RevisionsBorder.Visibility = Visibility.Hidden;
            }
            else
            {
                RevisionTabButton.IsDefault = true;
                RevisionsBorder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Touches only the IsDefault marks of the four tab buttons. No panel's visibility changes
        /// here, so callers must hide or show panels themselves.
        /// </summary>
        public void UnCheckAllMenues()
        {
            TreatmentTabButton.IsDefault = false;
            ReportsTabButton.IsDefault = false;
            RevisionTabButton.IsDefault = false;
            ApproveTabButton.IsDefault = false;

        }
        /// <summary>
        /// Rebuilds the scene lights at the slider's brightness. The first child of
        /// ViewPort1.Lights is kept, because HeadLightSlider treats it as the head light. Every
        /// later child is removed and replaced.
        /// </summary>
        private void LightsSceneSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ToList copies the children before the loop, so removing items does not change the
            // sequence being looped over.
            var toBeRemove = ViewPort1.Lights.Children.Skip(1).ToList();
            var removed = false;
            foreach (var model3D in toBeRemove)
            {
                ViewPort1.Lights.Children.Remove(model3D);
                removed = true;
            }

            // When only the head light is present, nothing is removed and the method stops here.
            // The six axis lights are therefore re-added only when extra lights already existed.
            if (!removed) return;

            // Convert.ToByte rounds to the nearest whole number, with halves going to the even
            // one, and throws OverflowException outside 0 to 255, so the slider range must stay
            // inside that. For example, 127.5 gives 128, and each light becomes RGB(128,128,128).
            var sc = Convert.ToByte(e.NewValue);

            // One grey light points along each positive and negative axis. All six share the same
            // byte, so the scene is lit evenly from every side.
            ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(sc, sc, sc), new Vector3D(1, 0, 0)));
            ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(sc, sc, sc), new Vector3D(-1, 0, 0)));
            ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(sc, sc, sc), new Vector3D(0, 1, 0)));
            ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(sc, sc, sc), new Vector3D(0, -1, 0)));
            ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(sc, sc, sc), new Vector3D(0, 0, 1)));
            ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(sc, sc, sc), new Vector3D(0, 0, -1)));

            // HeadLightSlider can still be null while the XAML loads and this slider fires, hence
            // the null-conditional on its value.
            LightsReport.Text = $"Scene: {sc} Head: {HeadLightSlider?.Value}";


        }

        /// <summary>
        /// Recolours the first light in place and does not rebuild it. The cast assumes that child
        /// is a DirectionalLight, which matches the child that the scene slider keeps at index 0.
        /// </summary>
        private void HeadLightSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var dl = (DirectionalLight)ViewPort1.Lights.Children.First();
            // Conversion follows the same 0 to 255 rounding rule as the scene slider, so a value
            // of 200.4 gives a head light of RGB(200,200,200).
            var c = Convert.ToByte(e.NewValue);

            dl.Color = Color.FromRgb(c, c, c);
            // The report block may not exist yet when the slider fires during loading, so its text
            // is written only once it does.
            if (LightsReport != null)
                LightsReport.Text = $"Scene: {LightsSceneSlider?.Value} Head: {c}";
        }

        /// <summary>
        /// Copies the text one way into the approve panel on every keystroke, so that box always
        /// mirrors this one. Edits made in the approve panel are not copied back.
        /// </summary>
        private void RevisionCommentsTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApprovePanel1.RevisionCommentsTb.Text = this.RevisionCommentsTextBox.Text;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {

            // Asks before quitting. On Yes, Environment.Exit ends the whole process at once with
            // exit code 0; on No, nothing changes.
            if (MessageBox.Show("Are you sure you want to close? Ensure all treatment plans are saved.", "Exit Application", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {

                Environment.Exit(0);


            }


        }
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Maximized;
        }

        private void RestoreButton_Click(Object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Normal;
        }

        private void MainAppWindow_StateChanged_1(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Passes the click, with its original sender and arguments, to the approve panel's own
        /// handler.
        /// </summary>
        private void ApproveTabButton_Click(object sender, RoutedEventArgs e)
        {
            ApprovePanel1.ApproveBn_Click(sender, e);
        }

        /// <summary>
        /// Entering a movement border checks its shared toolbar button and swaps in the canvas
        /// resource for that direction. FindResource throws if the key is missing from the
        /// application resources. The sender must be a Border with a non-null Tag, and the Tag's
        /// text becomes the explanation.
        /// </summary>
        private void IntrudeBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            IntrudeExtrudeButton.IsChecked = true;
            IntrudeExtrudeButton.ActiveCanvas = (Canvas)Application.Current.FindResource("intrudeExtrudeIntrude");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        /// <summary>
        /// Undoes what the matching MouseEnter set: the button is unchecked, its normal canvas is
        /// restored and the explanation is cleared.
        /// </summary>
        private void IntrudeBorder_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            IntrudeExtrudeButton.IsChecked = false;
            IntrudeExtrudeButton.ActiveCanvas = (Canvas)Application.Current.FindResource("intrudeExtrudeNormal");
            ToothMovementsExplain.Text = "";
        }

        /// <summary>
        /// Applies an intrude step through ReviseSetupControl and flags the view model as changed.
        /// It then refreshes whichever data panels are visible. Every movement and extraction
        /// handler below repeats exactly this sequence, so a change to it must be made in each
        /// copy.
        /// </summary>
        private void IntrudeBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReviseSetupControl.ToothIntrudeBn_Click(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                // The upper arch is used when the Upper button carries the IsDefault mark;
                // otherwise the lower arch is used.
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                // The cast requires IsChecked to hold a value. With the toggle on, the protocol is
                // refilled from the active teeth and update_protocol_data is skipped. With it off,
                // only update_protocol_data runs.
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);

                    return;
                }
                update_protocol_data();


            }
        }

        /// <summary>
        /// Extrude step, followed by the same refresh sequence as the intrude handler.
        /// </summary>
        private void ExtrudeBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReviseSetupControl.ToothExtrudeBn_Click(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }

        }

        private void DistalBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MesialDistalButton.IsChecked = true;
            MesialDistalButton.ActiveCanvas = (Canvas)Application.Current.FindResource("mesialDistalDistal");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        private void DistalBorder_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MesialDistalButton.IsChecked = false;
            MesialDistalButton.ActiveCanvas = (Canvas)Application.Current.FindResource("mesialDistalNormal");
            ToothMovementsExplain.Text = "";
        }

        private void DistalBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Like the other movement handlers, this one sets
            // MainViewModel.something2update.
            ReviseSetupControl.ToothDistalBn_Click(sender, e);
            MainViewModel.something2update = true;
            // The bar table is refreshed before the protocol branch, so it runs whichever protocol
            // path is taken.
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }

        }

        /// <summary>
        /// Mesial step, the counterpart of the distal handler, with the identical refresh sequence.
        /// </summary>
        private void MesialBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReviseSetupControl.ToothMesialBn_Click(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }


        }

        /// <summary>
        /// The in border and the out border share InOutButton, and each shows its own canvas on it.
        /// </summary>
        private void InBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InOutButton.IsChecked = true;
            InOutButton.ActiveCanvas = (Canvas)Application.Current.FindResource("inOutIn");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        private void InBorder_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InOutButton.IsChecked = false;
            InOutButton.ActiveCanvas = (Canvas)Application.Current.FindResource("inOutNormal");
            ToothMovementsExplain.Text = "";
        }

        /// <summary>
        /// In step, then the shared refresh of the bar table and protocol panels.
        /// </summary>
        private void InBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReviseSetupControl.ToothInBn_Click(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }

        }

        /// <summary>
        /// Out step, then the shared refresh sequence.
        /// </summary>
        private void OutBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReviseSetupControl.ToothOutBn_Click(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }

        }

        /// <summary>
        /// The distal and mesial rotation borders share RotateDistalMesialButton, each with its own
        /// canvas.
        /// </summary>
        private void RotateDistalBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            RotateDistalMesialButton.IsChecked = true;
            RotateDistalMesialButton.ActiveCanvas = (Canvas)Application.Current.FindResource("rotateDistalMesialDistal");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        private void RotateDistalBorder_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            RotateDistalMesialButton.IsChecked = false;
            RotateDistalMesialButton.ActiveCanvas = (Canvas)Application.Current.FindResource("rotateDistalMesialNormal");
            ToothMovementsExplain.Text = "";
        }

        /// <summary>
        /// Distal rotation step, then the shared refresh sequence.
        /// </summary>
        private void RotateDistalBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReviseSetupControl.ToothRotateDistalBn_Click(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }
        }

        /// <summary>
        /// Mesial rotation step, then the shared refresh sequence.
        /// </summary>
        private void RotateMesialBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReviseSetupControl.ToothRotateMesialBn_Click(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }
        }

        /// <summary>
        /// The left and right angulation borders share AngulationLeftRightButton.
        /// </summary>
        private void AngulationLeftBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            AngulationLeftRightButton.IsChecked = true;
            AngulationLeftRightButton.ActiveCanvas = (Canvas)Application.Current.FindResource("angulationLeftRightLeft");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        private void AngulationLeftBorder_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            AngulationLeftRightButton.IsChecked = false;
            AngulationLeftRightButton.ActiveCanvas = (Canvas)Application.Current.FindResource("angulationLeftRightNormal");
            ToothMovementsExplain.Text = "";
        }

        /// <summary>
        /// The left angulation border calls the crown tip left action, then the shared refresh
        /// sequence.
        /// </summary>
        private void AngulationLeftBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReviseSetupControl.ToothCrownTipLeftBn_Click(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }


        }

        /// <summary>
        /// The right angulation border calls the crown tip right action, then the shared refresh
        /// sequence.
        /// </summary>
        private void AngulationRightBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReviseSetupControl.ToothCrownTipRightBn_Click(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }
        }

        /// <summary>
        /// The torque in and torque out borders share TorqueInOutButton.
        /// </summary>
        private void TorqueInBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TorqueInOutButton.IsChecked = true;
            TorqueInOutButton.ActiveCanvas = (Canvas)Application.Current.FindResource("torqueInOutIn");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        private void TorqueInBorder_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TorqueInOutButton.IsChecked = false;
            TorqueInOutButton.ActiveCanvas = (Canvas)Application.Current.FindResource("torqueInOutNormal");
            ToothMovementsExplain.Text = "";
        }

        /// <summary>
        /// Torque in step, then the shared refresh sequence.
        /// </summary>
        private void TorqueInBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReviseSetupControl.ToothTorqueInBn_Click(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }
        }

        /// <summary>
        /// Torque out step, then the shared refresh sequence.
        /// </summary>
        private void TorqueOutBorder_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ReviseSetupControl.ToothTorqueOutBn_Click(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }
        }

        /// <summary>
        /// The enter handler for the second border of a pair is placed here, apart from the first.
        /// It checks the same shared button but loads that border's own canvas key.
        /// </summary>
        private void ExtrudeBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            IntrudeExtrudeButton.IsChecked = true;
            IntrudeExtrudeButton.ActiveCanvas = (Canvas)Application.Current.FindResource("intrudeExtrudeExtrude");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        private void MesialBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MesialDistalButton.IsChecked = true;
            MesialDistalButton.ActiveCanvas = (Canvas)Application.Current.FindResource("mesialDistalMesial");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        private void OutBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            InOutButton.IsChecked = true;
            InOutButton.ActiveCanvas = (Canvas)Application.Current.FindResource("inOutOut");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        private void RotateMesialBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            RotateDistalMesialButton.IsChecked = true;
            RotateDistalMesialButton.ActiveCanvas = (Canvas)Application.Current.FindResource("rotateDistalMesialMesial");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        private void AngulationRightBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            AngulationLeftRightButton.IsChecked = true;
            AngulationLeftRightButton.ActiveCanvas = (Canvas)Application.Current.FindResource("angulationLeftRightRight");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        private void TorqueOutBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            TorqueInOutButton.IsChecked = true;
            TorqueInOutButton.ActiveCanvas = (Canvas)Application.Current.FindResource("torqueInOutOut");
            var b = sender as Border;
            ToothMovementsExplain.Text = b.Tag.ToString();
        }

        /// <summary>
        /// Extraction goes through the same refresh sequence as the movement steps, so any visible
        /// table or protocol is refreshed straight after the extraction call.
        /// </summary>
        private void ExtractToothButton_Click(object sender, RoutedEventArgs e)
        {
            ReviseSetupControl.ExtractToothBn_OnClick(sender, e);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }
        }

        public void ChangeToothSpeedButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is flipped by hand. The speed panel opens only when the new state is
            // checked and a tooth is selected. In every other case the panel is hidden, including
            // when the button is checked but no tooth is selected.
            ChangeToothSpeedButton.IsChecked = !ChangeToothSpeedButton.IsChecked;
            if ((bool)ChangeToothSpeedButton.IsChecked && ViewPort1.SelectedTooth != null)
            {
                var x = ViewPort1.SelectedTooth.CurrentAligner;
                // An aligner with Key 0 is replaced by the setup aligner with the smallest
                // positive Key. For example, with keys 0, 1 and 2 where only 2 is set up, aligner
                // 2 is used. First throws if no aligner has a positive Key and IsSetup.
                if (x.Key == 0)
                    x = ViewPort1.SelectedTooth.Aligners.Where(p => p.Key > 0 && p.IsSetup)
                        .OrderBy(p => p.Key).First();
                // InvariantCulture always writes a dot as the decimal separator, such as 0.25,
                // whatever the user's locale.
                AlignerCombinedSpeedTextBox.Text =
                    x.MaxSpeed.ToString(CultureInfo.InvariantCulture);

                SetToothSpeed.Visibility = Visibility.Visible;
            }
            else
            {
                SetToothSpeed.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Closes the speed panel and unchecks its button before applying.
        /// SetAlignerSpeedMethod(true) then applies the speed, and the usual refresh of the bar
        /// table and protocol follows.
        /// </summary>
        private void SetToothSpeedButton_Click(object sender, RoutedEventArgs e)
        {

            SetToothSpeed.Visibility = Visibility.Hidden;
            ChangeToothSpeedButton.IsChecked = false;
            ReviseSetupControl.SetAlignerSpeedMethod(true);
            MainViewModel.something2update = true;
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                update_bar_tableofmovements(arch);
            }
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((bool)SequencingProtocolToggle.IsChecked)
                {
                    this.fillDataFromActiveTeeth(true);


                    return;
                }
                update_protocol_data();

            }

        }

        /// <summary>
        /// Closes the speed panel and unchecks the button without applying anything.
        /// </summary>
        private void CancelSetToothSpeedButton_Click(object sender, RoutedEventArgs e)
        {
            SetToothSpeed.Visibility = Visibility.Hidden;
            ChangeToothSpeedButton.IsChecked = false;
        }

        private void AttachmentsOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can fire before MainViewModel is assigned, and the handler does nothing
            // in that case.
            if (MainViewModel == null) return;
            // The new value is stored on the view model before any visual is repainted.
            MainViewModel.AttachmentsOpacity = e.NewValue;
            foreach (var x in MainViewModel.AllVisuals2.OfType<AttachmentVsiVisual>())
            {
                // Show is called only when the opacity rises from exactly 0 or drops to 0, while
                // every visual is repainted. From 0 to 0.3 gives Show and Paint; 0.3 to 0.5 gives
                // Paint only; 0.5 to 0 gives Show and Paint.
                if ((e.NewValue > 0 && e.OldValue == 0) || e.NewValue == 0)
                    x.Show();
                x.Paint();
            }
            // Bracket visuals come from AllVisuals rather than AllVisuals2, but follow the same
            // Show and Paint rule.
            foreach (var x in MainViewModel.AllVisuals.OfType<BracketArcadVisual3D>())
            {
                if ((e.NewValue > 0 && e.OldValue == 0) || e.NewValue == 0)
                    x.Show();
                x.Paint();
            }





        }

        private void TransparencyBorderCloseButton_Click(object sender, RoutedEventArgs e)
        {

            // Closing the transparency panel only runs the shared hide-all routine and changes no
            // button state.
            HideAllShowHideWindows();
        }

        private void OcclusogramBorderCloseButton_Click(object sender, RoutedEventArgs e)
        {

            // Reuses the toggle with the toolbar button as the sender, because the toggle reads
            // its state from the sender. The event arguments are never read, so null is passed.
            OcclusogramButton_Click(OcclusogramButton, null);
        }

        private void SetAttachmentOnButton_Click(object sender, RoutedEventArgs e)
        {
            // Passes the click unchanged to SetAttachemntOnBn_Click.
            SetAttachemntOnBn_Click(sender, e);
        }


        private void DownloadTest_Click(object sender, RoutedEventArgs e)
        {
            // Starts DownloadFiles directly from a button click.
            DownloadFiles();
        }

        /// <summary>
        /// Hides all three auxiliary viewports, unchecks their buttons and hides the five
        /// measurement text blocks. The next view therefore starts from a state where none of them
        /// is shown.
        /// </summary>
        private void HideAllSideViewPorts()
        {
            FrontViewViewPort.Visibility = Visibility.Hidden;
            SideViewViewPort.Visibility = Visibility.Hidden;
            OclussalViewViewPort.Visibility = Visibility.Hidden;

            FrontViewViewPortButton.IsChecked = false;
            SideViewViewPortButton.IsChecked = false;
            OcclusalViewViewPortButton.IsChecked = false;

            DistalPenetrationSpacingTb.Visibility = Visibility.Hidden;
            MesialPenetrationSpacingTb.Visibility = Visibility.Hidden;
            OverbiteTb.Visibility = Visibility.Hidden;
            OverjetTb.Visibility = Visibility.Hidden;
            InterIncisalAngleTb.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Toggles the side view while keeping at most one auxiliary viewport shown. Both branches
        /// first hide everything, and only the show branch makes the side view visible and checks
        /// its button again.
        /// </summary>
        private void SideViewViewPortButton_Click(object sender, RoutedEventArgs e)
        {

            if (SideViewViewPort.Visibility == Visibility.Visible)
            {
                HideAllSideViewPorts();
                SideViewViewPortButton.IsChecked = false;
            }
            else
            {
                HideAllSideViewPorts();
                SideViewViewPortButton.IsChecked = true;
                SideViewViewPort.Visibility = Visibility.Visible;
            }

            // Whether the view opened or closed, the selected tooth's overbite and overjet are
            // updated with false. Nothing is updated when no tooth is selected.
            if (ViewPort1.SelectedTooth != null)
            {
                ViewPort1.SelectedTooth.UpdateOverbiteOverjet(false);
            }
        }
    }
}
