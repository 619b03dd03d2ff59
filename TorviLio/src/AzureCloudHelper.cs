/*
 * Downloads a case's Azure blob container, or one virtual folder of it, into a fresh temp
 * directory and unpacks the zip files found there. DownloadFromContainerFolder sets
 * DownloadedPath, wipes and recreates the target, downloads each block blob whose name stays
 * inside it, then calls ExtractStlFiles on that directory. IsWithinFolder is the shared guard that
 * keeps both blob names and zip entry names from writing outside the target directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zip;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;


namespace TorviLio
{
    public class AzureCloudHelper
    {
        /// <summary>
        /// Cloud Main Folder
        /// </summary>
        private const string GalronexTempFolderName = "AViewer";
        private readonly CloudBlobClient _client;
        /// <summary>
        /// Set before any download starts, so it names the target folder even if a later step
        /// throws.
        /// </summary>
        public string DownloadedPath { get; internal set; }
        private readonly GalronexLog _logger= GalronexLog.Instance;

       
        public AzureCloudHelper(string constring)
        {
            var account = CloudStorageAccount.Parse(constring);
            _client = account.CreateCloudBlobClient();
        }
        public async Task<bool> DownloadFromContainerFolder(int caseId, string folder)
        {
            // For case 12 and folder "scans" the target is <temp>/AViewer/12/scans; without a
            // folder it is <temp>/AViewer/12.
            var path = Path.Combine(Path.GetTempPath(), GalronexTempFolderName, caseId.ToString());
            if (!string.IsNullOrEmpty(folder))
            {
                path = Path.Combine(path, folder);
            }
            DownloadedPath = path;
            //Delete Existing files
            if (Directory.Exists(path)) Directory.Delete(path, true);

            Directory.CreateDirectory(path);

            // Each case has its own container named by the case id; both listings are flat, so
            // blobs in nested virtual folders are included.
            var container = _client.GetContainerReference(caseId.ToString());
            var blobs = string.IsNullOrWhiteSpace(folder) ? container.ListBlobs(null, true) : container.GetDirectoryReference(folder).ListBlobs(true);
            foreach (var blob in blobs)
            {
                if (blob is CloudBlockBlob cblob)
                {
                    var name = cblob.Name;
                    _logger.Log("Downloading " + name);
                    if (!string.IsNullOrWhiteSpace(folder))
                    {
                        // Drops the folder prefix and surrounding separators: with folder "scans",
                        // blob "scans/a.zip" becomes "a.zip".
                        name = name.Remove(0, folder.Length);
                        name = name.Trim('\\').Trim('/');
                    }

                    var filePath = Path.Combine(path, name ?? "");
                    // Names that resolve outside the target, for example through "..", are logged
                    // and skipped rather than downloaded.
                    if (!IsWithinFolder(path, filePath))
                    {
                        _logger.Log("Skipping " + cblob.Name, LoggingLevel.WARNING);
                        continue;
                    }
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    await cblob.DownloadToFileAsync(filePath, FileMode.Create).ConfigureAwait(false);

                }

            }

            _logger.Log("Decompresing Zip Files");
            ExtractStlFiles(path);
            // Returns true once all steps finish; errors from listing, downloading or extracting
            // propagate to the caller.
            return true;
        }

        private static bool IsWithinFolder(string folder, string path)
        {
            // Appending a separator to the root keeps a sibling such as .../12345 from matching
            // root .../123; the comparison ignores case, and the root path itself does not count
            // as inside.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void ExtractStlFiles(string folder)
        {

            //Unzip Zip files into each Job folder
            var files = Directory.EnumerateFiles(folder).ToList();
            foreach (var file in files)
            {
                _logger.Log("Unziping " + file);
                var extension = Path.GetExtension(file);

                // Any extension ending in lowercase "zip" qualifies, so ".ZIP" is skipped.
                if (string.IsNullOrEmpty(extension) || !extension.EndsWith("zip"))
                {
                    continue;
                }



                var fileName = Path.GetFileNameWithoutExtension(file);
                if (string.IsNullOrEmpty(fileName))
                {
                    continue;
                }


                var zf = ZipFile.Read(file);
                var oneFile = zf.EntryFileNames.FirstOrDefault();
                if (oneFile != null)
                {
                    foreach (var entry in zf.Entries.ToList())
                    {
                        if (!IsWithinFolder(folder, Path.Combine(folder, entry.FileName)))
                        {
                            _logger.Log("Skipping zip entry " + entry.FileName, LoggingLevel.WARNING);
                            continue;
                        }
                        // Entries are extracted relative to the folder itself, not into a
                        // subfolder named after the zip.
                        entry.Extract(folder);
                    }
                    zf.Dispose();
                }
                else
                {
                    zf.Dispose();
                }
            }
            _logger.Log("Cleaning Zip files");
            //Delete created zip files
            foreach (var file in files)
            {
                var extension = Path.GetExtension(file);
                if (!string.IsNullOrEmpty(extension) && extension.Contains("zip"))
                {

                    var deleted = false;
                    // Retries every 200 ms until the delete succeeds, for example while another
                    // process still holds the file open.
                    while (!deleted)
                    {
                        try
                        {
                            File.Delete(file);
                            deleted = true;
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(200);
                            continue;
                        }
                    }


                }
            }
        }
    }
}
