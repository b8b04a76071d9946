/*
 * Checks a JSON version manifest on the update server. When the manifest names a version newer
 * than CurrentVersion, the service downloads the installer it points to, starts it, and calls
 * App.ShutdownApp. Its state is exposed through read-only properties, and OnUpdateStatusChanged is
 * raised after each change so that observers re-read them. StartDownloadAsync does nothing until a
 * check has set AvailableUpdate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace DalmeRex.Services
{
    public class UpdateService
    {
        /// <summary>
        /// Must parse as a System.Version; otherwise IsNewerVersion returns false for every server
        /// version.
        /// </summary>
        public const string CurrentVersion = "1.0.10";
        private const string UpdateCheckUrl = "https://updates.example/update/version.json";

        public event Action? OnUpdateStatusChanged;

        public double DownloadProgress { get; private set; }

        public bool IsUpdateAvailable { get; private set; }

        public bool IsDownloading { get; private set; }

        public UpdateInfo? AvailableUpdate { get; private set; }

        public async Task CheckForUpdatesAsync(bool manual = false)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // Cache-busting query parameter
                    string requestUrl = $"{UpdateCheckUrl}?t={DateTime.Now.Ticks}";
                    // Throws when the response is not successful or is not valid JSON; a JSON null
                    // body yields null, which counts as no update.
                    var info = await client.GetFromJsonAsync<UpdateInfo>(requestUrl);

                    // A check that finds nothing newer clears IsUpdateAvailable but leaves the
                    // previous AvailableUpdate in place.
                    if (info != null && IsNewerVersion(info.Version))
                    {
                        AvailableUpdate = info;
                        IsUpdateAvailable = true;
                    }
                    else
                    {
                        IsUpdateAvailable = false;
                    }

                    OnUpdateStatusChanged?.Invoke();
                }
            }
            // An automatic check fails quietly; a manual one passes the failure on to its caller.
            catch (Exception) when (!manual)
            {
            }
        }

        private bool IsNewerVersion(string serverVersion)
        {
            if (string.IsNullOrEmpty(serverVersion))
            {
                return false;
            }

            try
            {
                var server = new Version(serverVersion);
                var current = new Version(CurrentVersion);
                return server > current;
            }
            catch
            {
                return false;
            }
        }

        public async Task StartDownloadAsync()
        {
            // Ignores calls made before a successful check or while a download is running, so
            // repeated clicks do not start a second download.
            if (AvailableUpdate == null || IsDownloading)
            {
                return;
            }

            IsDownloading = true;
            OnUpdateStatusChanged?.Invoke();
            await DownloadAndExecuteUpdate(AvailableUpdate.Url);
        }

        public void DismissUpdate()
        {
            IsUpdateAvailable = false;
            OnUpdateStatusChanged?.Invoke();
        }

        private async Task DownloadAndExecuteUpdate(string url)
        {
            try
            {
                // The installer is taken only over HTTPS from the update server's own host, and is
                // saved in a new folder of its own, so no other program can name or swap it first.
                var source = new Uri(url);
                if (source.Scheme != Uri.UriSchemeHttps || source.Host != new Uri(UpdateCheckUrl).Host)
                    throw new InvalidOperationException("The update is not served by the update server.");
                string tempFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "SyraraSetup_Update.exe");

                using (var client = new HttpClient())
                using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    // An error page is not saved and run as the installer.
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length header the total is -1, and the loop then reports
                    // no progress.
                    long totalBytes = response.Content.Headers.ContentLength ?? -1L;

                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        byte[] buffer = new byte[16384];
                        long totalRead = 0L;
                        int bytesRead;

                        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) != 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                            totalRead += bytesRead;

                            if (totalBytes != -1L)
                            {
                                // Progress is a fraction from 0 to 1: reading 4 MB of 8 MB gives
                                // 0.5.
                                DownloadProgress = (double)totalRead / totalBytes;
                                OnUpdateStatusChanged?.Invoke();
                            }
                        }

                        // The file is flushed and closed before it is started, because the
                        // FileShare.None handle would otherwise keep the installer from being
                        // opened.
                        await fileStream.FlushAsync();
                        fileStream.Close();

                        Process.Start(new ProcessStartInfo
                        {
                            FileName = tempFile,
                            Arguments = "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
                            UseShellExecute = true
                        });

                        // This is reached only when Process.Start returned without throwing.
                        App.ShutdownApp();
                    }
                }
            }
            catch (Exception)
            {
                // Resetting IsDownloading lets StartDownloadAsync be called again after a rejected
                // URL, a failed download or a failed launch.
                IsDownloading = false;
                OnUpdateStatusChanged?.Invoke();
            }
        }

        /// <summary>
        /// GetFromJsonAsync uses web defaults, so the JSON property names in the manifest match
        /// these properties case-insensitively.
        /// </summary>
        public class UpdateInfo
        {
            public string Version { get; set; } = "";
            public string Url { get; set; } = "";
            public string Changelog { get; set; } = "";
        }
    }
}
