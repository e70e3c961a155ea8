/*
 * Streams an HTTP GET body into a file in 8192-byte chunks. While the length is known, it raises
 * DownloadProgressChanged with each new whole percent. At the end it raises DownloadFileCompleted
 * once with the success flag, the status code and the success-status flag. Callers subscribe
 * before StartDownload and dispose the object to release its HttpClient.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace C4Updater
{
    /* Downloads a url into a file, telling its progress in percent and its end */
    class HttpClientDownloadWithProgress : IDisposable
    {
        readonly string downloadUrl;
        readonly string destinationFilePath;
        readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        public event Action<int> DownloadProgressChanged;
        public event Action<bool, HttpStatusCode, bool> DownloadFileCompleted;

        public HttpClientDownloadWithProgress(string downloadUrl, string destinationFilePath)
        {
            this.downloadUrl = downloadUrl;
            this.destinationFilePath = destinationFilePath;
        }

        public async Task<bool> StartDownload()
        {
            bool success = false;
            HttpStatusCode statusCode = 0;
            bool isSuccessStatusCode = false;
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // chunk by chunk below instead of being buffered whole first.
                using (var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    statusCode = response.StatusCode;
                    isSuccessStatusCode = response.IsSuccessStatusCode;
                    if (isSuccessStatusCode)
                    {
                        // This is null when the server sends no Content-Length. A null or zero
                        // length fails the totalBytes > 0 test, so then no progress is raised.
                        long? totalBytes = response.Content.Headers.ContentLength;
                        using (var input = await response.Content.ReadAsStreamAsync())
                        using (var output = File.Create(destinationFilePath))
                        {
                            var buffer = new byte[8192];
                            long totalRead = 0;
                            int read, percent = -1;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await output.WriteAsync(buffer, 0, read);
                                totalRead += read;
                                // Progress is raised only when the whole percent changes, and
                                // percent starts at -1 so the first chunk reports. Example: of
                                // 100000 bytes, a first read of 8192 gives 8192*100/100000 = 8.
                                if ((totalBytes > 0) && (percent != (int)(totalRead * 100 / totalBytes)))
                                {
                                    percent = (int)(totalRead * 100 / totalBytes);
                                    DownloadProgressChanged?.Invoke(percent);
                                }
                            }
                        }
                        success = true;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the network, a timeout or the file ends up here. statusCode
                // stays 0 if no response arrived.
                success = false;
            }
            // Raised once per call, after both streams are closed, so a handler can read or delete
            // the file.
            DownloadFileCompleted?.Invoke(success, statusCode, isSuccessStatusCode);
            return success;
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
