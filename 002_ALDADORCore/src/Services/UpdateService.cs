/*
 * Checks a Supabase table for a newer plugin release, downloads and unpacks it into a staging
 * folder under roaming application data, and later copies the staged files over the recorded
 * install folder. The work is split across runs: DownloadAndPrepareAsync leaves an extracted
 * folder plus a flag file, HasPendingUpdate tests for that flag, and ApplyPendingUpdate needs the
 * path stored earlier by SaveInstallPath. Versions are compared as decimals scaled by 100.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ALDADOR.Core.Models;

namespace ALDADOR.Core.Services
{
    public class UpdateService
    {
        private static readonly Lazy<UpdateService> _instance = new(() => new UpdateService());
        public static UpdateService Instance => _instance.Value;
        private UpdateService() { }

        private static readonly string PendingUpdateDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALDADOR", "pending_update");

        private static readonly string PendingFlagFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALDADOR", "update_pending.flag");

        private static readonly string InstallPathFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALDADOR", "install_path.txt");

        /// <summary>
        /// A new client is built for each check, with the apikey header and a JSON Accept header;
        /// the caller disposes it through using.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
            client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        /// <summary>
        /// The query keeps only active rows, orders them newest published first and limits the
        /// result to one, so the response holds at most one release.
        /// </summary>
        private static readonly string VersionEndpoint =
            $"{SupabaseConfig.Url}/rest/v1/plugin_versions" +
            "?select=version,display_version,release_notes,download_url,published_at" +
            "&is_active=eq.true&order=published_at.desc&limit=1";

        /// <summary>
        /// Returns null when there is no row, the version is empty, it is not newer than
        /// AldadorInfo.Version, or any network or parse error occurs. A missing display_version
        /// becomes "V " plus the version, and an unparsable date becomes the current UTC time.
        /// </summary>
        public async Task<UpdateInfo?> CheckForUpdateAsync()
        {
            try
            {
                using var http = CreateHttpClient();
                var resp = await http.GetStringAsync(VersionEndpoint).ConfigureAwait(false);
                var arr = JArray.Parse(resp);
                if (arr.Count == 0) return null;

                var latest = arr[0];
                var version = latest["version"]?.ToString() ?? string.Empty;
                if (string.IsNullOrEmpty(version)) return null;

                if (!IsNewerVersion(version, AldadorInfo.Version)) return null;

                return new UpdateInfo
                {
                    Version = version,
                    DisplayVersion = latest["display_version"]?.ToString() ?? $"V {version}",
                    ReleaseNotes = latest["release_notes"]?.ToString() ?? string.Empty,
                    DownloadUrl = latest["download_url"]?.ToString() ?? string.Empty,
                    PublishedAt = DateTime.TryParse(latest["published_at"]?.ToString(), out var dt)
                        ? dt : DateTime.UtcNow
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// The URL must start with the configured Supabase base plus a slash, or nothing is
        /// written. Unlike the other methods here, errors and cancellation through ct are thrown to
        /// the caller.
        /// </summary>
        public async Task DownloadAndPrepareAsync(
            string downloadUrl,
            IProgress<int>? progress = null,
            CancellationToken ct = default)
        {
            // Only allow downloads from our own Supabase storage
            if (!downloadUrl.StartsWith($"{SupabaseConfig.Url}/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("URL de download invalida.");

            Directory.CreateDirectory(PendingUpdateDir);
            var zipPath = Path.Combine(PendingUpdateDir, "update.zip");

            using (var http = new HttpClient())
            using (var response = await http.GetAsync(
                downloadUrl,
                HttpCompletionOption.ResponseHeadersRead,
                ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header, totalBytes is -1 and only the final 100 is
                // reported. Otherwise percent = totalRead * 100 / totalBytes in long arithmetic:
                // 500,000 of 2,000,000 bytes reports 25.
                long totalBytes = response.Content.Headers.ContentLength ?? -1L;

                using var stream    = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write,
                                                      FileShare.None, 8192, true);
                var buffer    = new byte[8192];
                long totalRead = 0;
                int  bytesRead;
                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, ct).ConfigureAwait(false);
                    totalRead += bytesRead;
                    if (totalBytes > 0) progress?.Report((int)(totalRead * 100 / totalBytes));
                }
                progress?.Report(100);
            }

            // An earlier extraction is removed first so files from an older staged update do not
            // mix with the new ones; the zip is deleted once extracted.
            var extractDir = Path.Combine(PendingUpdateDir, "extracted");
            if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
            ZipFile.ExtractToDirectory(zipPath, extractDir);
            File.Delete(zipPath);

            // The flag is written last, holding a round-trip UTC timestamp, so HasPendingUpdate
            // reports true only after extraction has finished.
            File.WriteAllText(PendingFlagFile, DateTime.UtcNow.ToString("o"), Encoding.UTF8);
        }

        public bool HasPendingUpdate() => File.Exists(PendingFlagFile);

        /// <summary>
        /// Returns without changes when there is no extracted folder or the recorded install path
        /// is empty or missing; the staging files and flag then stay for a later attempt. Existing
        /// files are overwritten. Staging and flag are deleted only after every copy succeeds, and
        /// any exception is swallowed, leaving them in place.
        /// </summary>
        public void ApplyPendingUpdate()
        {
            try
            {
                var extractDir = Path.Combine(PendingUpdateDir, "extracted");
                if (!Directory.Exists(extractDir)) return;

                var installPath = ReadInstallPath();
                if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath)) return;

                foreach (var file in Directory.GetFiles(extractDir, "*", SearchOption.AllDirectories))
                {
                    // Example: with extractDir ...\extracted, the file ...\extracted\bin\a.dll
                    // gives rel bin\a.dll and is copied to installPath\bin\a.dll.
                    var rel  = file.Substring(extractDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var dest = Path.Combine(installPath, rel);
                    var dir  = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.Copy(file, dest, true);
                }

                Directory.Delete(PendingUpdateDir, true);
                if (File.Exists(PendingFlagFile)) File.Delete(PendingFlagFile);
            }
            catch { }
        }

        /// <summary>
        /// Records the folder the add-in runs from, where ApplyPendingUpdate copies an update to.
        /// </summary>
        public void SaveInstallPath(string installPath)
        {
            // Errors are ignored; if this write fails, ApplyPendingUpdate later finds no path and
            // does nothing.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(InstallPathFile)!);
                File.WriteAllText(InstallPathFile, installPath, Encoding.UTF8);
            }
            catch { }
        }

        public string ReadInstallPath()
        {
            // Returns an empty string when no path was saved. Trimming removes surrounding
            // whitespace and newlines, and read errors are left to the caller.
            if (!File.Exists(InstallPathFile)) return string.Empty;
            return File.ReadAllText(InstallPathFile, Encoding.UTF8).Trim();
        }

        /// <summary>
        /// Strictly greater, so an equal version never counts as an update.
        /// </summary>
        private static bool IsNewerVersion(string remote, string local)
            => ParseVersion(remote) > ParseVersion(local);

        private static int ParseVersion(string v)
        {
            // Leading V, v and spaces are stripped, the rest is parsed as an invariant decimal,
            // then scaled by 100 and truncated: "V1.25" gives 125 and "1.3" gives 130. Text that
            // fails to parse becomes 0.
            v = v.TrimStart('V', 'v', ' ');
            if (decimal.TryParse(v, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d))
                return (int)(d * 100);
            return 0;
        }
    }
}
