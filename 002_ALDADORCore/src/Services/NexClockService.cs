/*
 * Keeps one time-tracking record per signed-in user and mirrors a summary of it to that user's
 * account. The record holds the enabled and paused flags, running active and idle totals,
 * per-version summaries, recent sessions and work sessions, and it lives in a JSON file chosen
 * from the user id in the stored login session. InitializeForCurrentUser loads that file; each
 * mutator then changes _config under _lock, saves it, and raises ConfigChanged or DataUpdated
 * outside the lock. Most mutators also start PushToCloudAsync, which writes a compact summary to
 * the user's Supabase Auth metadata, while SyncWithCloudAsync pulls totals back only when the
 * cloud's total is larger. The file and network steps catch their own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ALDADOR.Core.Models;

namespace ALDADOR.Core.Services
{
    public class NexClockService
    {
        /// <summary>
        /// Instance is created once on first access, and its constructor immediately loads the
        /// current user's data.
        /// </summary>
        private static readonly Lazy<NexClockService> _instance = new Lazy<NexClockService>(() => new NexClockService());
        
        public static NexClockService Instance => _instance.Value;

        /// <summary>
        /// ConfigChanged follows changes to flags or a full config replacement, and DataUpdated
        /// follows changes to totals or sessions. Both are raised after the lock is released, so
        /// handlers can call back into this service.
        /// </summary>
        public event EventHandler? ConfigChanged;
        public event EventHandler? DataUpdated;

        public ALDADOR.Core.Models.NexClockConfig CurrentConfig
        {
            get
            {
                // If the data was dropped after a user switch, this getter reloads it first. It
                // returns the same object the service keeps changing, so callers see later updates
                // directly.
                lock (_lock)
                {
                    if (!_isLoaded)
                    {
                        InitializeForCurrentUser();
                    }
                    return _config;
                }
            }
        }

        /// <summary>
        /// A single HttpClient is shared by every cloud request this instance makes.
        /// </summary>
        private readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient();
        private readonly object _lock = new object();
        private ALDADOR.Core.Models.NexClockConfig _config = ALDADOR.Core.Models.NexClockConfig.CreateDefault();
        private string? _currentUserId = null;
        /// <summary>
        /// _isLoaded is false from the moment a new user id is recorded until LoadLocalConfig
        /// finishes, and CurrentConfig uses that to trigger a load.
        /// </summary>
        private bool _isLoaded = false;

        public NexClockService()
        {
            InitializeForCurrentUser();
        }

        private static string GetStoragePath(string? userId)
        {
            var aldadorDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALDADOR");
            if (!System.IO.Directory.Exists(aldadorDir))
            {
                try { System.IO.Directory.CreateDirectory(aldadorDir); } catch { }
            }
            
            // A null or blank id maps to "global". For example, the id "abc" gives
            // nexclock_abc.json, and signed-out use gives nexclock_global.json.
            string safeUserId = string.IsNullOrWhiteSpace(userId) ? "global" : userId;
            return System.IO.Path.Combine(aldadorDir, $"nexclock_{safeUserId}.json");
        }

        public void InitializeForCurrentUser()
        {
            var session = ALDADOR.Core.Services.SessionStorageService.LoadSession();
            string? userId = session?.UserId;

            lock (_lock)
            {
                // The same user with data already loaded returns without doing anything. A
                // different id, including a change to null on sign-out, leads to a reload from
                // that user's file.
                if (_currentUserId == userId && _isLoaded)
                {
                    return;
                }
                _currentUserId = userId;
                _isLoaded = false;
            }

            LoadLocalConfig(userId);
            // The sync runs without being awaited; it catches its own exceptions, so nothing
            // escapes from here.
            _ = SyncWithCloudAsync();
        }

        private void LoadLocalConfig(string? userId)
        {
            lock (_lock)
            {
                string filePath = GetStoragePath(userId);
                if (System.IO.File.Exists(filePath))
                {
                    try
                    {
                        string json = System.IO.File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                        // A missing file, unreadable JSON or a null result all fall through to a
                        // default config. A broken file is then replaced by the defaults on the
                        // next save, but a file that is locked for a moment is left as it is.
                        var config = Newtonsoft.Json.JsonConvert.DeserializeObject<ALDADOR.Core.Models.NexClockConfig>(json);
                        if (config != null)
                        {
                            _config = config;
                            EnsureVersionStats(_config);
                            _isLoaded = true;
                            return;
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        // Still not loaded: saves skip the file, and CurrentConfig reads it again.
                        _config = ALDADOR.Core.Models.NexClockConfig.CreateDefault();
                        return;
                    }
                    catch (Exception) { }
                }

                _config = ALDADOR.Core.Models.NexClockConfig.CreateDefault();
                _isLoaded = true;
            }
        }

        private static void EnsureVersionStats(ALDADOR.Core.Models.NexClockConfig config)
        {
            if (config.VersionStats == null)
            {
                // The dictionary ignores case, so "revit 2024" and "Revit 2024" refer to the same
                // entry.
                config.VersionStats = new Dictionary<string, ALDADOR.Core.Models.NexClockVersionSummary>(StringComparer.OrdinalIgnoreCase);
            }

            // Missing entries for these five versions are added with zero counts, while existing
            // entries are left untouched. The version summaries therefore always list them, even
            // if they were never used.
            var defaultVersions = new[] { "Revit 2023", "Revit 2024", "Revit 2025", "Revit 2026", "Revit 2027" };
            foreach (var v in defaultVersions)
            {
                if (!config.VersionStats.ContainsKey(v))
                {
                    config.VersionStats[v] = new ALDADOR.Core.Models.NexClockVersionSummary
                    {
                        RevitVersion = v,
                        ActiveSeconds = 0,
                        IdleSeconds = 0,
                        TotalSessionsCount = 0
                    };
                }
            }
        }

        public void SaveLocalConfig()
        {
            lock (_lock)
            {
                // Until the current user's file is loaded, _config is not that user's record.
                if (!_isLoaded) return;
                try
                {
                    string filePath = GetStoragePath(_currentUserId);
                    // Every save stamps UpdatedAt in UTC. Callers already inside _lock can call
                    // this method, because Monitor locks can be re-entered by the same thread.
                    _config.UpdatedAt = DateTime.UtcNow;
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(_config, Newtonsoft.Json.Formatting.Indented);
                    // A failed write is ignored, and the changes remain only in memory until a
                    // later save succeeds.
                    System.IO.File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
                }
                catch (Exception) { }
            }
        }

        public async Task SaveAndSyncConfigAsync(ALDADOR.Core.Models.NexClockConfig newConfig)
        {
            if (newConfig == null) return;

            lock (_lock)
            {
                // The whole config is replaced, including sessions and totals, and the caller's
                // object becomes the live config from here on.
                _config = newConfig;
                EnsureVersionStats(_config);
                SaveLocalConfig();
            }

            ConfigChanged?.Invoke(this, EventArgs.Empty);
            DataUpdated?.Invoke(this, EventArgs.Empty);

            // Unlike the other mutators, this method awaits the push, so its Task completes only
            // after the cloud request has been attempted.
            await PushToCloudAsync();
        }

        public void SetEnabled(bool enabled)
        {
            lock (_lock)
            {
                _config.IsEnabled = enabled;
                // Turning tracking off also clears the paused flag, so re-enabling starts
                // unpaused. Turning it on leaves the paused flag as it is.
                if (!enabled)
                {
                    _config.IsPaused = false;
                }
                SaveLocalConfig();
            }

            ConfigChanged?.Invoke(this, EventArgs.Empty);
            _ = PushToCloudAsync();
        }

        public void SetPaused(bool isPaused)
        {
            lock (_lock)
            {
                _config.IsPaused = isPaused;
                SaveLocalConfig();
            }
            // No cloud push here, since the pause flag is not part of the summary PushToCloudAsync
            // sends.
            ConfigChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RecordSession(ALDADOR.Core.Models.NexClockSession session)
        {
            if (session == null) return;

            lock (_lock)
            {
                if (_config.Sessions == null)
                {
                    _config.Sessions = new List<ALDADOR.Core.Models.NexClockSession>();
                }

                // The newest session goes first, so trimming from the end drops the oldest. For
                // example, with 251 entries, RemoveRange(250, 1) removes the last one.
                _config.Sessions.Insert(0, session);
                if (_config.Sessions.Count > 250)
                {
                    _config.Sessions.RemoveRange(250, _config.Sessions.Count - 250);
                }

                _config.TotalActiveSeconds += session.ActiveSeconds;
                _config.TotalIdleSeconds += session.IdleSeconds;

                EnsureVersionStats(_config);
                string ver = session.RevitVersion;
                // A session without a version still counts toward the overall totals but not
                // toward any version entry.
                if (!string.IsNullOrEmpty(ver))
                {
                    if (!_config.VersionStats.TryGetValue(ver, out var summary))
                    {
                        summary = new ALDADOR.Core.Models.NexClockVersionSummary { RevitVersion = ver };
                        _config.VersionStats[ver] = summary;
                    }
                    summary.ActiveSeconds += session.ActiveSeconds;
                    summary.IdleSeconds += session.IdleSeconds;
                    summary.TotalSessionsCount++;
                }

                SaveLocalConfig();
            }

            DataUpdated?.Invoke(this, EventArgs.Empty);
            _ = PushToCloudAsync();
        }

        public void SaveOrUpdateWorkSession(ALDADOR.Core.Models.NexClockWorkSession workSession)
        {
            if (workSession == null) return;

            lock (_lock)
            {
                if (_config.WorkSessions == null)
                {
                    _config.WorkSessions = new List<ALDADOR.Core.Models.NexClockWorkSession>();
                }

                // An existing Id is replaced where it already sits, and a new one is added at the
                // front. The cap of 100 then drops the oldest entries from the end.
                int idx = _config.WorkSessions.FindIndex(w => w.Id == workSession.Id);
                if (idx >= 0)
                {
                    _config.WorkSessions[idx] = workSession;
                }
                else
                {
                    _config.WorkSessions.Insert(0, workSession);
                }

                if (_config.WorkSessions.Count > 100)
                {
                    _config.WorkSessions.RemoveRange(100, _config.WorkSessions.Count - 100);
                }

                SaveLocalConfig();
            }

            DataUpdated?.Invoke(this, EventArgs.Empty);
            _ = PushToCloudAsync();
        }

        public void DeleteWorkSessionsForDate(DateTime date)
        {
            lock (_lock)
            {
                if (_config.WorkSessions != null)
                {
                    // Only the calendar date of the given date is used. StartTime is converted to
                    // local time before comparing, so a session counts toward the local day on
                    // which it started.
                    _config.WorkSessions.RemoveAll(ws => ws.StartTime.ToLocalTime().Date == date.Date);
                }
                SaveLocalConfig();
            }

            DataUpdated?.Invoke(this, EventArgs.Empty);
            _ = PushToCloudAsync();
        }

        public void AccumulateLiveTime(string revitVersion, bool isActive, long seconds)
        {
            // Zero or negative amounts are ignored.
            if (seconds <= 0) return;

            lock (_lock)
            {
                if (isActive)
                {
                    _config.TotalActiveSeconds += seconds;
                }
                else
                {
                    _config.TotalIdleSeconds += seconds;
                }

                EnsureVersionStats(_config);
                if (!string.IsNullOrEmpty(revitVersion))
                {
                    if (!_config.VersionStats.TryGetValue(revitVersion, out var summary))
                    {
                        summary = new ALDADOR.Core.Models.NexClockVersionSummary { RevitVersion = revitVersion };
                        _config.VersionStats[revitVersion] = summary;
                    }

                    if (isActive) summary.ActiveSeconds += seconds;
                    else summary.IdleSeconds += seconds;
                }
            }
            // This method only updates memory and raises DataUpdated. The new time reaches disk
            // when SaveLocalConfig next runs and reaches the cloud on the next push.
            DataUpdated?.Invoke(this, EventArgs.Empty);
        }

        public async Task SyncWithCloudAsync()
        {
            try
            {
                var session = ALDADOR.Core.Services.SessionStorageService.LoadSession();
                if (session == null || string.IsNullOrEmpty(session.AccessToken)) return;

                using var response = await SendAuthenticatedRequestAsync(
                    System.Net.Http.HttpMethod.Get,
                    $"{SupabaseConfig.Url}/auth/v1/user");

                if (response != null && response.IsSuccessStatusCode)
                {
                    string responseJson = await response.Content.ReadAsStringAsync();
                    var userJson = Newtonsoft.Json.Linq.JObject.Parse(responseJson);
                    var cloudMetadata = userJson["user_metadata"] as Newtonsoft.Json.Linq.JObject;
                    // nexclock_summary is read first, with nexclock_data as the fallback. When the
                    // value is a JSON string, as PushToCloudAsync writes it, ToString returns that
                    // JSON text for parsing.
                    var cloudNexClock = cloudMetadata?["nexclock_summary"] ?? cloudMetadata?["nexclock_data"];

                    if (cloudNexClock != null)
                    {
                        try
                        {
                            var parsedConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<ALDADOR.Core.Models.NexClockConfig>(cloudNexClock.ToString());
                            if (parsedConfig != null)
                            {
                                lock (_lock)
                                {
                                    // The cloud wins only when its total is strictly larger; for
                                    // example, a cloud total of 5400 against a local 3600 is
                                    // adopted. Only the two totals and IsEnabled are copied, while
                                    // sessions and version stats stay local.
                                    if (parsedConfig.TotalSeconds > _config.TotalSeconds)
                                    {
                                        _config.TotalActiveSeconds = parsedConfig.TotalActiveSeconds;
                                        _config.TotalIdleSeconds = parsedConfig.TotalIdleSeconds;
                                        _config.IsEnabled = parsedConfig.IsEnabled;
                                        SaveLocalConfig();
                                    }
                                }
                                
                                // Both events fire whenever cloud data was parsed, even if the
                                // local values were kept.
                                DataUpdated?.Invoke(this, EventArgs.Empty);
                                ConfigChanged?.Invoke(this, EventArgs.Empty);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception) { }
        }

        private async Task PushToCloudAsync()
        {
            try
            {
                var session = ALDADOR.Core.Services.SessionStorageService.LoadSession();
                if (session == null || string.IsNullOrEmpty(session.AccessToken)) return;

                bool active;
                long activeSec, idleSec;
                DateTime updatedAt;
                lock (_lock)
                {
                    // The values are read under the lock and the network call runs after it is
                    // released. UpdatedAt is changed in memory here but is not saved to disk.
                    _config.UpdatedAt = DateTime.UtcNow;
                    active = _config.IsEnabled;
                    activeSec = _config.TotalActiveSeconds;
                    idleSec = _config.TotalIdleSeconds;
                    updatedAt = _config.UpdatedAt;
                }

                var compactSummary = new
                {
                    is_enabled = active,
                    total_active_seconds = activeSec,
                    total_idle_seconds = idleSec,
                    updated_at = updatedAt
                };

                // The summary is serialized to a string, so the metadata key holds JSON text
                // rather than a nested object.
                string compactJson = Newtonsoft.Json.JsonConvert.SerializeObject(compactSummary);
                // Supabase Auth's update-user endpoint stores the contents of "data" in the user's
                // user_metadata.
                var updatePayload = new Newtonsoft.Json.Linq.JObject
                {
                    ["data"] = new Newtonsoft.Json.Linq.JObject
                    {
                        ["nexclock_summary"] = compactJson
                    }
                };

                var content = new System.Net.Http.StringContent(
                    updatePayload.ToString(),
                    System.Text.Encoding.UTF8,
                    "application/json");

                // The response is not checked; a failed push leaves the cloud copy as it was.
                using var pushResponse = await SendAuthenticatedRequestAsync(
                    System.Net.Http.HttpMethod.Put,
                    $"{SupabaseConfig.Url}/auth/v1/user",
                    content);
            }
            catch (Exception) { }
        }

        private async Task<System.Net.Http.HttpResponseMessage?> SendAuthenticatedRequestAsync(System.Net.Http.HttpMethod method, string url, System.Net.Http.HttpContent? content = null)
        {
            try
            {
                var session = await ALDADOR.Core.Services.SessionStorageService.LoadValidSessionAsync();
                // Returns null when nobody is signed in or when sending throws, so callers must
                // check for null before reading the response.
                if (session == null || string.IsNullOrEmpty(session.AccessToken)) return null;

                using (var request = new System.Net.Http.HttpRequestMessage(method, url))
                {
                    // Supabase Auth requires both the project apikey header and the user's bearer
                    // token on this endpoint.
                    request.Headers.Add("apikey", "YOUR_SUPABASE_PUBLISHABLE_KEY");
                    request.Headers.Add("Authorization", $"Bearer {session.AccessToken}");
                    if (content != null)
                    {
                        request.Content = content;
                    }

                    // The request is disposed once sending completes, and the returned response
                    // belongs to the caller.
                    return await _httpClient.SendAsync(request);
                }
            }
            catch { return null; }
        }
    }
}
