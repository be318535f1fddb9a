/*
 * Keeps one tab colour configuration per signed-in user. It lives in memory, in a JSON file under
 * the roaming application data folder, and in a field of the user's online account metadata.
 * Construction loads the local file for the current session's user and starts a background pull
 * from the account. Saving writes the file, raises ConfigChanged, then pushes the whole
 * configuration. A pull replaces the local copy only when the remote UpdatedAt is not older. One
 * lock guards the user id, loaded flag and config, and every network call re-reads the stored
 * session and retries once after a token refresh.
 */
using System.IO;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ALDADOR.Core.Models;

namespace ALDADOR.Core.Services
{
    public class ChromaTabsService
    {
        /// <summary>
        /// Lazy's default thread-safe mode runs the constructor only once, even when several
        /// threads make the first access together.
        /// </summary>
        private static readonly Lazy<ChromaTabsService> _instance = new Lazy<ChromaTabsService>(() => new ChromaTabsService());
        public static ChromaTabsService Instance => _instance.Value;

        /// <summary>
        /// One client is reused for every request made by this instance.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly object _lock = new object();
        private ChromaTabsConfig _config = ChromaTabsConfig.CreateDefault();
        private string _currentUserId;
        private bool _isLoaded;

        public event EventHandler ConfigChanged;

        public ChromaTabsConfig CurrentConfig
        {
            get
            {
                lock (_lock)
                {
                    // Reading before a load triggers one. Monitor locks are re-entrant for the
                    // same thread, so the nested locks taken by the load do not deadlock.
                    if (!_isLoaded) InitializeForCurrentUser();
                    return _config;
                }
            }
        }

        public ChromaTabsService()
        {
            InitializeForCurrentUser();
        }

        private static string GetStoragePath(string userId)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALDADOR");
            if (!Directory.Exists(dir))
            {
                // A failure to create the folder is swallowed. The later file read or write then
                // fails and is caught there.
                try { Directory.CreateDirectory(dir); } catch { }
            }
            // A null or blank user id maps to chromatabs_global.json, so signed-out use shares one
            // file.
            string normalizedUserId = string.IsNullOrWhiteSpace(userId) ? "global" : userId;
            return Path.Combine(dir, $"chromatabs_{normalizedUserId}.json");
        }

        public void InitializeForCurrentUser()
        {
            // The session is read outside the lock and compared inside it.
            var session = SessionStorageService.LoadSession();
            string newUserId = session?.UserId;

            lock (_lock)
            {
                // Returns early only when the same user is already loaded. A user switch,
                // including to or from a null user, clears the flag and reloads from that user's
                // file.
                if (_currentUserId == newUserId && _isLoaded) return;
                _currentUserId = newUserId;
                _isLoaded = false;
            }

            // The sync task is discarded rather than awaited, so this method returns once the
            // local file is loaded. Sync errors are caught inside SyncWithCloudAsync.
            LoadLocalConfig(newUserId);
            // Start background cloud sync
            _ = SyncWithCloudAsync();
        }

        private void LoadLocalConfig(string userId)
        {
            lock (_lock)
            {
                var path = GetStoragePath(userId);
                // A missing file, an unreadable file, and JSON that deserializes to null all end
                // in defaults. The flag is set in every case, so CurrentConfig does not retry the
                // read.
                if (File.Exists(path))
                {
                    try
                    {
                        string json = File.ReadAllText(path, Encoding.UTF8);
                        var loaded = JsonConvert.DeserializeObject<ChromaTabsConfig>(json);
                        if (loaded != null)
                        {
                            _config = loaded;
                            _isLoaded = true;
                            return;
                        }
                    }
                    catch (Exception) { /* Fail silently, fallback to default */ }
                }
                // Defaults made for a missing or unreadable file never win over the account's
                // copy on the next pull.
                _config = ChromaTabsConfig.CreateDefault();
                _config.UpdatedAt = DateTime.MinValue;
                _isLoaded = true;
            }
        }

        public void SaveLocalConfig(bool stamp = true)
        {
            lock (_lock)
            {
                try
                {
                    var path = GetStoragePath(_currentUserId);
                    // Every save of a local change stamps UpdatedAt. This makes the saved copy win
                    // over an older cloud copy on the next pull; a pulled copy keeps its own stamp.
                    if (stamp) _config.UpdatedAt = DateTime.UtcNow;
                    string json = JsonConvert.SerializeObject(_config, Formatting.Indented);
                    File.WriteAllText(path, json, Encoding.UTF8);
                }
                catch (Exception) { }
            }
        }

