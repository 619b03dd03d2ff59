/*
 * Drives the sequencing-protocol panel of the main window: it shows the panel, switches between
 * movement and teeth modes, applies a protocol by movement to one arch, and marks a protocol
 * undone or redone. Applying walks each movement index present in the arch's protocol, opens a new
 * block of setups, lets ProcessSequencializationByMov place each listed tooth, and runs the
 * same-as-next action for the other teeth on the setups that follow. The per-arch
 * sequencingProtocol dictionary holds each protocol and its MovApplied/TeethApplied flags, which
 * undo, redo and update_visibility_sequencingProtocolButton read. Panel refreshes take the arch
 * from whichever Upper/Lower button IsDefault.
 */
using GarroTor;
using GarroLix;
using GarroLix.Tools;
using DalreMex.CustomUIs;
using DalreMex.Modeling;
using DigitalRune.Geometry;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

namespace DalreMex
{
    public partial class MainWindow : Window
    {
        //Data
        #region .

        private bool ApplySequencingProtocolByMovement(Arches arch)
        {
            int idx_section = 0;
            // The starting point is the highest setup before the current section, read from the
            // first tooth visual of this arch; with no such setup, numbering starts from zero.
            // First throws if the arch has no tooth visual.
            Aligner iniSetup = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First(p => p.ParentTheModel.Arch == arch).Aligners.Where(p => p.Key < MainViewModel.ModelStatus.Section && p.IsSetup).OrderByDescending(p => p.Key).FirstOrDefault();
            int idx_section_next = iniSetup == null ? 0 : iniSetup.Key;
            int increment = 0;
            int max_increment = 0;
            // An empty movement list goes straight to the clean-up and bookkeeping below, which
            // still marks the movement protocol as applied.
            if (sequencingProtocol[arch].OrderMovements.Count > 0)
            {
                // The bound comes from the first entry's Movements only; each i is a movement
                // step, and a step that no entry holds under key (0, i) is skipped.
                for (int i = 0; i < sequencingProtocol[arch].OrderMovements[0].Movements.maxIntegerNumber; i++)
                {
                    var iData = sequencingProtocol[arch].OrderMovements.Any(p => p.Movements.contain_key(0, i));
                    if (iData)
                    {


                        Arches other_arch = arch == Arches.Lower ? Arches.Upper : Arches.Lower;
                        // Each step adds a section at the previous setup plus 10, marks key plus
                        // 100 as a setup on every tooth visual and makes that the current section;
                        // a previous setup of 20 gives section 30 and current setup 120.
                        int idx0 = idx_section_next + 1 * 10;
                        MainViewModel.AddSection(idx_section_next + 1 * 10);
                        foreach (var el in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
                            el.Aligners[idx0 + 9 * 10].IsSetup = true;
                        MainViewModel.ModelStatus.Section = idx0 + 9 * 10;
                        int idx = MainViewModel.ModelStatus.Section;
                        
                        int ind0 = 0;
                        // ind0 is the entry's position in OrderMovements, counted over all entries
                        // and not only those that take part in step i.
                        foreach (var data in sequencingProtocol[arch].OrderMovements)
                        {
                            if (data.Movements.contain_key(0, i))
                            {
                                increment = ProcessSequencializationByMov(data.ToothID, ind0, i, arch);
                                if (increment > max_increment)
                                    max_increment = increment;
                            }
                            ind0++;
                        }

                        int idx0_4D = MainViewModel.ModelStatus.Section;
                        
                        // The held teeth are every tooth of the other arch plus those teeth of
                        // this arch that have no entry in the movement order.
                        var if0 = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == other_arch || !sequencingProtocol[arch].OrderMovements.Any( x => x.ToothID == p.ToothId)).Select(p => p.ToothId).ToList();
                        
                        // Setups are read from the first tooth visual of either arch, from the
                        // current section as ProcessSequencializationByMov left it, in ascending
                        // key order; First throws if none remains.
                        var mw = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First().Aligners.Where(p => p.IsSetup && p.Key >= MainViewModel.ModelStatus.Section).OrderBy(p => p.Key);
                        var x1 = mw.First();
                        foreach (var orAigner in mw)
                        {
                            // At each of these setups, every held tooth is selected in the
                            // viewport before the revise-setup control's same-as-next handler
                            // runs, because that handler acts on the selection.
                            MainViewModel.MoveTo(orAigner.Key);
                            foreach (var s_t in if0)
                            {
                                var iancadvisual = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ToothId == s_t).FirstOrDefault();

                                ViewPort1.SelectTooth(iancadvisual.ToothId);
                                this.ReviseSetupControl.SameAsNextBn_Click(null, null);
                            }

                        }
                        {
                            // The earliest remaining setup becomes the base, so the next step's
                            // section is built 10 past it.
                            idx_section_next = x1.Key;
                            idx_section++;
                        }
                        MainViewModel.MoveTo(idx_section_next);
                        // Deselecting leaves no held tooth selected once the step is done.
                        this.ViewPort1.OnAllDeselected(null);
                    }
                    
                }
                
            }
            // Only after all steps are placed are the empty setups between the first and last
            // aligner of the first tooth visual cleaned.
            var fIniSetup = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault().Aligners.FirstOrDefault();
            var fLastSetup = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault().Aligners.LastOrDefault();
            MainViewModel.CleanEmptySetups(fIniSetup, fLastSetup);
            sequencingProtocol[arch].MovApplied = true;
            // The view jumps to the last slider tick and the view-only slider is moved to match.
            MainViewModel.MoveTo((int)SectionsSlider.Ticks.Max());
            ViewOnlySectionsSlider.Value = SectionsSlider.Ticks.Max();
            MainViewModel.Update(false);
            // The undo entry encodes both arch and movement mode; undoSequencingProtocol and
            // redoSequencingProtocol decode it.
            this.MainViewModel.AddUndoAction(arch == Arches.Upper ? MainWindow.ActionSec.ApplyProtocolUpperMov : MainWindow.ActionSec.ApplyProtocolLowerMov);
            // The checkpoint icon is loaded from the Images folder beside the running assembly.
            CheckPointBn.Source = new BitmapImage(new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/flat20r.png"), UriKind.Absolute));
            CheckPointActive = true;
            UpdateNumberOfCheckPoints();
            MainViewModel.ClearGums(false);
            return true;
        }

