/*
 * Opens one cloud revision of the case and then clears its loaded state for reloading.
 * OpenRevision picks the setup to show, sets up section ticks by case type, and clears the
 * previous revision with CleanLoadedCloudRevision before loading the new one. It then sets the
 * slider, panel and status state from the loaded revision. CleanLoadedCloudRevision removes wires,
 * per-revision data, indicator visuals and strippers so the next load starts empty.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalreMex.Modeling;
using GarroLix.Tools;

namespace DalreMex
{
    using System.ComponentModel;
    using System.Windows.Threading;
    using Newtonsoft.Json;
    using DalreMex.Aligners;
    using DalreMex.Documents;
    using DalreMex.Exporters;

    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        public void OpenRevision(string setupName = null)
        {
            if (CloudRevisions == null) return;
            // Revisions that are not setup prep come first, then the one with the highest number
            // after the first space. Because the number is parsed, "Setup 10" ranks above "Setup
            // 2". Each key needs a space followed by an integer, or Split or int.Parse throws.
            LastSetupName = CloudRevisions.OrderByDescending(p => !p.Value.IsSetupPrep).ThenByDescending(p => int.Parse(p.Key.Split(' ')[1])).Select(p => p.Key).FirstOrDefault(); //El último revision.

            if (setupName != null) // Hacemos click en una URL con el nombre del setup en concreto.
            {
                LastSetupName = setupName;
            }
            else if (mainWindow.Title.Contains("Pridedor") && App.UserRole == "Doctor") // venimos de un link de actualizar alineadores, y el doctor tiene que poder ver la revisión de trabajo.
            {
                // Uses the same ranking but skips revisions whose alias contains "trabajo" in any
                // letter case. If every revision is skipped, the choice from the first ranking
                // stays.
                string trabajoSetupName = CloudRevisions.OrderByDescending(p => !p.Value.IsSetupPrep).ThenByDescending(p => int.Parse(p.Key.Split(' ')[1])).Where(p => p.Value.Alias == null || !p.Value.Alias.ToLower().Contains("trabajo")).Select(p => p.Key).FirstOrDefault(); //El último revision que no es work revision.
                if (trabajoSetupName != null)
                {
                    LastSetupName = trabajoSetupName;
                }
            }

            if (CloudRevisions[LastSetupName].CaseType == "IDB")
            {
                mainWindow.AutoRepeatBn.IsChecked = false;
                SplitSections(10);
            }
            else if (CloudRevisions[LastSetupName].CaseType == "Aligner")
            {
                // Aligner cases start with only two section ticks, at 0 and 100.
                mainWindow.SectionsSlider.Ticks = new System.Windows.Media.DoubleCollection();
                AddSection(0, false);
                AddSection(100, false);
                mainWindow.ViewPort1.ShowWire.IsChecked = false;
                mainWindow.Aligner = true;
            }

            // The previous revision is cleared before the load, so its wires and visuals are not
            // mixed into the new one.
            CleanLoadedCloudRevision();
            LoadCloudRevisionForSetup(LastSetupName, true);
            ShowBracketControls();

            // This replaces the ticks set above with ten split sections, including the two aligner
            // ticks.
            if (!mainWindow.MoreThanTwoAligners)
            {
                mainWindow.SectionsSlider.Ticks = new System.Windows.Media.DoubleCollection();
                SplitSections(10);
            }

            mainWindow.ShowHideAlignerControls();

            if (mainWindow.SectionsSlider.Ticks.Count() > 1)
            {
                mainWindow.StatusPanel.Visibility = Visibility.Visible;
            }

            // Aligner mode shows the section panel even with fewer than two ticks.
            if (mainWindow.SectionsSlider.Ticks.Count() >= 2 || mainWindow.Aligner)
            {
                mainWindow.SectionPanel.Visibility = Visibility.Visible;
            }

            if (CloudRevisions.Count > 1)
            {
                mainWindow.SetupRevisionLabel.Visibility = Visibility.Visible;
                mainWindow.SelectedVersionTB.Visibility = Visibility.Visible;
                mainWindow.VersionSlider.Visibility = Visibility.Visible;
            }

            // Ticks come from the number in each key, sorted ascending. With keys "Setup 1" and
            // "Setup 3", the ticks are 1 and 3, and the slider and CurrVersion start at 3.
            mainWindow.VersionSlider.Ticks = new System.Windows.Media.DoubleCollection(CloudRevisions.Select(p => double.Parse(p.Key.Split(' ')[1])).OrderBy(p => p));
            mainWindow.VersionSlider.Value = mainWindow.VersionSlider.Ticks.Max();
            mainWindow.VersionSlider.Minimum = mainWindow.VersionSlider.Ticks.Min();
            mainWindow.VersionSlider.Maximum = mainWindow.VersionSlider.Ticks.Max();
            mainWindow.CurrVersion = (int)mainWindow.VersionSlider.Ticks.Max();

            // Chooses whether the view opens at step 0 or at the last section tick.
            if (mainWindow._portalConfig.PreTreatmentDisplay)
            {
                MoveTo(0);
            }
            else
            {
                MoveTo((int)mainWindow.SectionsSlider.Ticks.Max());
            }

            DownloadingStatus = mainWindow.FindResource("Ready").ToString();
            mainWindow.StatusTb.Text = DownloadingStatus;
            UpdateRevisionsUI(LastSetupName);
        }

        public void CleanLoadedCloudRevision()
        {
            RemoveWires(Arches.Lower);
            RemoveWires(Arches.Upper);

            // Each loop runs over a ToList copy, so it keeps working even if the call changes the
            // source collection.
            foreach (ICloudSaveable visual in AllVisuals.OfType<ICloudSaveable>().ToList())
            {
                visual.RemoveCloudRevision();
            }

            foreach (PonticVsiVisual i in VsiList.OfType<PonticVsiVisual>().ToList())
            {
                i.Dispose();
            }
            foreach (StripperIndicatorVsiVisual i in VsiList.OfType<StripperIndicatorVsiVisual>().ToList())
            {
                i.Dispose();
            }
            foreach (PenetrationIndicatorVsiVisual i in VsiList.OfType<PenetrationIndicatorVsiVisual>().ToList())
            {
                i.Dispose();
            }
            // Resets the per-tooth state held by the old revision, giving each tooth a new empty
            // delay-step list.
            foreach (ToothGalronexVisual3D tooth in AllVisuals.OfType<ToothGalronexVisual3D>().ToList())
            {
                tooth.MesialPenetrationIndicator = null;
                tooth.CleanVisualTag();
                tooth.DelaySteps = new List<DelayStep>();
            }
            CloudStrippers.Clear();
        }
    }
}