        public async Task SaveAndSyncConfigAsync(ChromaTabsConfig newConfig)
        {
            if (newConfig == null) return;

            lock (_lock)
            {
                // The caller's object becomes the live config without being copied, so later
                // changes to that object alter this service's state.
                _config = newConfig;
                SaveLocalConfig();
            }
            
            // The event is raised outside the lock and before the push, so handlers see the new
            // config even when the push fails.
            ConfigChanged?.Invoke(this, EventArgs.Empty);

            await PushToCloudAsync();
        }

        public async Task SyncWithCloudAsync()
        {
            try
            {
                var session = SessionStorageService.LoadSession();
                if (session == null || string.IsNullOrEmpty(session.AccessToken)) return;

                // A null response means there was no session token. It skips the update just as a
                // failure status does.
                var response = await SendAuthenticatedRequestAsync(HttpMethod.Get, $"{SupabaseConfig.Url}/auth/v1/user");

                if (response != null && response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var jobj = JObject.Parse(json);
                    var metadata = jobj["user_metadata"] as JObject;
                    if (metadata != null)
                    {
                        // This is the same key that PushToCloudAsync writes under data.
                        var configToken = metadata["chromatabs_config"];
                        if (configToken != null)
                        {
                            ChromaTabsConfig cloudConfig = null;
                            // Handle cases where configToken is returned as a string vs a direct JSON object
                            if (configToken.Type == JTokenType.String)
                            {
                                cloudConfig = JsonConvert.DeserializeObject<ChromaTabsConfig>(configToken.ToString());
                            }
                            else
                            {
                                cloudConfig = configToken.ToObject<ChromaTabsConfig>();
                            }

                            if (cloudConfig != null)
                            {
                                lock (_lock)
                                {
                                    // Compare UpdatedAt timestamp to decide if cloud is newer
                                    if (cloudConfig.UpdatedAt >= _config.UpdatedAt)
                                    {
                                        _config = cloudConfig;
                                        SaveLocalConfig(stamp: false);
                                    }
                                }

                                // The event fires whenever a remote config parses, even when the
                                // local copy was newer and kept.
                                ConfigChanged?.Invoke(this, EventArgs.Empty);
                            }
                        }
                    }
                }
            }
            catch (Exception) { /* Background sync failure is ignored */ }
        }

        private async Task PushToCloudAsync()
        {
            try
            {
                var session = SessionStorageService.LoadSession();
                if (session == null || string.IsNullOrEmpty(session.AccessToken)) return;

                ChromaTabsConfig configCopy;
                // Only the reference is taken under the lock. Serialization happens outside it, so
                // an edit made in the meantime to that same object can appear in the body.
                lock (_lock) { configCopy = _config; }

                var updateReq = new
                {
                    data = new
                    {
                        chromatabs_config = configCopy
                    }
                };

                string jsonBody = JsonConvert.SerializeObject(updateReq);
                var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                await SendAuthenticatedRequestAsync(HttpMethod.Put, $"{SupabaseConfig.Url}/auth/v1/user", content);
            }
            catch (Exception) { /* Fallback gracefully */ }
        }

        private async Task<HttpResponseMessage> SendAuthenticatedRequestAsync(HttpMethod method, string url, HttpContent content = null)
        {
            var session = SessionStorageService.LoadSession();
            // Returns null when there is no token, and both callers handle that.
            if (session == null || string.IsNullOrEmpty(session.AccessToken)) return null;

            var request = new HttpRequestMessage(method, url);
            request.Headers.Add("apikey", "<API_KEY>");
            request.Headers.Add("Authorization", $"Bearer {session.AccessToken}");
            if (content != null)
            {
                request.Content = content;
            }

            var response = await _httpClient.SendAsync(request);

            // On 401 the session is refreshed and the request resent with the new token. A new
            // message is built because an HttpRequestMessage cannot be sent twice. If the refresh
            // fails or yields no token, the original 401 response is returned.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                if (await SupabaseAuthService.RefreshSessionAsync())
                {
                    var refreshedSession = SessionStorageService.LoadSession();
                    if (refreshedSession != null && !string.IsNullOrEmpty(refreshedSession.AccessToken))
                    {
                        response.Dispose();
                        var retryRequest = new HttpRequestMessage(method, url);
                        retryRequest.Headers.Add("apikey", "<API_KEY>");
                        retryRequest.Headers.Add("Authorization", $"Bearer {refreshedSession.AccessToken}");
                        if (content != null)
                        {
                            retryRequest.Content = content;
                        }
                        return await _httpClient.SendAsync(retryRequest);
                    }
                }
            }

            return response;
        }
    }
}
