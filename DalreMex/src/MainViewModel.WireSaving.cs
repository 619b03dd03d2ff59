/*
 * Saves the wire shapes in the scene, either to local files or to a remote service, and sets up
 * the base display. SaveWireData shows a status and pauses briefly. It then either writes each
 * arch through SaveWire, or builds one record per wire visual, merges it into the setup history
 * already loaded in WireData, and posts the result as JSON. GetAllPointsAsync shows the base
 * checkbox only when bases exist, and draws the bases only when calculated points exist too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GarroTor;
using TorviLio;
using DalreMex.Modeling;
using DalreMex.Tools;
using GarroLix;
using GarroLix.Models;
using GarroLix.Tools;
using Newtonsoft.Json;
using MessageBox = System.Windows.Forms.MessageBox;


namespace DalreMex
{
    public partial class MainViewModel : Observable
    {
        public async Task<bool> SaveWireData(bool toFile = false, bool showSuccessMessage = true)
        {
            DownloadingStatus = "Saving Wires...";

            mainWindow.StatusTb.Text = DownloadingStatus;

            // Sleeping on a pool thread keeps the UI thread free, so the status text can render
            // before the save starts.
            await TaskEx.Run(() => Thread.Sleep(500));

            if (toFile)
            {
                // The file path returns true without checking the outcome, and it builds no setup
                // history.
                SaveWire(Arches.Lower);
                SaveWire(Arches.Upper);

                return true;
            }

            var httpClient = new ArcadApiHttpClient(Properties.Settings.Default.ArcadApiBaseAddress);

            var wireDatas = new DynamicObject<List<WireData>>
            {
                tablename = "WirePoints",
                uniqueid = mainWindow.caseid.ToString(),
                data = new List<WireData>()
            };

            // The name is fetched once so that every arch stores its new setup under the same key.
            var setupName = GetNewSetupName();

            // Each wire visual yields one record named "WirePoints" plus its arch. Manipulator
            // positions come from OriginalTransformCenter, and the save time is in UTC.
            foreach (var item in AllVisuals.OfType<WireArcadVisual3D>().Select(item =>
                                                        new WireData
                                                        {
                                                            Name = "WirePoints" + item.ParentTheModel.Arch,
                                                            WireDataValues = new ArchWireData
                                                            {
                                                                LeftManipulators = item.LeftManipulators.Select(p => p.OriginalTransformCenter),
                                                                RightManipulators = item.RightManipulators.Select(p => p.OriginalTransformCenter),
                                                                PlaneTransform = item.Plane.Transform.Value,
                                                                SavedDate = DateTime.UtcNow,
                                                                UserName = App.UserId
                                                            },
                                                            SetupList = new Dictionary<string, ArchWireData>()
                                                        }))
            {
                wireDatas.data.Add(item);
            }

            // Preserve Fixed setups
            if (WireData != null)
            {
                foreach (var wire in wireDatas.data)
                {
                    // Records are matched by name, so an arch's earlier history is reused and the
                    // new setup is added to that same dictionary.
                    WireData stu = WireData.FirstOrDefault(p => p.Name == wire.Name);
                    if (stu != null)
                    {
                        wire.SetupList = stu.SetupList;

                        // Older records have no setup list, so their single stored shape becomes
                        // "Setup 1". That entry carries no date or user.
                        if (wire.SetupList == null)
                        {
                            // For backward compatibility
                            wire.SetupList = new Dictionary<string, ArchWireData>();
                            wire.SetupList["Setup 1"] = new ArchWireData { LeftManipulators = stu.WireDataValues.LeftManipulators, PlaneTransform = stu.WireDataValues.PlaneTransform, RightManipulators = stu.WireDataValues.RightManipulators };
                        }
                    }

                    // If a setup with this name already exists, it is overwritten rather than
                    // duplicated.
                    wire.SetupList[setupName] = wire.WireDataValues;
                }
            }
            else
            {
                foreach (var wire in wireDatas.data)
                {
                    wire.SetupList[setupName] = wire.WireDataValues;
                }
            }

            // Encoding.Unicode sends the body as UTF-16.
            var post = new StringContent(JsonConvert.SerializeObject(wireDatas), Encoding.Unicode, "application/json");

            try
            {
                var result = await httpClient.PostAsync("/api/BigData/DynamicBigData", post);

                // A non-success status throws here, so it reaches the catch below, shows its
                // message and returns false.
                result.EnsureSuccessStatusCode();

                if (showSuccessMessage)
                {
                    MessageBox.Show("Finished Saving");
                }


                return true;
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        public async Task GetAllPointsAsync()
        {
            if (HasBases())
            {
                mainWindow.control.ShowBaseCb.Visibility = Visibility.Visible;

                // When bases exist but no points are calculated, the checkbox is visible but
                // nothing is drawn yet.
                if (HasCalculatedPoints())
                {
                    await mainWindow.control.ShowBase();
                }
            }
            else
            {
                mainWindow.control.ShowBaseCb.Visibility = Visibility.Hidden;
            }
        }
    }
}
