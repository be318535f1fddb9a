/*
 * The single families the signed-in user bought (lifetime access), read from the backend's
 * purchases table and cached in a JSON file per user (purchases_{uid|global}.json) under the
 * roaming application data folder. InitializeForCurrentUser loads the cache for the stored
 * session's user and starts a cloud sync; SyncWithCloudAsync replaces the set with the server's
 * rows and raises PurchasesChanged. A failed sync keeps the cached set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALDADOR.Core.Services
{
    /// <summary>
    /// Keeps one shared set of purchased codes; every read and every replacement of the set goes
    /// through _lock, and the set is swapped for a new one rather than edited in place.
    /// </summary>
    public class PurchasesService
    {
        private static readonly Lazy<PurchasesService> _instance = new Lazy<PurchasesService>(() => new PurchasesService());
        public static PurchasesService Instance => _instance.Value;

        private static readonly HttpClient HttpClient = new HttpClient();

        public event EventHandler? PurchasesChanged;

        private readonly object _lock = new object();
        /// <summary>
        /// Codes are compared ignoring case, so "ABC1" and "abc1" count as the same purchase.
        /// </summary>
        private HashSet<string> _purchased = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string? _currentUserId;

        public void InitializeForCurrentUser()
        {
            // With no stored session the user id is null, so the cache read is
            // purchases_global.json.
            string? userId = SessionStorageService.LoadSession()?.UserId;
            lock (_lock)
            {
                _currentUserId = userId;
                // Emptied first, so a missing or unreadable file leaves no purchases instead of
                // the previous user's.
                _purchased = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string path = GetStoragePath(userId);
                    if (File.Exists(path))
                    {
                        // A file holding JSON null gives an empty set.
                        _purchased = new HashSet<string>(JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(path)) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch (Exception)
                {
                }
            }
            // Raised after the lock is released, with the cached set; the sync below may raise it
            // again with the server's rows.
            PurchasesChanged?.Invoke(this, EventArgs.Empty);
            // Not awaited, so this method returns before the server answers.
            _ = SyncWithCloudAsync();
        }

        public bool IsPurchased(string assetCode)
        {
            // A null or empty code is never purchased.
            lock (_lock) { return !string.IsNullOrEmpty(assetCode) && _purchased.Contains(assetCode); }
        }

        public async Task SyncWithCloudAsync()
        {
            var session = await SessionStorageService.LoadValidSessionAsync();
            // With no session or no access token, the cached set and file stay as they are.
            if (session == null || string.IsNullOrWhiteSpace(session.AccessToken)) return;

            try
            {
                // Asks only for asset_code, filtered to this user's rows by the escaped user id.
                var url = $"{SupabaseConfig.Url}/rest/v1/purchases?select=asset_code&user_id=eq.{Uri.EscapeDataString(session.UserId)}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("apikey", SupabaseConfig.AnonKey);
                request.Headers.Add("Authorization", $"Bearer {session.AccessToken}");

                using var response = await HttpClient.SendAsync(request);
                // A failed request changes nothing and raises no event.
                if (!response.IsSuccessStatusCode) return;

                var rows = JArray.Parse(await response.Content.ReadAsStringAsync());
                // Rows without an asset_code, or with a blank one, are dropped.
                var codes = rows.Select(r => r.Value<string>("asset_code")).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
                lock (_lock)
                {
                    _currentUserId = session.UserId;
                    // The server's list replaces the set, so a code removed on the server
                    // disappears here too.
                    _purchased = new HashSet<string>(codes!, StringComparer.OrdinalIgnoreCase);
                    string path = GetStoragePath(session.UserId);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, JsonConvert.SerializeObject(codes));
                }
                PurchasesChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }

        private static string GetStoragePath(string? userId)
        {
            // For example, a null or blank id gives purchases_global.json and "u1" gives
            // purchases_u1.json.
            string safeUserId = string.IsNullOrWhiteSpace(userId) ? "global" : userId;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALDADOR", $"purchases_{safeUserId}.json");
        }
    }
}
