/*
 * Code-behind for the pontic, attachment and table-of-movements controls of the main window. Each
 * handler reads the current selection from ViewPort1 (selected pontic, tooth or attachment) and
 * either edits that object directly or forwards to MainViewModel. Modal dialogs (stage range, IPR
 * override) are filled from the selected object's current values, and their results are written
 * back only when the dialog returns true. The movement-bar buttons form two groups of three
 * sub-buttons with parent toggles, and every toggle or hover change ends by asking the teeth of
 * the active arch to re-highlight themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using _3DViewerViewModel.Domain;
using System.Windows.Threading;
using Microsoft.Win32;
using System.IO;
using HelixToolkit.Wpf;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

using GarroLix.ArcadLab;
using GarroLix.Tools;
using GarroLix.Computations;

using DalreMex.Aligners;

using TorviLio.Converters;
using TorviLio.Regulators;
using GarroLix.Extractors;


using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

using DalreMex.Aligners;
using System.Globalization;
using DalreMex.Modeling;
using DalreMex.CustomUIs;
using DalreMex.Converters;

using GarroTor.DataOps;

using GarroLix.Dental;
using static System.Net.WebRequestMethods;
using System.Net;
using System.Windows.Media.Effects;
using System.Drawing.Drawing2D;

using DalreMex.Controllers;

using Microsoft.Win32;
using System.Net.Http;
using System.Windows.Ink;
using TorviLio.Extractors;


using System.Runtime.CompilerServices;
using System.Drawing;
using TorviLio.Selectors;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using TooltipAssist;
using System.Net;
using Microsoft.WindowsAzure.Storage;
using Accord.Video;
using System.Drawing.Printing;
using System.Drawing;
using System.Drawing.Drawing2D;
using GarroTor.DataOps;
using DalreMex.Modeling;
using System.Net.Mail;
using Size = System.Windows.Size;
using Ionic.Zip;


namespace DalreMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Edits the stage range of the selected pontics through the SetAttachmentOnStage dialog,
        /// with the window dimmed by GrayedOutBorder while the dialog is open.
        /// </summary>
        private void SetPonticOnBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedPontic == null)
                return;
            
            // A missing start stage is shown as 0. A null end stage turns into an empty string
            // through ToString, and an empty end box maps back to null when the dialog is saved.
            int? CurrentStartStageValue = ViewPort1.SelectedPontic?.StartStage ?? 0;
            int? CurrentEndStageValue = ViewPort1.SelectedPontic?.EndStage;

            var AddOrEdit = new SetAttachmentOnStage()
            {
                StageNumberTextBox = { Text = CurrentStartStageValue.ToString() },
                EndStageNumberTextBox = { Text = CurrentEndStageValue.ToString() },
            };

            // The grey overlay is collapsed again after the dialog closes, whatever the dialog
            // result.
            GrayedOutBorder.Visibility = Visibility.Visible;

            AddOrEdit.ShowDialog();
            if (AddOrEdit.DialogResult == true)
            {
                if (AddOrEdit.DialogResult.Value)
                {
                    try
                    {
                        // Applies the values to every selected pontic in VsiList, not only
                        // ViewPort1.SelectedPontic. If a box does not parse as an integer, the
                        // exception stops the loop, so pontics after that point keep their old
                        // stages and Update is skipped. UncheckCheckPoint still runs.
                        foreach (var p in MainViewModel.VsiList.OfType<PonticVsiVisual>().Where(p => p.IsSelected))
                        {
                            p.StartStage = int.Parse(AddOrEdit.StageNumberTextBox.Text);
                            // An empty end box means "no end stage". For example, "5" and "" give
                            // StartStage 5 and EndStage null.
                            p.EndStage = AddOrEdit.EndStageNumberTextBox.Text == "" ? (int?)null : int.Parse(AddOrEdit.EndStageNumberTextBox.Text);
                        }
                        MainViewModel.Update(false);
                    }
                    catch (Exception)
                    {

                    }
                    MainViewModel.UncheckCheckPoint();
                    
                }
            }

            GrayedOutBorder.Visibility = Visibility.Collapsed;

        }


        /// <summary>
        /// The three shape handlers differ only in the PonticShape they pass. Each does nothing
        /// when no pontic is selected.
        /// </summary>
        private void PonticToothShape_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedPontic != null)
            {
                ViewPort1.SelectedPontic.ChangeShape(PonticShape.Tooth, true);
            }
        }

        private void PonticColumnShape_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedPontic != null)
            {
                ViewPort1.SelectedPontic.ChangeShape(PonticShape.Bar, true);
            }
        }

        private void PonticCilinderShape_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedPontic != null)
            {
                ViewPort1.SelectedPontic.ChangeShape(PonticShape.Cylinder, true);
            }
        }


        /// <summary>
        /// IsDefault serves as the selected state of the buccal/lingual pair. Setting one and
        /// clearing the other keeps exactly one side marked.
        /// </summary>
        private void AttachmentsBuccalBn_Click(object sender, RoutedEventArgs e)
        {
            AttachmentsBuccalBn.IsDefault = true;
            AttachmentsLingualBn.IsDefault = false;
        }


        private void AttachmentsLingualBn_Click(object sender, RoutedEventArgs e)
        {
            AttachmentsLingualBn.IsDefault = true;
            AttachmentsBuccalBn.IsDefault = false;
        }


        /// <summary>
        /// Builds preview attachment sets from the Library folder next to the assembly and renders
        /// each set into its own option viewport for the selected tooth.
        /// </summary>
        private void TestAttachmentOptionsBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedTooth != null)
            {
                string libPath = System.IO.Path.Combine(this.AssemblyLocation, "Library") + "\\";

                // Option A places two copies of A1.stl, shifted by -2,-2 and +2,+2. Options B and
                // C use a single model each with no offset.
                List<AttachmentOption> attachmentsListA = new List<AttachmentOption>()
                    {
                        new AttachmentOption() { stlFile = libPath + "A1.stl", offsetX = -2, offsetY = -2 },
                        new AttachmentOption() { stlFile = libPath + "A1.stl", offsetX = 2, offsetY = 2 },
                    };

                List<AttachmentOption> attachmentsListB = new List<AttachmentOption>()
                    {
                        new AttachmentOption() { stlFile = libPath + "A2.stl" },
                    };

                List<AttachmentOption> attachmentsListC = new List<AttachmentOption>()
                    {
                        new AttachmentOption() { stlFile = libPath + "A3.stl" },
                    };

                ViewPort1.SelectedTooth.GenerateAttachmentOptions(this.AttachmentOptionsAViewport, attachmentsListA, AttachmentOptions.A);
                ViewPort1.SelectedTooth.GenerateAttachmentOptions(this.AttachmentOptionsBViewport, attachmentsListB, AttachmentOptions.B);
                ViewPort1.SelectedTooth.GenerateAttachmentOptions(this.AttachmentOptionsCViewport, attachmentsListC, AttachmentOptions.C);
            }
        }

        /// <summary>
        /// The accept handlers read the tooth from the expander's Tag, not from the current
        /// viewport selection. The Tag must hold an AttachmentOptionExpanderValue, or the cast
        /// fails.
        /// </summary>
        private void AcceptOptionABn_Click(object sender, RoutedEventArgs e)
        {
            AttachmentOptionExpanderValue textBlockDataContext = (AttachmentOptionExpanderValue)AttachmentOptionsExpander.Tag;
            textBlockDataContext.Tooth.AcceptOption(AttachmentOptions.A);
        }


        private void AcceptOptionBBn_Click(object sender, RoutedEventArgs e)
        {
            AttachmentOptionExpanderValue textBlockDataContext = (AttachmentOptionExpanderValue)AttachmentOptionsExpander.Tag;
            textBlockDataContext.Tooth.AcceptOption(AttachmentOptions.B);
        }

        private void AcceptOptionCBn_Click(object sender, RoutedEventArgs e)
        {
            AttachmentOptionExpanderValue textBlockDataContext = (AttachmentOptionExpanderValue)AttachmentOptionsExpander.Tag;
            textBlockDataContext.Tooth.AcceptOption(AttachmentOptions.C);
        }


        /// <summary>
        /// The options are populated only on the first expand. The Rendered flag on the Tag value
        /// stops later expands from rebuilding them.
        /// </summary>
        private void AttachmentOptionsExpander_Expanded(object sender, RoutedEventArgs e)
        {
            // if it is not rendered yet, render it:
            AttachmentOptionExpanderValue textBlockDataContext = (AttachmentOptionExpanderValue)AttachmentOptionsExpander.Tag;
            if (ViewPort1.SelectedTooth != null)
            {
                if (textBlockDataContext != null)
                if (!textBlockDataContext.Rendered)
                {
                    ViewPort1.SelectedTooth.PopulateAttachmentOptions(textBlockDataContext);
                }
            }
        }

        /// <summary>
        /// Flips the button's checked state by hand and hides the options border when it ends
        /// unchecked. Every tooth is then asked to Show again in both cases.
        /// </summary>
        private void showSuggestions_Click(object sender, RoutedEventArgs e)
        {
            bool status = (sender as ArcadToolBarCanvasButton).IsChecked;
            (sender as ArcadToolBarCanvasButton).IsChecked = !status;
            if (!(sender as ArcadToolBarCanvasButton).IsChecked)
            {
                AttachmentOptionsBorder.Visibility = System.Windows.Visibility.Collapsed;
            }
            
            foreach (ToothArcadVisual3D tooth in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>())
            {
                tooth.Show();
            }
        }

        /// <summary>
        /// Toggles free mode and passes the new state to the selected attachment. Nothing changes
        /// when no attachment is selected.
        /// </summary>
        private void FreeModeBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedAttachment != null)
            {
                FreeModeBn.IsChecked = !FreeModeBn.IsChecked;
                ViewPort1.SelectedAttachment.ChangeMode((bool)FreeModeBn.IsChecked);
            }
        }

        /// <summary>
        /// The button state is copied back from the pontic after the flip, so it always mirrors
        /// IsPrintOnly.
        /// </summary>
        private void PonticPrintOnlyBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedPontic != null)
            {
                ViewPort1.SelectedPontic.IsPrintOnly = !ViewPort1.SelectedPontic.IsPrintOnly;
                PonticPrintOnlyBn.IsChecked = ViewPort1.SelectedPontic.IsPrintOnly;
            }
        }

        private void TableOfMovementsInternalGrid_KeyUp(object sender, KeyEventArgs e)
        {
            
        }

        private void TransferToPreviousBn_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel.TransferToPrevious();
        }

        private void TransferToNextBn_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel.TransferToNext();
        }

        /// <summary>
        /// The Border's Tag string tells MainViewModel which movement column the wheel or click
        /// applies to. Wheel and mouse-down share this routing.
        /// </summary>
        private void TableOfMovementsTopBar_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            this.MainViewModel.Multi_MouseWheel((sender as Border).Tag.ToString(), e);
        }

        private void TableOfMovementsTopBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.MainViewModel.Multi_MouseDown((sender as Border).Tag.ToString(), e);
        }


        /// <summary>
        /// The null check covers ValueChanged firing before MovementSpeedTb exists, which can
        /// happen while the window is still being built. The slider value is mirrored both to the
        /// text box and to MovementsSpeed.
        /// </summary>
        private void MovementSpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (MovementSpeedTb != null)
            {
                MovementSpeedTb.Text = MovementSpeedSlider.Value.ToString();
                MovementsSpeed = MovementSpeedSlider.Value;
            }

        }

        /// <summary>
        /// Opens the IPR override dialog for the distal contact of the selected tooth. Certain user
        /// ids and roles return before the dialog opens.
        /// </summary>
        private void DistalPenetrationSpacingTb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            
            if (ViewPort1.SelectedTooth == null)
                return;

            if (App.UserId == "doctor@clinic.example")
                return;

            if (App.Portal == "weltera")
            {
                if ((App.UserRole == null) || (App.UserRole == "Doctor"))
                    return;
            }

            // Picks the tooth that stores the IPR for this contact. By default it is the distal
            // neighbour. In the left quadrant it is the mesial neighbour. In the lower arch it is
            // the selected tooth itself, whatever the quadrant, because that check runs last and
            // overrides the earlier choice.
            ToothArcadVisual3D tooth = ViewPort1.SelectedTooth.DistalTooth;

            if (ViewPort1.SelectedTooth.ToothQuadrant == Quadrant.Left)
                tooth = ViewPort1.SelectedTooth.MesialTooth;

            if (ViewPort1.SelectedTooth.ParentTheModel.Arch == Arches.Lower)
            {
                tooth = ViewPort1.SelectedTooth;
            }

            var penetration = tooth.MesialPenetrationIndicator;


            ModifyIPR winStgNumber = new ModifyIPR();


            // A stored override is shown only if RealMaxPenetration still equals the value
            // recorded when the override was set. For example, an override of 0.2 saved when the
            // penetration was 0.3 is not shown once the penetration becomes 0.25.
            if ((tooth.OverridenIpr != null) && (tooth.OverridenIprOriginalValue == tooth.RealMaxPenetration))
            {
                winStgNumber.IPRTbox.Text = tooth.OverridenIpr.ToString();
            }

            if (tooth.OverridenIprStartAt != null)
            {
                winStgNumber.StartingAtTbox.Text = tooth.OverridenIprStartAt;
            }


            winStgNumber.ShowDialog();
            if (winStgNumber.DialogResult == true)
            {
                if (winStgNumber.DialogResult.Value)
                {
                    // Automatic clears all three override fields, so the computed value applies
                    // again.
                    if (winStgNumber.Automatic)
                    {
                        tooth.OverridenIpr = null;
                        tooth.OverridenIprStartAt = null;
                        tooth.OverridenIprOriginalValue = null;
                    }
                    else
                    {
                        // An empty IPR box clears the override value but still stores the start-at
                        // text. The number is parsed with invariant culture, so it expects a point
                        // as the decimal separator.
                        if (winStgNumber.IPRTbox.Text != "")
                            tooth.OverridenIpr = double.Parse(winStgNumber.IPRTbox.Text, CultureInfo.InvariantCulture);
                        else
                            tooth.OverridenIpr = null;

                        tooth.OverridenIprStartAt = winStgNumber.StartingAtTbox.Text;

                        // Records the current penetration so that the override can be recognised
                        // as stale later.
                        tooth.OverridenIprOriginalValue = tooth.RealMaxPenetration;
                    }

                    // The indicator is taken from the chosen tooth before the dialog opens and is
                    // refreshed only when the dialog is accepted.
                    if (penetration != null)
                    {
                        penetration.Show();
                    }

                }
            }
                

        }

        /// <summary>
        /// Mirror of the distal handler for the mesial contact, with the same access checks and
        /// dialog flow but a different choice of owning tooth.
        /// </summary>
        private void MesialPenetrationSpacingTb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewPort1.SelectedTooth == null)
                return;

            if (App.UserId == "doctor@clinic.example")
                return;

            if (App.Portal == "weltera")
            {
                if ((App.UserRole == null) || (App.UserRole == "Doctor"))
                    return;
            }

            // Uses the selected tooth by default, its mesial neighbour in the lower arch, and its
            // distal neighbour in the upper-left quadrant.
            ToothArcadVisual3D tooth = ViewPort1.SelectedTooth;

            if (ViewPort1.SelectedTooth.ParentTheModel.Arch == Arches.Lower)
            {
                tooth = ViewPort1.SelectedTooth.MesialTooth;
            }

            if ((ViewPort1.SelectedTooth.ParentTheModel.Arch == Arches.Upper) && (ViewPort1.SelectedTooth.ToothQuadrant == Quadrant.Left))
                tooth = ViewPort1.SelectedTooth.DistalTooth;

            var penetration = tooth.MesialPenetrationIndicator;


            ModifyIPR winStgNumber = new ModifyIPR();

            if ((tooth.OverridenIpr != null) && (tooth.OverridenIprOriginalValue == tooth.RealMaxPenetration))
            {
                winStgNumber.IPRTbox.Text = tooth.OverridenIpr.ToString();
            }


            if (tooth.OverridenIprStartAt != null)
            {
                winStgNumber.StartingAtTbox.Text = tooth.OverridenIprStartAt;
            }

            winStgNumber.ShowDialog();
            if (winStgNumber.DialogResult == true)
            {

                if (winStgNumber.DialogResult.Value)
                {
                    if (winStgNumber.Automatic)
                    {
                        tooth.OverridenIpr = null;
                        tooth.OverridenIprStartAt = null;
                        tooth.OverridenIprOriginalValue = null;
                    }
                    else
                    {
                        if (winStgNumber.IPRTbox.Text != "")
                            tooth.OverridenIpr = double.Parse(winStgNumber.IPRTbox.Text, CultureInfo.InvariantCulture);
                        else
                            tooth.OverridenIpr = null;

                        tooth.OverridenIprStartAt = winStgNumber.StartingAtTbox.Text;
                        tooth.OverridenIprOriginalValue = tooth.RealMaxPenetration;
                    }

                    if (penetration != null)
                    {
                        penetration.Show();
                    }
                }
                

            }
        }

        /// <summary>
        /// Shared click handler for all eight movement-bar buttons, told apart by their Tag.
        /// </summary>
        private void RotationsBarTableOfMovementsBn_Click(object sender, RoutedEventArgs e)
        {
            var actualSender = sender as ArcadToolBarCanvasButton;
            // The previous state is read before the reset below, so a second click on an active
            // button turns it off instead of re-activating it.
            bool previousStatus = actualSender.IsActive;

            // A click that comes from a CheckBox inside a button skips the reset, so the other
            // active buttons stay on. Any other click clears all eight buttons, leaving only the
            // clicked group active.
            if (!(e.OriginalSource is CheckBox))
            {
                TranslationsBarTableOfMovementsBn.IsActive = false;
                RotationsBarTableOfMovementsBn.IsActive = false;

                IntrudeExtrudeBarTableOfMovementsBn.IsActive = false;
                TransBuLiBarTableOfMovementsBn.IsActive = false;
                TransMeDiBarTableOfMovementsBn.IsActive = false;

                RotationBarTableOfMovementsBn.IsActive = false;
                AngulationBarTableOfMovementsBn.IsActive = false;
                InclinationBarTableOfMovementsBn.IsActive = false;
            }


            actualSender.IsActive = !previousStatus;

            // A group button pushes its new state to its three sub-buttons.
            if (actualSender.Tag.ToString() == "Translations")
            {
                IntrudeExtrudeBarTableOfMovementsBn.IsActive = actualSender.IsActive;
                TransBuLiBarTableOfMovementsBn.IsActive = actualSender.IsActive;
                TransMeDiBarTableOfMovementsBn.IsActive = actualSender.IsActive;
            }
            else if (actualSender.Tag.ToString() == "Rotations")
            {
                RotationBarTableOfMovementsBn.IsActive = actualSender.IsActive;
                AngulationBarTableOfMovementsBn.IsActive = actualSender.IsActive;
                InclinationBarTableOfMovementsBn.IsActive = actualSender.IsActive;
            }
            else
            {
                // define the status of the bigger ones in case it is using a smaller one
                if (!IntrudeExtrudeBarTableOfMovementsBn.IsActive || !TransBuLiBarTableOfMovementsBn.IsActive || !TransMeDiBarTableOfMovementsBn.IsActive)
                    TranslationsBarTableOfMovementsBn.IsActive = false;
                else
                    TranslationsBarTableOfMovementsBn.IsActive = true;

                if (!RotationBarTableOfMovementsBn.IsActive || !AngulationBarTableOfMovementsBn.IsActive || !InclinationBarTableOfMovementsBn.IsActive)
                    RotationsBarTableOfMovementsBn.IsActive = false;
                else
                    RotationsBarTableOfMovementsBn.IsActive = true;
            }

            HighlightBarTableOfMovements();
        }


        /// <summary>
        /// Runs only in edit mode. The arch comes from whether the upper-arch button is marked
        /// default, and only teeth of that arch are asked to re-highlight.
        /// </summary>
        public void HighlightBarTableOfMovements()
        {
            if (!this.MainAppWindow.edit_mode)
                return;

            Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
            foreach (ToothArcadVisual3D tooth in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == arch))
            {
                tooth.HighlightTableOfMovements();
            }
        }

        /// <summary>
        /// Sets the hover flag for the tag under the pointer, which the teeth read when they
        /// highlight. Tags that match no case are ignored.
        /// </summary>
        private void TranslationsBarTableOfMovementsBn_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!this.MainAppWindow.edit_mode)
                return;

            string tag = (sender as ArcadToolBarCanvasButton).Tag.ToString();
            switch (tag)
            {
                case "Translations":
                    this.TranslationsBarTableOfMovementsBnHover = true;
                    break;
                case "Intrude - Extrude":
                    this.IntrudeExtrudeBarTableOfMovementsBnHover = true;
                    break;
                case "Buccal - Lingual":
                    this.TransBuLiBarTableOfMovementsBnHover = true;
                    break;
                case "Mesial - Distal":
                    this.TransMeDiBarTableOfMovementsBnHover = true;
                    break;

                case "Rotations":
                    this.RotationsBarTableOfMovementsBnHover = true;
                    break;
                case "Rotation":
                    this.RotationBarTableOfMovementsBnHover = true;
                    break;
                case "Angulation":
                    this.AngulationBarTableOfMovementsBnHover = true;
                    break;
                case "Inclination":
                    this.InclinationBarTableOfMovementsBnHover = true;
                    break;
            }

            HighlightBarTableOfMovements();

        }

        /// <summary>
        /// Clears the hover flag and re-highlights the current arch. Unlike the enter handler, it
        /// does this even outside edit mode, so flags set earlier are always cleared.
        /// </summary>
        private void IntrudeExtrudeBarTableOfMovementsBn_MouseLeave(object sender, MouseEventArgs e)
        {
            string tag = (sender as ArcadToolBarCanvasButton).Tag.ToString();
            switch (tag)
            {
                case "Translations":
                    this.TranslationsBarTableOfMovementsBnHover = false;
                    break;
                case "Intrude - Extrude":
                    this.IntrudeExtrudeBarTableOfMovementsBnHover = false;
                    break;
                case "Buccal - Lingual":
                    this.TransBuLiBarTableOfMovementsBnHover = false;
                    break;
                case "Mesial - Distal":
                    this.TransMeDiBarTableOfMovementsBnHover = false;
                    break;

                case "Rotations":
                    this.RotationsBarTableOfMovementsBnHover = false;
                    break;
                case "Rotation":
                    this.RotationBarTableOfMovementsBnHover = false;
                    break;
                case "Angulation":
                    this.AngulationBarTableOfMovementsBnHover = false;
                    break;
                case "Inclination":
                    this.InclinationBarTableOfMovementsBnHover = false;
                    break;
            }

            Arches arch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
            foreach (ToothArcadVisual3D tooth in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == arch))
            {
                tooth.HighlightTableOfMovements();
            }
        }

        /// <summary>
        /// Flips the toggle by hand and shows or hides the expert grid, its title and the highlight
        /// button. ResetSequenceDataBn is only ever collapsed here, never shown.
        /// </summary>
        private void BarExpertToggle_Click(object sender, RoutedEventArgs e)
        {
            BarExpertToggle.IsChecked = !BarExpertToggle.IsChecked;
            if ((bool)BarExpertToggle.IsChecked)
            {
                ExpertBarTableOfMovementsGrid.Visibility = System.Windows.Visibility.Visible;
                ExpertBarTableOfMovementsTb.Visibility = System.Windows.Visibility.Visible;
                HighlightBarsBn.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                ExpertBarTableOfMovementsGrid.Visibility = System.Windows.Visibility.Collapsed;
                ExpertBarTableOfMovementsTb.Visibility = System.Windows.Visibility.Collapsed;
                ResetSequenceDataBn.Visibility = System.Windows.Visibility.Collapsed;
                HighlightBarsBn.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }
}
