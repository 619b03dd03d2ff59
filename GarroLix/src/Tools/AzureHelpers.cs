/*
 * Lists a case's files in cloud storage through a web API and downloads each one into a per-case
 * folder under the system temp directory. It then unpacks the downloaded zip archives into
 * "<name>.ver1.arc" files, each with a ".ver1.MD5" sidecar that holds the listed checksum.
 * DownloadFile skips a download when both the sidecar and the archive already exist and the
 * checksum matches. Any fresh download sets a shared flag, which makes DownloadFilesFromCloud run
 * the unzip pass afterwards. ReadFile later reads one fixed archive from that folder as JSON and
 * turns each model in it into a mesh, while revision data is loaded separately and held for
 * GetRevisions.
 */
using GarroLix.Tools;
using TorviLio;
using g3;
using Ionic.Zip;
using Microsoft.Runtime.CompilerServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using File = System.IO.File;
using System.Net.Http;
using System.Text;

namespace GarroLix.Tools
{
    /// <summary>
    /// One entry of the container listing, filled by JSON deserialization. DownloadFile sets
    /// LocalTempFile, and the MD5 bytes are compared and stored as ASCII text.
    /// </summary>
    public class CloudData
    {
        public string Signature { get; set; }
        public byte[] MD5 { get; set; }
        public string Name { get; set; }
        public long? Size { get; set; }
        public long DownloadedBites { get; set; }
        public string LocalTempFile { get; set; }
        public bool Downloaded { get; set; }
        public bool Unzipped { get; set; }
    }

    public class AzureHelpers
    {
        private readonly string _downloadDirectory;
        private int _caseId;
        private const string GalronexTempFolderName = "AViewer";
        private IDictionary<string, SyviNor.Models.ApiTools.CloudRevision> _cloudRevisions;
        /// <summary>
        /// Set in DownloadFile only after a real download and never reset in this class, so once
        /// true it stays true for the instance.
        /// </summary>
        private bool _needUnzip;

        public AzureHelpers(int caseid)
        {
            _caseId = caseid;
            ContainerName = caseid;
            // For case 42 this gives <temp>/AViewer/42. DownloadFile, UnZipTempFiles and ReadFile
            // rebuild this same path on their own.
            _downloadDirectory = Path.Combine(Path.GetTempPath(), GalronexTempFolderName, string.Format("{0}", _caseId));
            Directory.CreateDirectory(_downloadDirectory);
            _needUnzip = false;
        }

        private string _azureConString = @"DefaultEndpointsProtocol=https;AccountName=<account-name>;AccountKey=<account-key>;EndpointSuffix=core.windows.net";
        
        public int ContainerName { get; }
        private GalronexLog _logger = GalronexLog.Instance;
        public bool IsBusy { get; set; }
        public string DownloadDirectory
        {
            get { return _downloadDirectory; }
        }
        /// <summary>
        /// Blocks on each async step in turn, so downloads run one after another. A failed file is
        /// reported and skipped rather than stopping the loop.
        /// </summary>
        public void DownloadFilesFromCloud()
        {
            // Always lists the America region. A null result means the listing failed and was already
            // logged.
            var files = GetCloudFiles(Regions.America);
            files.Wait();
            if (files.Result == null)
                return;
            foreach (var file in files.Result)
            {
                var tsk = DownloadFile(file);

                if (!tsk.Result)
                {
                    Console.WriteLine(@"Failed to downlaod: " + file.Name);
                    continue;
                }
                Console.WriteLine(@"File " + file.Name + @" downloaded.");
            }
            // Unzipping runs only after the loop, and only when some download in this call or an
            // earlier one set the flag. Cache hits alone do not set it.
            if (_needUnzip)
                UnZipTempFiles(files.Result);
        }
        
        /// <summary>
        /// Null until DownloadCaseRevision has stored revisions.
        /// </summary>
        public IDictionary<string, SyviNor.Models.ApiTools.CloudRevision> GetRevisions()
        {
            return _cloudRevisions;
        }

