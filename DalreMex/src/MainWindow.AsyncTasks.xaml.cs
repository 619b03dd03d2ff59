/*
 * Partial window logic for async UI work. It refreshes the base display, tracks a multi-file
 * download until every file is released, checks an update list and hands off to an external
 * updater, posts status changes to remote APIs, and sends chat text to a prediction endpoint.
 * Several of these run as async void entry points, so callers do not wait on them. The download
 * path shares FilesToDownload and TotalBites with code elsewhere in the class.
 */
namespace DalreMex
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Threading;
    using GarroTor;
    using GarroLix;
    using GarroLix.Modeling;
    using TorviLio;
    using DalreMex.Helpers;
    using Newtonsoft.Json;
    using Accord.Video.FFMPEG;
    using MessageBox = System.Windows.Forms.MessageBox;
    using System.Windows.Shell;
    using System.Windows.Media.Media3D;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {   

        /// <summary>
        /// Async void wrapper so ShowGums can be fired without awaiting. Failures from ShowBase are
        /// already caught inside ShowGums.
        /// </summary>
        private async void RefreshGums()
        {
            await ShowGums();
        }

        private async Task ShowGums()
        {
            try
            {
                await control.ShowBase();
            }
            catch (Exception ex)
            {
                _logger.LogException("MainWindows => ShowGums", ex);
            }
           

           // These two boxes are unchecked after the try block, so they reset whether or not
           // ShowBase threw.
           control.ShowIPRCb.IsChecked = false;
           control.ShowPenetrationCb.IsChecked = false;
        }

        private async void SendSmartChatMessage()
        {
            await SendToLuis();
        }

        /// <summary>
        /// Sums the downloaded bytes of every file and compares the total with TotalBites. The
        /// bar's Maximum is in bytes, so ProgressBarValue is a byte count, not a percentage.
        /// </summary>
        private async void Progress()
        {
            this.LoadingBar.Visibility = Visibility.Visible;
            this.LoadingBar.IsIndeterminate = false;
            this.LoadingBar.Maximum = TotalBites;

            long bytesDownloaded = FilesToDownload.Sum(p => p.DownloadedBites);
            // Integer arithmetic truncates the percentage, which is only logged: 250 of 1000 bytes
            // gives 25, and 999 of 1000 gives 99.
            long percent = (bytesDownloaded * 100 / TotalBites);
            TorviLio.GalronexLog.Instance.Log(string.Format("Download Percentage= {0}", percent), LoggingLevel.DEBUG,false);

            MainViewModel.ProgressBarValue = bytesDownloaded;

            if (bytesDownloaded >= TotalBites)
            {
                FileAccessWatcher.FileFinishedCopying += FileAccessWatcher_FileFinishedCopying;

                // Once all bytes are counted, the bar becomes indeterminate while the watcher
                // waits for each temp file to become accessible.
                this.LoadingBar.Visibility = Visibility.Visible;
                this.LoadingBar.IsIndeterminate = true;

                foreach( var file in FilesToDownload)
                {
                    FileAccessWatcher.RegisterWaitForFileAccess(file.LocalTempFile);
                }

                //WAIT FOR EACH FILE TO DOWNLOAD                        
                await WaitForAllFilesToDownload();
                //ALL FILES DOWNLOADED
                FinishedDownloadingFiles();
            }
        }

        /// <summary>
        /// Takes an object so it can serve as a callback; the state is cast to RegistryData. It
        /// returns early when either the current version or the updater command is missing.
        /// </summary>
        private static async void DoCheckForUpdate(object rd)
        {
            var currentVersion = GetCurrentVersion();
            var updateCommand = GetUpdaterCommand();

            if (currentVersion == null || updateCommand == null)
                return;

            var registryData = rd as RegistryData;

            var webClient = new WebClient();
            using (var reader = new StreamReader(webClient.OpenRead(DalreMex.Properties.Settings.Default.UpdatesURL)))
            {

                string line = null;
                // Each row is trimmed, which also drops a trailing '\r' from CRLF text.
                string[] array = reader.ReadToEnd().Split('\n');

                foreach (var item in array)
                {
                    var updateRow = item.Trim();
                   

                    // Only the first row starting with "<currentVersion>=" is acted on. For a
                    // current version of "1.2", the row "1.2=abc" matches, and versionUrl becomes
                    // "abc".
                    if (!updateRow.StartsWith(currentVersion + "="))
                        continue;

                    line = updateRow;
                    var versionUrl = line.Remove(0, line.IndexOf('=') + 1);

                    // A value of one character or less does not count as an update. The loop then
                    // breaks, and the case entry is deleted below.
                    if (versionUrl != null && versionUrl.Length > 1)
                    {
                        // The case is cached before the updater starts, because the process exits
                        // right after.
                        WriteCaseIDToCache(registryData.CaseId, registryData.PatientName);

                        Process.Start(updateCommand, "/update");
                        Environment.Exit(0);
                        return;
                    }
                    
                    break;
                }


                // Reached when no row matches or the matched value is too short.
                DeleteCaseIDFromCache(registryData.CaseId, registryData.PatientName);
            }
        }

        private async void LiveReloadTimer_Tick()
        {
         

            // Each call creates a new enabled timer that raises LiveReloadTick every five seconds.
            LiveReloadTimer = new DispatcherTimer { IsEnabled = true, Interval = new TimeSpan(0, 0, 5) };
            LiveReloadTimer.Tick += LiveReloadTick;

            LiveReloadText.Visibility = Visibility.Visible;
                CaseProgress.Visibility = Visibility.Visible;

            FrontView(ViewPort1);
        }

        internal async Task<bool> UpdateValritixStoreStatus(ValritixApiRequest valritixApiRequest)
        {
            var apiNotifier = new ApiNotifier();

            _logger.Log(
                string.Format("Updating Valritix store status of order {0} to {1}",
                valritixApiRequest.CaseId,  valritixApiRequest.ValritixStoreStatus));
            // ConfigureAwait(false) lets the continuation run off the UI context. The API's bool
            // result is returned unchanged.
            return await apiNotifier.NotifyValriTixApi(valritixApiRequest).ConfigureAwait(false);

        }

        internal async Task<bool> UpdateQueueMessageAsync(QueueMessageRequest queueMessage)
        {
            // The log names the order when OrderNumber is positive and the print job otherwise.
            // With OrderNumber 0 and PrintJobNumber 17, it logs "print job 17".
            _logger.Log("Updating status of  " +
                (queueMessage.OrderNumber > 0 ? "order " + queueMessage.OrderNumber : "print job " + queueMessage.PrintJobNumber) +
                " to " + queueMessage.Status);

            // The path is appended directly, so the configured base URL must end with '/'.
            string url = DalreMex.Properties.Settings.Default.QueueMessagesUrl + "api/message/update";
            string jsonObject = JsonConvert.SerializeObject(queueMessage);

            var postTask = new ApiNotifier().ApiPostRequest(new ApiRequest() { Url = url, JsonObject = jsonObject });
            // Wait blocks the calling thread until the POST finishes.
            postTask.Wait();
            return postTask.Result;
        }

        private async void ToggleVideoExport()
        {
            if (VideoExporter == null)
                return;

            try
            {
                // Both branches flip exportVideo and set the icon to the new state. Any exception
                // here is discarded.
                if (exportVideo)
                {
                    exportVideo = !exportVideo;
                    SetRecordingIcon(exportVideo);
                }
                else
                {
                    exportVideo = !exportVideo;
                    SetRecordingIcon(exportVideo);
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task<bool> CheckFilesAsync()
        {
            // Runs the synchronous AreAllFilesCompleted check through TaskEx.Run and awaits its
            // bool.
            return await TaskEx.Run(new Func<bool>(AreAllFilesCompleted));
        }

        private async Task SendToLuis()
        {
            string text = SmartChatTb.Text;

            TextBox tbAll = SmartChatTbAll;
            // tbAll refers to SmartChatTbAll, so both assignments write the same transcript text.
            SmartChatTbAll.Text = tbAll.Text = tbAll.Text + "\r\nUser: " + text;

            // make call to luis service
            GalronexApiHttpClient httpClient = new GalronexApiHttpClient(DalreMex.Properties.Settings.Default.GalronexApiBaseAddress);

            var response = await httpClient.GetAsync(string.Format("/api/BigData/luis?text={0}", text));

            try
            {
                // A non-success status, an unreadable body or a failed deserialization all end up
                // in the empty catch. In each of those cases no action runs.
                response.EnsureSuccessStatusCode();

                var responseString = await response.Content.ReadAsStringAsync();

                var actions = JsonConvert.DeserializeObject<List<GarroLix.Modeling.SmileStudioActions>>(responseString);

                // Returned actions are handled one by one, in response order.
                foreach (var action in actions)
                {
                    ProcessSmartChatPrediction(action);
                }
            }
            catch (Exception)
            {
            }
            // Clears the input whenever the request itself returned, including after a swallowed
            // failure.
            SmartChatTb.Text = "";
        }

    }
}