        private void AlignerSequenceMaxDistanceTextBox_1_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The protocol being edited belongs to the arch whose button IsDefault.
            var arch = SequencingProtocolUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
            // The check skips calls made before the text box field is assigned or before the
            // dictionary holds both arches.
            if (AlignerSequenceMaxDistanceTextBox_1 !=null &&  sequencingProtocol.Count ==2)
            {
                // An emptied box is rewritten as "0.0"; that write raises TextChanged again, and
                // the second call then stores 0.0.
                AlignerSequenceMaxDistanceTextBox_1.Text = AlignerSequenceMaxDistanceTextBox_1.Text == "" ? "0.0" : AlignerSequenceMaxDistanceTextBox_1.Text;
                double maxDistance;
                // Text that does not parse under the current culture leaves the stored distance
                // unchanged.
                if (double.TryParse(AlignerSequenceMaxDistanceTextBox_1.Text, out maxDistance))
                    sequencingProtocol[arch].CombineMaxDistance = maxDistance;
            }
        }

        #endregion

        #region sequencing protocol

        public void undoSequencingProtocol(int mode)
        {
            // Only the two Lower actions map to the lower arch; every other mode is taken as
            // upper.
            Arches arch = (mode == (int)ActionSec.ApplyProtocolLowerMov || mode == (int)ActionSec.ApplyProtocolLowerTeeth) ? Arches.Lower : Arches.Upper;

            // This relies on the ActionSec ordering: values above ApplyProtocolLowerTeeth count as
            // movement actions and the rest as teeth actions.
            if(mode> (int)ActionSec.ApplyProtocolLowerTeeth)
                sequencingProtocol[arch].MovApplied = false;
            else
                sequencingProtocol[arch].TeethApplied = false;

            // Teeth of the arch outside OrderTeeth have their delay steps shifted back by
            // MaxNumberOfAligners + 1, so 12 aligners gives -13; teeth in OrderTeeth have their
            // sequence delay steps deleted.
            var ilist = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch && !sequencingProtocol[arch].OrderTeeth.ContainsValue(p.ToothId));
            foreach (var t in ilist)
                t.organize_delay_steps(-(sequencingProtocol[arch].MaxNumberOfAligners + 1));

