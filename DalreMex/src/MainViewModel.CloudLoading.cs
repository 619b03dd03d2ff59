/*
 * Loads a case's mesh files into 3D visuals, fetches setup revisions and bracket positions from
 * web APIs, and reads older case files. Both model loaders build one mesh per file, attach its
 * child visuals through LoadChilds, and yield the file's parent model. Only after the last file
 * has been yielded do they run two update-and-show passes over every collected visual.
 * LoadFromCloudAsync parses the last active revision into the revision dictionaries and then calls
 * OpenActiveRevision. That call picks the setup and resets the undo history. If parsing or opening
 * fails, the failure is reported and the process exits.
 */
using Galronex.Geometry;
using DalreMex.ALB;
using DalreMex.Modeling;
using DalreMex.Preset;
using GarroTor;
using HelixToolkit.Wpf;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    /// <summary>
    /// View model for the current designs.
    /// </summary>
    public partial class MainViewModel : Observable
    {
        /// <summary>
        /// Lazily yields each file's parent model as it is built; the mesh and its visuals are
        /// created and updated on the UI dispatcher, so the caller may enumerate from any thread.
        /// </summary>
        public static IEnumerable<TheModel> LoadAlbModelsOnUiThread(MainWindow mainWindow, GalronexViewPort viewPort, GalronexCase alb)
        {
            // Collects the child visuals of every file, so each item's UpdateMyObject in the final
            // passes sees the full list.
            var visuals = new List<GalronexVisual3D>();
            foreach (var file in alb.Files)
            {
                // Dispatcher.Invoke is synchronous, so the file's visuals exist and ALBFile is set
                // before its model is yielded.
                mainWindow.Dispatcher.Invoke(new Action(() =>
                {
                    var visual = new Model3DGroup();
                    var model = new GeometryModel3D(new MeshGeometry3D
                    {
                        Positions = file.Geometry.Positions,
                        TriangleIndices = file.Geometry.Triangles,
                        TextureCoordinates = file.Geometry.TextureCoordinates ?? new PointCollection()
                    }, Materials.ToothNormal);
                    visual.Children.Add(model);

                    List<GalronexVisual3D> childs = file.ParentTheModel.Models.LoadChilds(visual, file.ParentTheModel, viewPort, file.Index);
                    file.ParentTheModel.ALBFile = file;
                    visuals.AddRange(childs);
                }));

                // Yielding here makes loading lazy: nothing for the next file is built until the
                // caller asks for it.
                yield return file.ParentTheModel;
            }

            // Runs only if the caller enumerates to the end. A caller that stops early leaves the
            // collected visuals never updated or shown.
            mainWindow.Dispatcher.Invoke(new Action(() =>
            {
                // The second loop starts only after every visual has had one UpdateMyObject call.
                // Each update in it therefore sees the others' state after the first pass.
                foreach (var item in visuals)
                {
                    item.UpdateMyObject(visuals);
                    item.Show();
                }
                foreach (var item in visuals)
                {
                    item.UpdateMyObject(visuals);
                    item.Show();
                }
            }));
        }

        /// <summary>
        /// Same steps as the dispatcher version, but the WPF mesh and visuals are created directly
        /// on the thread that enumerates.
        /// </summary>
        public static IEnumerable<TheModel> LoadAlbModels(GalronexCase alb, GalronexViewPort viewPort)
        {
            var visuals = new List<GalronexVisual3D>();
            foreach (var file in alb.Files)
            {
                var visual = new Model3DGroup();
                var model = new GeometryModel3D(new MeshGeometry3D
                {
                    Positions = file.Geometry.Positions,
                    TriangleIndices = file.Geometry.Triangles,
                    TextureCoordinates = file.Geometry.TextureCoordinates ?? new PointCollection()
                }, Materials.ToothNormal);
                visual.Children.Add(model);

                List<GalronexVisual3D> childs = file.ParentTheModel.Models.LoadChilds(visual, file.ParentTheModel, viewPort, file.Index);
                file.ParentTheModel.ALBFile = file;
                visuals.AddRange(childs);

                yield return file.ParentTheModel;
            }

            foreach (var item in visuals)
            {
                item.UpdateMyObject(visuals);
                item.Show();
            }
            foreach (var item in visuals)
            {
                item.UpdateMyObject(visuals);
                item.Show();
            }
        }

        /// <summary>
        /// Returns true once a revision is opened, with or without cloud data. On a parsing or
        /// opening failure the process exits with -1.
        /// </summary>
        public async Task<bool> LoadFromCloudAsync()
        {
            mainWindow.LoadingBar.IsIndeterminate = true;
            mainWindow.LoadingBar.Visibility = Visibility.Visible;

            DownloadingStatus = mainWindow.FindResource("LoadingRevisions").ToString();
            mainWindow.StatusTb.Text = DownloadingStatus;

            // Waits half a second on a background task rather than on the UI thread.
            await TaskEx.Run(() => { Thread.Sleep(500); });
            HttpResponseMessage response = null;
            try
            {
                var client = new GarroLix.Tools.PortalCoreHttpClient();
                response = await client.GetAsync($"/api/SetupRevision/FindLastActiveRevision?caseId={mainWindow.caseid}");

                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                // A network error or a non-success status leaves response null. The second block
                // then continues with no cloud revisions instead of failing.
                response = null;
            }

            try
            {
                IDictionary<string, CloudRevision> cloudRevisions = null;
                if (response != null)
                {
                    string jsonContent = await response.Content.ReadAsStringAsync();

                    // The parsed dictionary is kept both as CloudRevisions and as CoreRevisions,
                    // and the raw JSON is kept on the window.
                    IDictionary<string, CloudRevision> tempRevisions = ReadRevisions(jsonContent);
                    cloudRevisions = tempRevisions;

                    mainWindow.Revision = jsonContent;
                    CoreRevisions = tempRevisions;
                }

                // Null when the fetch failed.
                CloudRevisions = cloudRevisions;
                OpenActiveRevision();

                return true;
            }
            catch (Exception ex)
            {
                // In automatic mode the error is logged and an "exportfailed" queue message is
                // sent with print job number -1. Otherwise the user sees a message box. Either way
                // the process then exits.
                if (mainWindow.AutomaticProces)
                {
                    MainViewModel._logger.LogException("MainViewModel => LoadRevisionFromCloud", ex);
                    TorviLio.QueueMessageRequest messageRequest = new TorviLio.QueueMessageRequest
                    {
                        QueueName = "aligners",
                        ComputerName = System.Environment.MachineName,
                        OrderNumber = mainWindow.caseid,
                        PatientName = mainWindow.PatientName,
                        PrintJobNumber = -1,
                        Status = "exportfailed"
                    };

                    await mainWindow.UpdateQueueMessageAsync(messageRequest);
                }
                else
                {
                    MessageBox.Show(ex.Message);
                }
                System.Environment.Exit(-1);
            }
            return false;
        }


        /// <summary>
        /// Opens the setup App.ShowOnly names (else the default pick) once the setups are read, from the cloud or from a
        /// guest's profiles, and starts the undo history, the base controls and penetration with it.
        /// </summary>
        internal void OpenActiveRevision()
        {
            string revKey = null;
            if (App.ShowOnly != null)
            {
                // Matches App.ShowOnly against aliases first, then against keys, ignoring case.
                // For example, "Setup1" matches alias "setup1". With no match, FirstOrDefault
                // returns a default pair whose Key is null.
                revKey = CloudRevisions.Where(p => p.Value.Alias != null && p.Value.Alias.ToLower() == App.ShowOnly.ToLower()).FirstOrDefault().Key;
                if (revKey == null)
                    revKey = CloudRevisions.Where(p => p.Key.ToLower() == App.ShowOnly.ToLower()).FirstOrDefault().Key;
            }

            // revKey is null when App.ShowOnly is unset or matched nothing, which leaves the
            // choice to OpenRevision.
            OpenRevision(revKey);
            // The undo history restarts with a single active entry: a snapshot of the revision
            // just opened, marked as everything changed.
            ModelingRevisions = new LinkedList<UndoCloudRevision>();
            ModelingRevisions.AddLast(new UndoCloudRevision { Active = true, SeqMode = ModelingSeqMode.EVERYTHING_CHANGED, CloudRevision = GetCurrentRevision(null, block: true) });
            var show = ShowBaseControls();
            // Blocks the calling thread until ShowBaseControls completes.
            Task.WaitAll(show);

            //Enable penetration
            IsPenetrationActive = true;
        }

        public async Task<List<BracketPositionData>> LoadBracketPositionFromCloudAsync()
        {
            // Asks the BigData endpoint for the BracketPositions table row keyed by the case id.
            var GalronexApiBaseAddress = DalreMex.Properties.Settings.Default.GalronexApiBaseAddress;
            var client = new GarroTor.GalronexApiHttpClient(GalronexApiBaseAddress);
            // This call is outside the try blocks, so errors sending the request propagate to the
            // caller.
            var response = await client.GetAsync($"/api/BigData/DynamicBigData?tablename={"BracketPositions"}&uniqueid={mainWindow.caseid}");
            try
            {
                // A non-success status or JSON that fails to deserialize returns null and leaves
                // BracketPositions unchanged.
                response.EnsureSuccessStatusCode();
                string content = await response.Content.ReadAsStringAsync();
                try
                {
                    var temp = JsonConvert.DeserializeObject<List<BracketPositionData>>(content);
                    BracketPositions = temp;
                    return temp;
                }
                catch (Exception ex)
                {
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Reads an older case file as GalronexCase2 on a background task, streaming the JSON
        /// rather than loading the whole file as a string.
        /// </summary>
        public static async Task<GalronexCase2> DeserializeOldAlb(string path)
        {
            return await TaskEx.Run(() =>
            {
                // Disposing the reader and stream closes the file once deserialization finishes or
                // throws.
                using (StreamReader sr = new StreamReader(path))
                using (JsonReader reader = new JsonTextReader(sr))
                {
                    JsonSerializer se = new JsonSerializer();
                    return se.Deserialize<GalronexCase2>(reader);
                }
            });
        }
    }
}
