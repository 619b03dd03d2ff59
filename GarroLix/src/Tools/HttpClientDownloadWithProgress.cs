using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarroLix.Tools
{
    /// <summary>
    /// Downloads one URL into a file in blocks, reporting the running byte count (and the percentage when the server
    /// sends a length) after each block.
    /// </summary>
    public class HttpClientDownloadWithProgress : IDisposable
    {
        private readonly string _downloadUrl;
        private readonly string _destinationFilePath;
        private HttpClient _httpClient;

        public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage);

        public event ProgressChangedHandler ProgressChanged;

        public HttpClientDownloadWithProgress(string downloadUrl, string destinationFilePath)
        {
            _downloadUrl = downloadUrl;
            _destinationFilePath = destinationFilePath;
        }

        /// <summary>
        /// Throws on a failed status, so the caller's catch decides what a failed download means.
        /// </summary>
        public async Task StartDownload()
        {
            _httpClient = new HttpClient { Timeout = TimeSpan.FromHours(1) };
            using (var response = await _httpClient.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                using (var input = await response.Content.ReadAsStreamAsync())
                using (var output = new FileStream(_destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    var buffer = new byte[8192];
                    long read = 0;
                    int n;
                    while ((n = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, n);
                        read += n;
                        ProgressChanged?.Invoke(total, read, total > 0 ? Math.Round((double)read / total.Value * 100, 2) : (double?)null);
                    }
                }
            }
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