        /// <summary>
        /// A non-blank revision string is parsed directly and always reports success. Otherwise
        /// revisions are fetched for the case id, blocking until done, and they are kept only when
        /// the load reports success.
        /// </summary>
        public bool DownloadCaseRevision(string revision)
        {
            var apiHelper = new SyviNor.Models.ApiTools.ApiHelper();

            if (!string.IsNullOrWhiteSpace(revision))
            {
                _cloudRevisions = apiHelper.ReadRevisions(revision);
                return true;
            }

            var result = apiHelper.LoadRevisionsAsync(_caseId);
            result.Wait();
            if (result.Result)
                _cloudRevisions = apiHelper.CloudRevisions;
            return result.Result;
        }

        /// <summary>
        /// Returns null instead of throwing on any failure, including a non-success HTTP status,
        /// because EnsureSuccessStatusCode throws into the catch below.
        /// </summary>
        public async Task<List<CloudData>> GetCloudFiles(Regions region)
        {
            try
            {
                List<CloudData> jsonResponse;
                using (var client = new PortalCoreHttpClient())
                {
                    var container = string.Empty;
                    switch (region)
                    {
                        case Regions.Europe:
                            // Europe and Australia paths start with a slash, while America and
                            // default do not. How each resolves depends on the client's base
                            // address.
                            container = $"/api/Verify/ListContainer?containerName={ContainerName}&europe=true";
                            break;
                        case Regions.Australia:
                            container = $"/api/Verify/ListContainer?containerName={ContainerName}&australia=true";
                            break;
                        case Regions.America:
                            container = $"api/Verify/ListContainer?containerName={ContainerName}";
                            break;
                        default:
                            container = $"api/Verify/ListContainer?containerName={ContainerName}";
                            break;
                    }
                    using (var response = await client.GetAsync(container))
                    {
                        response.EnsureSuccessStatusCode();
                        var content = await response.Content.ReadAsStringAsync();
                        jsonResponse = JsonConvert.DeserializeObject<List<CloudData>>(content);
                    }
                }
                _logger.Log("Finished Listing Cloud Files", LoggingLevel.INFO);
                return jsonResponse;
            }
            catch (Exception e)
            {
                _logger.LogException("AzureHelper => GetCloudFiles", e);
                return null;
            }
        }

        /// <summary>
        /// Returns true for a cache hit or a completed download, and false for a rejected name or a
        /// download exception. Only the download path sets _needUnzip.
        /// </summary>
        public async Task<bool> DownloadFile(CloudData file)
        {
            _logger.Log("Downloading File: " + file.Name, LoggingLevel.INFO);
            var directory = Path.GetTempPath() + "AViewer" + "\\" + ContainerName + "\\";
            var tempFile = directory + file.Name + "Temp";
            // Guards against names that climb out of the case folder. With directory
            // <temp>\AViewer\7\ and name ..\x, the temp path resolves to <temp>\AViewer\xTemp,
            // fails the prefix test, and nothing is written.
            if (!IsWithinFolder(directory, tempFile))
            {
                _logger.Log("Invalid cloud file name: " + file.Name, LoggingLevel.ERROR);
                return false;
            }
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            file.LocalTempFile = tempFile;
            // GetFileNameWithoutExtension drops only the last extension. Name "case.zip" gives
            // temp file "case.zipTemp", whose extension ".zipTemp" is dropped, so the sidecars are
            // "case.ver1.MD5" and "case.ver1.arc".
            var md5File = Path.Combine(directory, Path.GetFileNameWithoutExtension(tempFile) + ".ver1.MD5");
            var arcFile = Path.Combine(directory, Path.GetFileNameWithoutExtension(tempFile) + ".ver1.arc");
            if (File.Exists(md5File) && File.Exists(arcFile))
            {
                var md5 = "";
                using (var stream = new StreamReader(md5File))
                {
                    md5 = stream.ReadToEnd();
                }
                // The listed checksum bytes are read as ASCII text so they compare with what
                // UnZipTempFiles wrote into the sidecar.
                var existingMd5 = Encoding.ASCII.GetString(file.MD5);
                if (md5.Equals(existingMd5))
                    return true;
            }
            try
            {
                using (var downloadClient = new HttpClientDownloadWithProgress(file.Signature, tempFile))
                {
                    // Progress is only written to the console.
                    downloadClient.ProgressChanged += (totalFileSize, totalBytesDownloaded, progressPercentage) => {
                        Console.WriteLine(string.Format("{0}% ({1}/{2})", progressPercentage, totalBytesDownloaded, totalFileSize));
                    };

                    await downloadClient.StartDownload();
                }
            }
            catch (Exception e)
            {
                _logger.Log("Failed to download case files", LoggingLevel.ERROR);
                _logger.LogException("CloudHelper2 => DownloadFile", e);
                return false;
            }
            _needUnzip = true;
            return true;
        }