            var ilist2 = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch && sequencingProtocol[arch].OrderTeeth.ContainsValue(p.ToothId));
            foreach (var t in ilist2)
                t.delete_sequencedelay_steps();

            // The Apply button is re-enabled only while the panel is open on the same arch.
            if (SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if ((SequencingProtocolUpperBn.IsDefault ? Arches.Upper : Arches.Lower) == arch)
                {
                    ApplySequencingProtocolButton.IsEnabled = true;
                }

            }

            // The cached visible-teeth lists for the movement bar are cleared for every key, not
            // just this arch.
            foreach (var el in internal_visible_teeth_in_movement_bar)
            {
                el.Value.Clear();
            }
            // The bar table is refreshed only when it is shown for this arch.
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                if ((BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower) == arch)
                {
                    update_bar_tableofmovements(arch);
                }
            }
            update_visibility_sequencingProtocolButton();
        }

        private void SequencingProtocolToggle_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is flipped in code here, and Tag holds the label of the mode now shown.
            SequencingProtocolToggle.IsChecked = !SequencingProtocolToggle.IsChecked;
            SequencingProtocolToggle.Tag = SequencingProtocolToggle.IsChecked ? "Mov. Mode" : "Teeth Mode";

            if (SequencingProtocolToggle.IsChecked)
            {
                SequencingProtocolInternalGridByMov.Visibility = Visibility.Visible;
                SequencingProtocolInternalGridByTeeth.Visibility = Visibility.Collapsed;
            }
            else
            {
                SequencingProtocolInternalGridByMov.Visibility = Visibility.Collapsed;
                SequencingProtocolInternalGridByTeeth.Visibility = Visibility.Visible;
            }
            // A mode switch always returns the panel to the Upper arch before refilling it.
            SequencingProtocolUpperBn.IsDefault = true;
            SequencingProtocolLowerBn.IsDefault = false;
            show_sequencing_data();
        }

        public void redoSequencingProtocol(int mode)
        {
            Arches arch = (mode == (int)ActionSec.ApplyProtocolLowerMov || mode == (int)ActionSec.ApplyProtocolLowerTeeth) ? Arches.Lower : Arches.Upper;
            // Redo restores only the applied flag and the dependent UI; the tooth steps are not
            // changed here.
            if (mode > (int)ActionSec.ApplyProtocolLowerTeeth)
                sequencingProtocol[arch].MovApplied = true;
            else
                sequencingProtocol[arch].TeethApplied = true;
            update_visibility_sequencingProtocolButton();
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                if ((BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower) == arch)
                {
                    update_bar_tableofmovements(arch);
                }
            }
        }
        #endregion

        //Methods

        #region .

        
        private void ShowSequencingProtocolsButton_Click(object sender, RoutedEventArgs e)
        {
            GalronexToolBarCanvasButton el = sender as GalronexToolBarCanvasButton;
            // wasChecked is read before HideAllShowHideWindows runs, so a click on a closed panel
            // opens it and a click on an open one closes it.
            bool wasChecked = el.IsChecked;
            HideAllShowHideWindows();

            if (!wasChecked)
                SequencingProtocolBorder.Visibility = Visibility.Visible;

            ShowSequencingProtocolsButton.IsChecked = !wasChecked;
            if (ShowSequencingProtocolsButton.IsChecked)
            {
                SequencingProtocolUpperBn.IsDefault = true;
                SequencingProtocolLowerBn.IsDefault = false;
                show_sequencing_data();
            }
        }

        private void show_sequencing_data()
        {
            // Movement mode fills the teeth with flag 1, the movement collection, the movement
            // order and the active-teeth data; teeth mode uses flag 0 and the teeth order
            // container; both fill the Upper arch.
            if (SequencingProtocolToggle.IsChecked)
            {
                clearTeethContainer();
                fillSelectedTeeth(Arches.Upper, 1);

                MovCollectionGrid.Children.Clear();

                fillSelectedMov();
                clearMovementsOrderContainer(Arches.Upper);
                fillProtocolTeethGridByMovements(Arches.Upper);
                fillDataFromActiveTeeth(true);
            }
            else
            {
                clearTeethContainer();
                fillSelectedTeeth(Arches.Upper, 0);
                clearTeethOrderContainer();
                fillTeethOrderContainer(Arches.Upper);
            }
            // The border is shown in either mode, even when the caller has already shown it.
            SequencingProtocolBorder.Visibility = Visibility.Visible;

            update_visibility_sequencingProtocolButton();
        }
        #endregion

        private void UndoApplyProtocolButton_Click(object sender, RoutedEventArgs e)
        {
            // The window's general undo runs first, then this button is disabled until something
            // enables it again.
            UndoBn_Click(sender, e);
            UndoApplyProtocolButton.IsEnabled = false;
            UndoApplyProtocolButton.IsDefault = false;
        }
        
        private void CloseApp_Click(object sender, RoutedEventArgs e)
        {
            // Ends the process at once with exit code 0, so the window's Closing handlers do not
            // run.
            Environment.Exit(0);
        }
    }
}
