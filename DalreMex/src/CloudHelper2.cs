/*
 * Lists, downloads and unpacks a case's cloud files into a numbered temp folder. GetCloudFiles
 * asks the portal API for the container's listing. DownloadFile either reuses a cached archive
 * whose stored MD5 text matches the listing or streams the file from its Signature into a "Temp"
 * file, pushing progress onto the UI thread. UnZipTempFiles then extracts each file not yet
 * unzipped, renames every entry to ".ver1.arc" and writes the listed MD5 beside it, which is
 * exactly what DownloadFile's cache check reads on a later run. IsWithinFolder keeps names inside
 * their target folder, and WaitForFile retries opening a file that is still locked.
 */
using GarroLix.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TorviLio;
using Newtonsoft.Json;

namespace DalreMex
{
    public class CloudHelper2
    {
        private GalronexLog _logger = GalronexLog.Instance;

        public CloudHelper2(int containerName, MainWindow mainWindow)
        {
            ContainerName = containerName;
            MainWindow = mainWindow;
        }

        /// <summary>
        /// The int is used both as the API container name and as the temp subfolder name.
        /// </summary>
        public int ContainerName { get; }

        public MainWindow MainWindow { get; }
        public bool IsBusy { get; set; }

        public async Task<List<CloudData>> GetCloudFiles()
        {
            GalronexLog.Instance.Log("Listing Cloud Files", LoggingLevel.DEBUG);
            try
            {
                using (var client = new PortalCoreHttpClient())
                {
                    var url = $"/api/Verify/ListContainer?containerName={ContainerName}";
                    if (Properties.Settings.Default.Australia)
                    {
                        url = $"/api/Verify/ListContainer?containerName={ContainerName}&australia=true";
                    }

                    // Europe is checked after Australia, so when both settings are on, the europe
                    // URL replaces the australia one.
                    if (Properties.Settings.Default.Europe)
                    {
                        url = $"/api/Verify/ListContainer?containerName={ContainerName}&europe=true";
                    }

                    // ConfigureAwait(false) lets the rest run off the UI thread, and nothing after
                    // it touches the UI.
                    using (var response = await client.GetAsync(url).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        var responseBody = await response.Content.ReadAsStringAsync();
                        var list = JsonConvert.DeserializeObject<List<CloudData>>(responseBody);
                        GalronexLog.Instance.Log("Finished Listing Cloud Files", LoggingLevel.DEBUG);
                        return list;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, whether network, status code or JSON, returns null instead of
                // throwing, so callers must check for null.
                return null;
            }
        }
    
        public async Task<bool> DownloadFile(CloudData file)
        { 
            GalronexLog.Instance.Log("Downloading File: " + file.Name, LoggingLevel.DEBUG);
            // For container 42 this is the temp path followed by "AViewer\42\".
            var t = Path.GetTempPath() + "AViewer\\" + ContainerName + "\\";
            var tempS = t + file.Name + "Temp";
            // A name containing ".." segments or a rooted path would resolve outside the folder
            // and is refused before anything is created.
            if (!IsWithinFolder(t, tempS))
            {
                _logger.Log("Invalid case file name: " + file.Name, LoggingLevel.ERROR);
                return false;
            }
            if (!Directory.Exists(t))
            {
                Directory.CreateDirectory(t);
            }
            
            // Set before downloading so UnZipTempFiles later knows which file to open and delete.
            file.LocalTempFile = tempS;

            // For a file named "abc.zip", tempS ends in "abc.zipTemp", whose name without
            // extension is "abc". The check therefore looks for "abc.ver1.MD5" and "abc.ver1.arc".
            var md5TempFile = Path.Combine(t, Path.GetFileNameWithoutExtension(tempS) + ".ver1.MD5");
            var localTempFile = Path.Combine(t, Path.GetFileNameWithoutExtension(tempS) + ".ver1.arc");
            if (File.Exists(md5TempFile) && File.Exists(localTempFile))
            {
                var localTempMd5 = "";

                using (var nm = new StreamReader(md5TempFile))
                {
                    localTempMd5 = nm.ReadToEnd();
                }

                // An exact string comparison against the text UnZipTempFiles wrote, which has no
                // trailing newline.
                if (localTempMd5 == file.MD5)
                {
                    // Invoke runs on the UI thread and blocks until done. Marking the file as
                    // Unzipped makes UnZipTempFiles skip it.
                    MainWindow.Dispatcher.Invoke(
            () =>
            {
                file.DownloadedBites = file.Size;
                                file.Downloaded = true;
                                file.Unzipped = true;
                                MainWindow.UpdateDownloadProgress();
            });
                    return true;
                }
            }

            try
            {
                using (var downloader = new HttpClientDownloadWithProgress(file.Signature, tempS))
                {
                    downloader.ProgressChanged += (totalFileSize, totalBytesDownloaded, progressPercentage) =>
                    {
                        // Each progress event blocks the download thread until the UI thread has
                        // applied the update.
                        MainWindow.Dispatcher.Invoke(
                            () =>
                            {
                                file.DownloadedBites = totalBytesDownloaded;
                                MainWindow.UpdateDownloadProgress();
                            });
                        Console.WriteLine($"{progressPercentage}% ({totalBytesDownloaded}/{totalFileSize})");
                    };

                    // Awaited inside the using block so the downloader is not disposed before the
                    // download ends.
                    await downloader.StartDownload();
                }
            }
            catch (Exception e)
            {
                _logger.Log("Failed to download case files", LoggingLevel.ERROR);
                _logger.LogException("CloudHelper2 => DownloadFile", e);
                // The case never finishes downloading, so an automatic run ends here.
                if (MainWindow.AutomaticProces)
                    MainWindow.ReportToQueue("Failed to download case files");
                return false;
            }
            // On success Unzipped stays false, so UnZipTempFiles will process this file.
            return true;
        }

        public static async Task<bool> UnZipTempFiles(List<CloudData> files, int caseId)
        {
            // Runs extraction on a worker thread. It returns true whenever the loop finishes,
            // while an exception inside faults the task and surfaces at the caller's await.
            var res = await TaskEx.Run(() =>
            {
                var path = Path.GetTempPath()  + "\\AViewer\\" + caseId + "\\";
                // Only files not yet marked Unzipped are extracted, which skips those reused from
                // the cache.
                var temps = files.Where(p => !p.Unzipped);
                var enumerable = temps as List<CloudData> ?? temps.ToList();
                foreach (var temp in enumerable)
                {
                    // Waits for the downloaded file to become readable, in case another handle
                    // still holds it.
                    var downloaded = WaitForFile(temp.LocalTempFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using (var zip = Ionic.Zip.ZipFile.Read(downloaded))
                    {
                        foreach (var e in zip)
                        {
                            // unzip to a guid directoy so as to not 
                            //overrwrite any files that are named almost the same
                            var name = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                            if (!IsWithinFolder(name, Path.Combine(name, e.FileName)))
                            {
                                // An entry whose name would escape its folder is skipped and left
                                // unextracted.
                                continue;
                            }
                            Directory.CreateDirectory(name);
                            e.Extract(name, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                            // Entry "abc.stl" becomes "abc.ver1.arc", and the MD5 file below
                            // becomes "abc.ver1.MD5". These are the names DownloadFile's cache
                            // check looks for when the entry stem equals the download's name stem.
                            var targetFileName = Path.GetFileNameWithoutExtension(e.FileName) + ".ver1.arc";
                            var newPath = Path.Combine(path, targetFileName);
                            // The old copy is deleted first because File.Move throws when the
                            // destination already exists.
                            if (File.Exists(newPath))
                            {
                                File.Delete(newPath);
                            }
                            File.Move(Path.Combine(name, e.FileName), newPath);

                            //save and save md5 as well
                            var newmdsPath = Path.Combine(path, Path.GetFileNameWithoutExtension(newPath) + ".MD5");
                            if (File.Exists(newmdsPath))
                            {
                                File.Delete(newmdsPath);
                            }

                            using (var nmd = new StreamWriter(newmdsPath))
                            {
                                // The MD5 written is the one from the listing, not one computed
                                // from the file, so later checks compare listing against listing.
                                nmd.Write(temp.MD5);
                            }

                            // Deletes recursively so subfolders the entry extracted into are
                            // removed too.
                            Directory.Delete(name, true);

                        }
                    }

                    // The stream is closed before deleting, since an open handle blocks deleting
                    // the temp download.
                    downloaded.Close();
                    File.Delete(temp.LocalTempFile);
                }

                return true;
            });

            return res;
        }

        /// <summary>
        /// Returns true only when path, once made full, starts with folder plus a trailing
        /// separator, compared case-insensitively.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // Without the trailing separator, "…\42" would also accept "…\420\x".
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public static FileStream WaitForFile(string fullPath,
            FileMode mode, FileAccess access, FileShare share)
        {
            // Up to 1000 tries 50 ms apart, so about 50 seconds of waiting in total.
            for (int numTries = 0; numTries < 1000; numTries++)
            {
                FileStream fs = null;
                try
                {
                    fs = new FileStream(fullPath, mode, access, share);
                    return fs;
                }
                catch (IOException)
                {
                    fs?.Dispose();
                    Thread.Sleep(50);
                }
            }

            // Returns null when the file never opened within the retries.
            return null;
        }
    }
}