        /// <summary>
        /// Processes each file not marked Unzipped whose temp download still exists, so cache hits,
        /// which leave no temp file, are passed over. Returns true when it finishes, and IO and zip
        /// exceptions are not caught here.
        /// </summary>
        internal bool UnZipTempFiles(List<CloudData> files)
        {
            var directory = Path.Combine(Path.GetTempPath(), GalronexTempFolderName, _caseId.ToString());
            foreach (var file in files.Where(p => !p.Unzipped))
            {
                if (!File.Exists(file.LocalTempFile))
                    continue;
                var fs = new FileStream(file.LocalTempFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using (var zipArchive = ZipFile.Read(fs))
                    {
                        foreach (var archiveItem in zipArchive)
                        {
                            // Each entry gets its own fresh GUID folder, so extracted names cannot
                            // clash with earlier entries or leftovers.
                            var tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                            if (!IsWithinFolder(tempFolder, Path.Combine(tempFolder, archiveItem.FileName)))
                            {
                                _logger.Log("Skipping archive entry with invalid name: " + archiveItem.FileName, LoggingLevel.ERROR);
                                continue;
                            }
                            Directory.CreateDirectory(tempFolder);
                            archiveItem.Extract(tempFolder, ExtractExistingFileAction.OverwriteSilently);

                            // Only the entry's base name is kept, so entry "sub/case.json" becomes
                            // "case.ver1.arc" directly in the case folder. Entries with the same
                            // base name overwrite one another.
                            var stamp = Path.GetFileNameWithoutExtension(archiveItem.FileName) + ".ver1.arc";
                            var arcFilePath = Path.Combine(directory, stamp);
                            if (File.Exists(arcFilePath))
                            {
                                File.Delete(arcFilePath);
                            }
                            File.Move(Path.Combine(tempFolder, archiveItem.FileName), arcFilePath);

                            // Stripping ".arc" from "case.ver1.arc" and adding ".MD5" gives
                            // "case.ver1.MD5", the name DownloadFile looks for. Every entry of one
                            // archive gets the archive's listed MD5, not a hash of the entry.
                            var attFilePath = Path.Combine(directory, Path.GetFileNameWithoutExtension(arcFilePath) + ".MD5");
                            if (File.Exists(attFilePath))
                            {
                                File.Delete(attFilePath);
                            }

                            using (var stream = new StreamWriter(attFilePath))
                            {
                                var md5 = Encoding.ASCII.GetString(file.MD5);
                                stream.Write(md5);
                            }
                            // The temp folder is deleted recursively, so subfolders left by an
                            // entry stored inside folders are removed as well.
                            Directory.Delete(tempFolder, true);
                        }
                    }
                    // The stream must be closed before the downloaded archive can be deleted.
                    fs.Close();
                    File.Delete(file.LocalTempFile);
            }
            return true;
        }

        /// <summary>
        /// An iterator, so nothing is read until enumeration starts, and the final timing log is
        /// written only if the caller enumerates to the end. It always opens the fixed case file "1
        /// A U 0.ver1.arc", so an entry producing that name must have been unzipped first.
        /// </summary>
        public IEnumerable<GalronexMesh> ReadFile()
        {
            var startTime = DateTime.Now;
            var directory = Path.GetTempPath() + "AViewer" + "\\" + _caseId + "\\";
            var caseFile = Path.Combine(directory, "1 A U 0.ver1.arc");
            var aCase = ReadAlb(caseFile);

            _logger.Log($"Read Elapsed0 {DateTime.Now-startTime:g}", LoggingLevel.DEBUG);
            var no = 0;
            foreach (var albModel in aCase.Files)
            {
                var startReadFile = DateTime.Now;
                var vertexBuffer = albModel.Geometries.Positions;
                // Normals are passed only when present with exactly one per position; otherwise
                // null goes to the builder.
                var normalBuffer = albModel.Geometries.Normals?.Count > 0 && albModel.Geometries.Normals.Count == vertexBuffer.Count ? albModel.Geometries.Normals : null;
                var triangleBuffer = albModel.Geometries.Triangles;
                var textBuffer = albModel.Geometries.TextureCoordinates;
                
                Util.EnableDebugBreak = false;
                var Mesh = new DMesh3Splitteable(DMesh3Builder.Build((IEnumerable<Vector3f>)vertexBuffer, (IEnumerable<int>)triangleBuffer, normalBuffer));
                
                MeshNormals.QuickCompute(Mesh);
                
                // UVs are set only when there is one per vertex. EnableVertexUVs fills every
                // vertex with the first coordinate, so the loop starts at index 1.
                if (textBuffer != null && textBuffer.Count == vertexBuffer.Count)
                {
                    Mesh.EnableVertexUVs(textBuffer[0]);
                    for (int i = 1; i < textBuffer.Count; i++)
                    {
                        Mesh.SetVertexUV(i, textBuffer[i]);
                    }
                }
                

                // Only unnamed models get names here. Unnamed teeth are numbered in order of
                // appearance, so three of them become Tooth_0, Tooth_1 and Tooth_2. Unnamed base
                // models get Tooth_LowerJaw or Tooth_UpperJaw, and other types stay unnamed.
                if (string.IsNullOrWhiteSpace(albModel.ObjectName))
                {
                    if (albModel.ParentTheModel.ModelType == ModelTypes.Tooth)
                    {
                        albModel.ObjectName = $@"Tooth_{no}";
                        no++;
                    }
                    else if (albModel.ParentTheModel.ModelType == ModelTypes.Base)
                    {
                        if (albModel.ParentTheModel.Arch==Arches.Lower)
                        {
                            albModel.ObjectName = $@"Tooth_LowerJaw";
                        }
                        else
                        {
                            albModel.ObjectName = $@"Tooth_UpperJaw";
                        }
                    }
                }
                var am = new GalronexMesh()
                {
                    Index = albModel.Index,
                    Mesh = Mesh,
                    MyObject = albModel.MyObject,
                    Name = albModel.ObjectName,
                    ObjectId = albModel.ObjectId,
                    TexturesCoordinates = albModel.Geometries.TextureCoordinates,
                    Arch = albModel.ParentTheModel.Arch
                };
                _logger.Log($"Read File Elapsed {DateTime.Now-startReadFile:g}", LoggingLevel.DEBUG);
                yield return am;
            }
            _logger.Log($"Read Elapsed1 {DateTime.Now-startTime:g}", LoggingLevel.DEBUG);
        }

        /// <summary>
        /// Appending the separator keeps a sibling folder from passing: root C:\T\5\ rejects
        /// C:\T\55\x, which a bare C:\T\5 prefix would accept. The comparison ignores case.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deserializes the whole file as one GalronexCase JSON object with Json.NET.
        /// </summary>
        private GalronexCase ReadAlb(string path)
        {
            using (StreamReader file = new StreamReader(path))
            {
                JsonSerializer serializer = new JsonSerializer();
                GalronexCase q = (GalronexCase)serializer.Deserialize(file, typeof(GalronexCase));
                return q;
            }
        }
    }
}
