/*
 * Periodically fetches an XML manifest, compares its version with the client's built-in version
 * and notifies subscribers when a newer one exists. Start creates a single thread-pool timer that
 * first fires after two minutes and then every CheckInterval. Each tick runs CheckAsync
 * synchronously on the timer thread and raises UpdateAvailable only for a positive result.
 * CheckAsync reports failures in the result's Error instead of throwing. DownloadAndInstall is
 * called separately by the caller: it saves the installer to the temp folder and starts it, using
 * the lock and in-progress flag that also make timer ticks skip while an install runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace VPNClient
{
    /// <summary>
    /// When the manifest cannot be fetched or parsed, Error is set and UpdateAvailable stays false;
    /// DownloadAndInstall also writes download failures here.
    /// </summary>
    public class UpdateCheckResult
    {
        public bool UpdateAvailable { get; set; }
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseNotes { get; set; }
        public string Error { get; set; }
    }

    public static class UpdateChecker
    {
        /// <summary>
        /// Resolved once at type initialization; when the environment variable is set, it replaces
        /// the built-in manifest address.
        /// </summary>
        public static readonly string ManifestUrl = Environment.GetEnvironmentVariable("VPNCLIENT_UPDATE_MANIFEST") ?? "https://updates.example/updates/vpnclient.xml";
        public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
        private static readonly object _sync = new object();
        private static Timer _timer;
        /// <summary>
        /// True while DownloadAndInstall runs; it is written under _sync, and timer ticks return
        /// early while it is set.
        /// </summary>
        private static bool _updateInProgress;

        /// <summary>
        /// Static event raised on a thread-pool thread with a null sender; handlers that touch UI
        /// must marshal to their own thread.
        /// </summary>
        public static event EventHandler<UpdateCheckResult> UpdateAvailable;

        /// <summary>
        /// A second call while a timer exists does nothing; the lock keeps concurrent Start and
        /// Stop calls from creating two timers.
        /// </summary>
        public static void Start()
        {
            lock (_sync)
            {
                if (_timer != null) return;
                _timer = new Timer(
                    OnTimerElapsed,
                    null,
                    TimeSpan.FromMinutes(2),
                    CheckInterval);
            }
        }

        /// <summary>
        /// Disposing stops future ticks, though a tick already running may still complete;
        /// afterwards Start can create a new timer.
        /// </summary>
        public static void Stop()
        {
            lock (_sync)
            {
                if (_timer == null) return;
                _timer.Dispose();
                _timer = null;
            }
        }

        private static void OnTimerElapsed(object state)
        {
            // Read without the lock; its only effect is to skip this tick.
            if (_updateInProgress) return;
            try
            {
                // Timer -> background worker: never block the UI thread.
                UpdateCheckResult result = CheckAsync().GetAwaiter().GetResult();
                // Failed checks have UpdateAvailable false, so their errors are dropped silently
                // here.
                if (result == null || !result.UpdateAvailable) return;
                EventHandler<UpdateCheckResult> handler = UpdateAvailable;
                if (handler != null)
                {
                    try { handler(null, result); }
                    catch { }
                }
            }
            catch (Exception) { /* never crash the host process */ }
        }

        /// <summary>
        /// Downloads the manifest and reads /update/version (required), /update/url and
        /// /update/notes under a root element named update. For example, version "v4.3.0" checked
        /// against the built-in 4.2.9 gives UpdateAvailable true.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckAsync()
        {
            var result = new UpdateCheckResult();
            try
            {
                string xml = await DownloadStringAsync(ManifestUrl).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(xml))
                {
                    result.Error = "Empty manifest";
                    return result;
                }

                var doc = new XmlDocument();
                doc.LoadXml(xml);

                XmlNode versionNode = doc.SelectSingleNode("/update/version");
                if (versionNode == null || string.IsNullOrWhiteSpace(versionNode.InnerText))
                {
                    result.Error = "Manifest has no version element";
                    return result;
                }

                result.LatestVersion = versionNode.InnerText.Trim();
                XmlNode urlNode = doc.SelectSingleNode("/update/url");
                if (urlNode != null) result.DownloadUrl = urlNode.InnerText.Trim();
                XmlNode notesNode = doc.SelectSingleNode("/update/notes");
                if (notesNode != null) result.ReleaseNotes = notesNode.InnerText.Trim();

                result.UpdateAvailable = IsNewerVersion(result.LatestVersion, "4.2.9");
                return result;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                return result;
            }
        }

        public static bool IsNewerVersion(string candidate, string current)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            if (string.IsNullOrWhiteSpace(current)) return true;

            string[] candidateParts = candidate.Trim().TrimStart('v', 'V').Split('.');
            string[] currentParts = current.Trim().TrimStart('v', 'V').Split('.');
            int len = Math.Max(candidateParts.Length, currentParts.Length);
            for (int i = 0; i < len; i++)
            {
                int a = (i < candidateParts.Length) ? ParseSegment(candidateParts[i]) : 0;
                int b = (i < currentParts.Length) ? ParseSegment(currentParts[i]) : 0;
                if (a > b) return true;
                if (a < b) return false;
            }
            return false;
        }

        /// <summary>
        /// Uses only the leading digits, so "9-beta" gives 9 and "rc1" gives 0; values too large
        /// for int also give 0.
        /// </summary>
        private static int ParseSegment(string segment)
        {
            if (string.IsNullOrWhiteSpace(segment)) return 0;
            string digits = "";
            foreach (char c in segment)
            {
                if (!char.IsDigit(c)) break;
                digits += c;
            }
            int value;
            return int.TryParse(digits, out value) ? value : 0;
        }

        /// <summary>
        /// Races the download against a 15-second delay; if the delay finishes first, a
        /// TimeoutException is thrown and CheckAsync records it as the error.
        /// </summary>
        private static async Task<string> DownloadStringAsync(string url)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("User-Agent", "VPNClient/4.2.9");
                Task<string> download = client.DownloadStringTaskAsync(url);
                Task completed = await Task.WhenAny(download, Task.Delay(15000)).ConfigureAwait(false);
                if (!ReferenceEquals(completed, download))
                    throw new TimeoutException("Update manifest download timed out");
                return await download.ConfigureAwait(false);
            }
        }

        // Downloads the installer from the result's DownloadUrl and launches it.
        public static void DownloadAndInstall(UpdateCheckResult result)
        {
            // The URL must be absolute and share scheme, host and port with the manifest URL;
            // otherwise the method returns without recording an error.
            if (result == null || string.IsNullOrWhiteSpace(result.DownloadUrl)) return;
            Uri downloadUri;
            if (!Uri.TryCreate(result.DownloadUrl, UriKind.Absolute, out downloadUri)
                || Uri.Compare(downloadUri, new Uri(ManifestUrl), UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0) return;
            // Test and set happen under the lock so two concurrent calls cannot both start
            // downloading.
            lock (_sync)
            {
                if (_updateInProgress) return;
                _updateInProgress = true;
            }
            try
            {
                string tempDir = Path.GetTempPath();
                // Path.GetFileName keeps only the last path segment, so separators inside
                // LatestVersion cannot place the file outside the temp folder.
                string fileName = Path.GetFileName("VPNClient-Setup-" + result.LatestVersion + ".exe");
                string localPath = Path.Combine(tempDir, fileName);

                using (var client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "VPNClient/4.2.9");
                    client.DownloadFile(result.DownloadUrl, localPath);
                }

                var processInfo = new ProcessStartInfo
                {
                    FileName = localPath,
                    UseShellExecute = true
                };
                // Shell execution opens the downloaded file through the operating system; the call
                // returns once the process starts, not when it exits.
                Process.Start(processInfo);
            }
            catch (Exception ex)
            {
                // Failures are reported through the passed-in result rather than thrown.
                result.Error = ex.Message;
            }
            finally
            {
                // Cleared in finally so a failed attempt does not block later ones.
                lock (_sync) { _updateInProgress = false; }
            }
        }
    }
}
