/*
 * Wraps Azure blob storage for one case. DownloadBlobs runs on a background task. It builds a
 * FileList of TheModel entries from the container's root-level blobs and raises
 * CloudBlobListDownloaded. It then downloads each blob into a local temp folder and raises
 * CloudBlockBlobDownloaded once per file. Both events run through the application dispatcher. The
 * upload methods write "folder/filename" blobs into the container named by the window's case id,
 * creating the container when absent. Errors are logged rather than thrown, and UploadFileToCloud2
 * reports success as a bool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DalreMex.Modeling;
using GarroLix.Tools;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using TorviLio;

namespace DalreMex
{
    /// <summary>
    /// The case's blob container (named by the case id) on the storage account: lists and downloads the
    /// model blobs into %TEMP%\AViewer\&lt;case&gt;, uploads the viewer and documentation files.
    /// </summary>
    public class CloudHelper
    {
        private readonly GalronexLog _logger = GalronexLog.Instance;
        private readonly MainWindow _mainWindow;

        public event Action<TheModel> CloudBlockBlobDownloaded;
        public event Action<FileList> CloudBlobListDownloaded;

        public CloudBlobClient Client { get; }

        public CloudHelper(string connectionString, MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            Client = CloudStorageAccount.Parse(connectionString).CreateCloudBlobClient();
        }

        /// <summary>
        /// Lower-cased because blob container names only allow lower-case letters.
        /// </summary>
        private string ContainerName => _mainWindow.caseid.ToString().ToLower();

        private static string LocalFolder(string containerName) =>
            Path.Combine(Tools.Tools.PathTemp, containerName);

        /// <summary>
        /// Lists the models of the container (the blobs of its root), raises the list event, then downloads
        /// them in download order, raising the blob event as each one is on disk.
        /// </summary>
        public void DownloadBlobs(string containerName)
        {
            Task.Run(() =>
            {
                try
                {
                    var container = Client.GetContainerReference(containerName);
                    var list = new FileList();
                    // The flat listing returns blobs at every depth. Keeping only names without
                    // "/" limits the models to the container root, so files uploaded into folders
                    // are not listed.
                    foreach (var blob in container.ListBlobs(null, true).OfType<CloudBlockBlob>()
                                 .Where(b => !b.Name.Contains("/")))
                    {
                        // Loads the blob's metadata and properties before they are copied into the
                        // model.
                        blob.FetchAttributes();
                        var name = Path.GetFileNameWithoutExtension(blob.Name);
                        // Names containing "pre" in any case, such as "PreTreatment", get
                        // DownloadOrder 0 and are downloaded before all others, which get 1.
                        list.Models.Add(new TheModel
                        {
                            Name = name,
                            Blob = blob,
                            URI = blob.Uri,
                            Metadata = blob.Metadata,
                            ModifiedDate = blob.Properties.LastModified,
                            Path = Path.Combine(LocalFolder(containerName), blob.Name),
                            DownloadOrder = name.ToLower().Contains("pre") ? 0 : 1,
                            Version = VersionOf(blob.Name)
                        });
                    }
                    // The whole list is announced before any download starts. Dispatcher.Invoke
                    // blocks this task until the handlers return.
                    Dispatch(() => CloudBlobListDownloaded?.Invoke(list));

                    Directory.CreateDirectory(LocalFolder(containerName));
                    // OrderBy is stable, so models with equal order keep their listing order.
                    foreach (var model in list.Models.OrderBy(m => m.DownloadOrder).ToList())
                    {
                        // FileMode.Create overwrites any copy left from an earlier download.
                        model.Blob.DownloadToFile(model.Path, FileMode.Create);
                        Dispatch(() => CloudBlockBlobDownloaded?.Invoke(model));
                    }
                }
                catch (Exception ex)
                {
                    // A failure stops the remaining downloads. Events already raised stand, and
                    // the error is only logged.
                    _logger.LogException("CloudHelper => DownloadBlobs", ex);
                }
            });
        }

        /// <summary>
        /// Uploads a file into a folder of the case container; with overwrite false an existing blob is kept.
        /// </summary>
        public void UploadFileToCloud(string path, string folder, bool overwrite)
        {
            try
            {
                var container = Client.GetContainerReference(ContainerName);
                container.CreateIfNotExists();
                var blob = container.GetBlockBlobReference(folder + "/" + Path.GetFileName(path));
                // With overwrite false and an existing blob, the method returns without uploading.
                // The existence check and the upload are separate calls.
                if (!overwrite && blob.Exists())
                    return;
                blob.UploadFromFile(path);
            }
            catch (Exception ex)
            {
                _logger.LogException("CloudHelper => UploadFileToCloud", ex);
            }
        }

        /// <summary>
        /// Always overwrites. Returns false after logging any exception.
        /// </summary>
        public async Task<bool> UploadFileToCloud2(string path, string folder)
        {
            try
            {
                var container = Client.GetContainerReference(ContainerName);
                await container.CreateIfNotExistsAsync();
                var blob = container.GetBlockBlobReference(folder + "/" + Path.GetFileName(path));
                await blob.UploadFromFileAsync(path);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogException("CloudHelper => UploadFileToCloud2", ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes the named files from a folder of the container.
        /// </summary>
        public void RemoveAllModelsFromCloud(string containerName, string folder, List<string> fileNames)
        {
            // The first failing delete stops the rest of the names. Names that are not found cause
            // no error.
            try
            {
                var container = Client.GetContainerReference(containerName);
                foreach (var name in fileNames)
                    container.GetBlockBlobReference(folder + "/" + name).DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots);
            }
            catch (Exception ex)
            {
                _logger.LogException("CloudHelper => RemoveAllModelsFromCloud", ex);
            }
        }

        /// <summary>
        /// The version a model file name carries ("1 G U 0.ver3.arc" is version 3); 1 without one.
        /// </summary>
        private static int VersionOf(string blobName)
        {
            // Only the first ".ver" counts. "a.ver.arc" has no digits after it, so TryParse fails
            // and the version is 1.
            var index = blobName.IndexOf(".ver", StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                return 1;
            var digits = new string(blobName.Skip(index + 4).TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out var version) ? version : 1;
        }

        private static void Dispatch(Action action)
        {
            // Without a WPF application the action runs inline on the calling thread; otherwise
            // Invoke runs it synchronously on the UI thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                action();
            else
                dispatcher.Invoke(action);
        }
    }
}
