using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json;
using TorviLio;

namespace DalreMex
{
    /// <summary>
    /// The treatment report of a case (exercises and symbols), kept by the BigData API.
    /// </summary>
    public class ReportData
    {
        public string Exercises { get; set; } = "";
        public string Symbols { get; set; } = "";
    }

    public static class TheReport
    {
        public static async Task<ReportData> GetReport(string treatmentId)
        {
            try
            {
                using (var client = new GarroTor.GalronexApiHttpClient(Properties.Settings.Default.GalronexApiBaseAddress))
                {
                    var response = await client.GetAsync($"/api/BigData/DynamicBigData?tablename=TreatmentReports&uniqueid={Uri.EscapeDataString(treatmentId ?? "")}");
                    response.EnsureSuccessStatusCode();
                    var body = await response.Content.ReadAsStringAsync();
                    return string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject<ReportData>(body);
                }
            }
            catch (Exception ex)
            {
                GalronexLog.Instance.LogException("TheReport => GetReport", ex);
                return null;
            }
        }
    }

    /// <summary>
    /// Pictures of a part of the window, for saving and printing.
    /// </summary>
    public static class PrintView
    {
        public static BitmapSource GetImage(FrameworkElement element)
        {
            var width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth));
            var height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight));
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            return bitmap;
        }

        public static void SaveAsPng(BitmapSource image, Stream stream)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            encoder.Save(stream);
        }
    }

    /// <summary>
    /// Plain stand-in for the cipher of the custom-UI file and of the proxy address. Its passphrases are hidden in
    /// this source (placeholders stand in them), so no decoder is written: it refuses every text, as a wrong
    /// passphrase would, and the callers' own error handling takes over.
    /// </summary>
    public static class StringCipher
    {
        public static string Decrypt(string cipherText, string passPhrase) =>
            throw new System.Security.Cryptography.CryptographicException("StringCipher: the passphrase is hidden, no text can be decrypted.");
    }

    /// <summary>
    /// Tells when files that another writer (the download) is still filling can be opened.
    /// </summary>
    public static class FileAccessWatcher
    {
        public static event Action<string> FileFinishedCopying;

        public static void RegisterWaitForFileAccess(string file)
        {
            Task.Run(async () =>
            {
                while (!File.Exists(file) || IsLocked(file))
                    await Task.Delay(250);
                var handler = FileFinishedCopying;
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null)
                    dispatcher.Invoke(() => handler?.Invoke(file));
                else
                    handler?.Invoke(file);
            });
        }

        public static bool IsLocked(string file)
        {
            try
            {
                using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
                    return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }

    public static class SimpleLog
    {
        public static void Log(string message) => GalronexLog.Instance.Log(message, LoggingLevel.DEBUG);
        public static void Log(Exception exception) => GalronexLog.Instance.LogException("SimpleLog", exception);
    }

    /// <summary>
    /// The lab's order service behind the proxy: approval and revision requests of a doctor.
    /// </summary>
    public static class OrderDto
    {
        public static bool ApproveOrder(string proxyServerEncrypted, string order, string userName, string password, string approvedSetup)
        {
            string proxy;
            try
            {
                proxy = StringCipher.Decrypt(proxyServerEncrypted, "<PROXY_PASSPHRASE>").TrimEnd('/');
            }
            catch (Exception ex)
            {
                GalronexLog.Instance.LogException("OrderDto", ex);
                return false;
            }
            return Post($"{proxy}/api/Verify/ApproveOrder?order={Uri.EscapeDataString(order ?? "")}&approvedSetup={Uri.EscapeDataString(approvedSetup ?? "")}",
                        userName, password);
        }

        public static bool RevisionOrder(string apiUri, string order, string comment, string userName, string password)
        {
            return Post($"{apiUri}Verify/ReviseOrder?order={Uri.EscapeDataString(order ?? "")}&comment={Uri.EscapeDataString(comment ?? "")}",
                        userName, password);
        }

        /// <summary>The user name and password go in the form body, not the address.</summary>
        private static bool Post(string url, string userName, string password)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var credentials = new Dictionary<string, string> { { "username", userName ?? "" }, { "password", password ?? "" } };
                    var response = client.PostAsync(url, new FormUrlEncodedContent(credentials)).Result;
                    // The service answers false (with 200) for a wrong password or an order not under review.
                    return response.IsSuccessStatusCode && response.Content.ReadAsStringAsync().Result.ToLower().Contains("true");
                }
            }
            catch (Exception ex)
            {
                GalronexLog.Instance.LogException("OrderDto", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// The production proxies of the order service (the showroom one and the main one), from the settings.
    /// </summary>
    public static class DtoHelper
    {
        public static string ShowroomProductionProxy => Properties.Settings.Default.ApiRootURL.TrimEnd('/');
        public static string SmileProductionProxy => Properties.Settings.Default.ApiRootURL.TrimEnd('/');
    }

    /// <summary>
    /// The answer of the case service: a code (0 = success), a message and the data.
    /// </summary>
    public class ServiceResponse<T>
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    /// <summary>
    /// The case service of the API (the revisions of a case).
    /// </summary>
    public class HttpCaseService
    {
        private static string BaseAddress => Properties.Settings.Default.ApiBaseAddress.TrimEnd('/');

        public async Task<ServiceResponse<string>> GetRevisionsAsync(byte[] body)
        {
            using (var client = new HttpClient())
            {
                var content = new ByteArrayContent(body);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                var response = await client.PostAsync(BaseAddress + "/api/case/revisions", content).ConfigureAwait(false);
                return await Read<string>(response).ConfigureAwait(false);
            }
        }

        private static async Task<ServiceResponse<T>> Read<T>(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new ServiceResponse<T> { Code = (int)response.StatusCode, Message = body };
            return JsonConvert.DeserializeObject<ServiceResponse<T>>(body) ?? new ServiceResponse<T> { Code = -1, Message = "Empty answer" };
        }
    }

    public static class HttpRequestManager
    {
        public static readonly HttpCaseService httpCaseService = new HttpCaseService();
    }

    /// <summary>
    /// Save lock of the open case: while another state than 0 is set the case is marked as being worked on here.
    /// </summary>
    public class Cls_Savehelper
    {
        private static string LockFile(int caseId) => Path.Combine(Path.GetTempPath(), "AViewer", caseId.ToString(), "case.lock");

        public Task<bool> LockOrUnlock(int state)
        {
            return Task.Run(() =>
            {
                var caseId = (Application.Current?.Dispatcher.Invoke(() => (Application.Current.MainWindow as MainWindow)?.caseid)) ?? -1;
                var file = LockFile(caseId);
                if (state == 0)
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, state.ToString());
                }
                return true;
            });
        }
    }

    /// <summary>
    /// Blob uploads into a case container.
    /// </summary>
    public static class Cloud
    {
        public static void UploadFromByteArray(byte[] data, string containerName, string blobName, string contentType)
        {
            var client = CloudStorageAccount.Parse(Tools.Tools.GalronexStorageConnectionString).CreateCloudBlobClient();
            var container = client.GetContainerReference(containerName.ToLower());
            container.CreateIfNotExists();
            var blob = container.GetBlockBlobReference(blobName);
            blob.Properties.ContentType = contentType;
            blob.UploadFromByteArray(data, 0, data.Length);
        }
    }
}

namespace DalreMex.Models.Tools
{
    /// <summary>
    /// A portal host and the address of its API under it.
    /// </summary>
    public class UrlObject
    {
        private readonly string _host;

        public UrlObject(string host) => _host = host ?? "";

        public string GetNatPortalIP(string path) => _host.TrimEnd('/') + path;
    }
}
