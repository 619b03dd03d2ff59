/*
 * Uploads files to the cloud "viewer" location through cloudHelper, with variants that differ in
 * whether they wait, log, or then remove cloud models for the current case and delete temporary
 * files. SendToCloudAsync2 does that follow-up only when the upload reports success, while
 * SendToCloud does it right after its upload call. Two handlers bound to a cloud revision entry
 * save that revision under its setup name, labelled by its alias or, if there is none, by the
 * setup name. The last method refreshes mesial/distal values for the selected tooth and shows each
 * penetration indicator.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalreMex.Modeling;
using DalreMex.Aligners;
using DalreMex.Anchors;
using DalreMex.Modeling.Interproximal;
using DalreMex.Libraries;
using DalreMex.Splines;
using GarroLix.Tools;
using GarroLix.Modeling;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using GarroLix.Helpers;
using ObbeMex.Modeling.Voronoi;
using System.Collections.Concurrent;
using TorviLio;
using System.ComponentModel;
using DalreMex.Controllers;

namespace DalreMex
{
	using ObbeMex.Modeling.VisualMesh;

    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        // Private methods
        private async Task SendToCloudAsync2(string path)
        {
            bool result = await cloudHelper.UploadFileToCloud2(path, "viewer");
            if (result)
            {
                // The case id is passed in lowercase together with a fixed list of file names for
                // this case.
                cloudHelper.RemoveAllModelsFromCloud(mainWindow.caseid.ToString().ToLower(), "viewer", new List<string> { "1 A U 0.alb", "1 G U 0.json", "1 G L 0.json", "1 P U 0.3dxml", "1 P L 0.3dxml", "1 P U 0.stl", "1 P L 0.stl" });
                DeleteAllTemp();
            }
        }

        // Private methods
        private async Task SendToCloudAsync(string path)
        {
            bool result = await cloudHelper.UploadFileToCloud2(path, "viewer");
            if (result) _logger.Log("Uploading ");
        }

        // Private methods
        private void SendToCloud(string path)
        {
            cloudHelper.UploadFileToCloud(path, "viewer", true);
            cloudHelper.RemoveAllModelsFromCloud(mainWindow.caseid.ToString().ToLower(), "viewer", new List<string> { "1 A U 0.alb" });
            DeleteAllTemp();
        }

        // Private methods
        private async void Save_selector_saveinfile(KeyValuePair<string, CloudRevision> item, object s, RoutedEventArgs ea)
        {
            // The alias falls back to the setup name when it is null; this call passes two
            // trailing flags that the check handler below leaves out.
            await mainWindow.SaveRevision(item.Value.SetupName, null, item.Value.Alias ?? item.Value.SetupName, false,
                true);
        }
        // Private methods
        private async void Save_selector_check(KeyValuePair<string, CloudRevision> item, object s, RoutedEventArgs ea)
        {
            await mainWindow.SaveRevision(item.Value.SetupName, null, item.Value.Alias ?? item.Value.SetupName);
        }

        // Private methods
        private async Task SendToCloudTask(string path)
        {
            await cloudHelper.UploadFileToCloud2(path, "viewer");
        }

        // Private methods
        private async void ShowPenetrationIndicators()
        {
            if (mainWindow.ViewPort1.SelectedTooth != null)
            {
                mainWindow.NewUpdateDistalMesialValues(mainWindow.ViewPort1.SelectedTooth, ModelStatus.Section);
            }

            // The indicators are copied into a list before the loop, so Show runs over a fixed
            // snapshot of VsiList.
            foreach (PenetrationIndicatorVsiVisual indicator in VsiList.OfType<PenetrationIndicatorVsiVisual>().ToList())
            {
                indicator.Show();
            }
        }
    }
}
