/*
 * Tracks which textures the local user has applied and which ones they have rated, keeps both in a
 * JSON file under the roaming application data folder, and reports usage, views and ratings to
 * Supabase REST tables. The constructor loads the file once, and each later change to the
 * in-memory set or dictionary is written back through SaveCache under the same lock.
 * MarkTextureAsUsed updates the local set first and then starts a background report whose
 * isFirstTime flag comes from that set. SubmitTextureRatingAsync depends on both local records: a
 * texture must be marked used and not yet rated before any request is sent. Only a successful
 * PATCH of the aggregate leads to the rating being stored locally and RatingSubmitted being
 * raised.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ALDADOR.Core.Services
{
    public class TextureUsageService
    {
        /// <summary>
        /// Lazy's default mode builds the shared instance once on first access, even if several
        /// threads read Instance at the same moment.
        /// </summary>
        private static readonly Lazy<TextureUsageService> _instance = new Lazy<TextureUsageService>(() => new TextureUsageService());
        public static TextureUsageService Instance => _instance.Value;

        /// <summary>
        /// Raised with the texture id and star count after a rating has been stored locally; it
        /// runs on whichever thread resumes after the awaits in SubmitTextureRatingAsync.
        /// </summary>
        public event Action<string, int>? RatingSubmitted;

        /// <summary>
        /// Both collections compare ids ignoring case, so "Wood01" and "wood01" count as the same
        /// texture for the usage and rating checks and when entries are loaded from the file.
        /// </summary>
        private readonly HashSet<string> _usedTextureIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _userRatings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly string _cacheFilePath;
        /// <summary>
        /// Guards both collections and the cache file. SaveCache takes this lock again while its
        /// callers already hold it, which works because Monitor locks are re-entrant.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// One client is reused for every request this instance sends.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();

        public TextureUsageService()
        {
            // The folder is created here so that SaveCache can later write the file without
            // checking for it.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALDADOR");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            _cacheFilePath = Path.Combine(folder, "used_textures.json");
            LoadCache();
        }

        private void LoadCache()
        {
            // Runs only from the constructor. A missing file leaves both collections empty, and
            // any read or parse error is swallowed, so the service still starts.
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_cacheFilePath))
                    {
                        string json = File.ReadAllText(_cacheFilePath);
                        var data = JObject.Parse(json);
                        
                        // "used" must be a JSON array of ids; anything else is ignored, and empty
                        // entries are skipped.
                        var used = data["used"] as JArray;
                        if (used != null)
                        {
                            foreach (var item in used)
                            {
                                var id = item.ToString();
                                if (!string.IsNullOrEmpty(id)) _usedTextureIds.Add(id);
                            }
                        }

                        // "ratings" maps ids to star counts. Values that do not parse as integers
                        // are dropped: {"t1":4,"t2":"x"} loads only t1.
                        var ratings = data["ratings"] as JObject;
                        if (ratings != null)
                        {
                            foreach (var prop in ratings.Properties())
                            {
                                if (int.TryParse(prop.Value.ToString(), out int val))
                                {
                                    _userRatings[prop.Name] = val;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void SaveCache()
        {
            lock (_lock)
            {
                try
                {
                    // The whole file is rewritten each time in the form
                    // {"used":[...],"ratings":{"id":stars}}, compact, with no indentation.
                    var data = new JObject
                    {
                        ["used"] = JArray.FromObject(_usedTextureIds),
                        ["ratings"] = JObject.FromObject(_userRatings)
                    };
                    File.WriteAllText(_cacheFilePath, data.ToString(Formatting.None));
                }
                catch (Exception)
                {
                }
            }
        }

        public bool IsTextureUsed(string textureId)
        {
            // A blank id always counts as not used.
            if (string.IsNullOrWhiteSpace(textureId)) return false;
            lock (_lock)
            {
                return _usedTextureIds.Contains(textureId);
            }
        }

        public int GetUserRating(string textureId)
        {
            // 0 stands for "not rated"; SubmitTextureRatingAsync tests for a value above 0 to
            // refuse a second rating.
            if (string.IsNullOrWhiteSpace(textureId)) return 0;
            lock (_lock)
            {
                return _userRatings.TryGetValue(textureId, out int val) ? val : 0;
            }
        }

        public void MarkTextureAsUsed(string textureId)
        {
            if (string.IsNullOrWhiteSpace(textureId)) return;

            bool isFirstTime = false;
            lock (_lock)
            {
                // HashSet.Add returns true only when the id was absent, so the file is rewritten
                // only on the first use of each texture.
                isFirstTime = _usedTextureIds.Add(textureId);
                if (isFirstTime)
                {
                    SaveCache();
                }
            }

            // The server report is sent on every call, first use or repeat, and is not awaited;
            // the caller never sees its outcome or errors. isFirstTime tells the server whether to
            // count a new unique user.
            _ = Task.Run(async () =>
            {
                await RecordTextureUsageOnSupabaseAsync(textureId, isFirstTime);
            });
        }

        /// <summary>
        /// First calls the record_texture_usage RPC. If that returns a non-success status, it falls
        /// back to reading the current counters and PATCHing incremented values. Without a session,
        /// only the apikey header is sent. Every exception is swallowed.
        /// </summary>
        private async Task RecordTextureUsageOnSupabaseAsync(string textureId, bool isFirstTime)
        {
            try
            {
                var session = await SessionStorageService.LoadValidSessionAsync();
                var token = session?.AccessToken;

                string rpcUrl = $"{SupabaseConfig.Url}/rest/v1/rpc/record_texture_usage";
                var payload = new { p_texture_id = textureId, p_is_new_user = isFirstTime };

                using var reqRpc = new HttpRequestMessage(HttpMethod.Post, rpcUrl);
                reqRpc.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
                if (!string.IsNullOrEmpty(token))
                {
                    reqRpc.Headers.Add("Authorization", $"Bearer {token}");
                }
                reqRpc.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                using var resRpc = await _httpClient.SendAsync(reqRpc);
                if (resRpc.IsSuccessStatusCode) return;

                // Fallback to PATCH if RPC fails
                string getUrl = $"{SupabaseConfig.Url}/rest/v1/textures?id=eq.{Uri.EscapeDataString(textureId)}&select=downloads_count,unique_users_count";
                using var reqGet = new HttpRequestMessage(HttpMethod.Get, getUrl);
                reqGet.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
                using var resGet = await _httpClient.SendAsync(reqGet);
                
                // Both counters stay 0 when the GET fails or returns no row, so the PATCH then
                // writes downloads_count 1.
                int currentDownloads = 0;
                int currentUsers = 0;
                if (resGet.IsSuccessStatusCode)
                {
                    var jsonStr = await resGet.Content.ReadAsStringAsync();
                    var jArr = JArray.Parse(jsonStr);
                    if (jArr.Count > 0)
                    {
                        currentDownloads = (int?)jArr[0]["downloads_count"] ?? 0;
                        currentUsers = (int?)jArr[0]["unique_users_count"] ?? 0;
                    }
                }

                string patchUrl = $"{SupabaseConfig.Url}/rest/v1/textures?id=eq.{Uri.EscapeDataString(textureId)}";
                using var reqPatch = new HttpRequestMessage(new HttpMethod("PATCH"), patchUrl);
                reqPatch.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
                if (!string.IsNullOrEmpty(token))
                {
                    reqPatch.Headers.Add("Authorization", $"Bearer {token}");
                }
                // Example: with downloads_count 10 and unique_users_count 4, a first use writes 11
                // and 5, while a repeat use writes 11 and 4. The PATCH status is not checked.
                var patchPayload = new
                {
                    downloads_count = currentDownloads + 1,
                    unique_users_count = isFirstTime ? currentUsers + 1 : currentUsers
                };
                reqPatch.Content = new StringContent(JsonConvert.SerializeObject(patchPayload), Encoding.UTF8, "application/json");
                using var resPatch = await _httpClient.SendAsync(reqPatch);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads views_count and PATCHes it back plus one, for example 7 to 8. Unlike the other
        /// writes, it sends no Authorization header. Any error is swallowed, so callers can await
        /// it without a try block.
        /// </summary>
        public async Task RecordTextureViewAsync(string textureId)
        {
            if (string.IsNullOrWhiteSpace(textureId)) return;
            try
            {
                string getUrl = $"{SupabaseConfig.Url}/rest/v1/textures?id=eq.{Uri.EscapeDataString(textureId)}&select=views_count";
                using var reqGet = new HttpRequestMessage(HttpMethod.Get, getUrl);
                reqGet.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
                using var resGet = await _httpClient.SendAsync(reqGet);

                int currentViews = 0;
                if (resGet.IsSuccessStatusCode)
                {
                    var jsonStr = await resGet.Content.ReadAsStringAsync();
                    var jArr = JArray.Parse(jsonStr);
                    if (jArr.Count > 0)
                    {
                        currentViews = (int?)jArr[0]["views_count"] ?? 0;
                    }
                }

                string patchUrl = $"{SupabaseConfig.Url}/rest/v1/textures?id=eq.{Uri.EscapeDataString(textureId)}";
                using var reqPatch = new HttpRequestMessage(new HttpMethod("PATCH"), patchUrl);
                reqPatch.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
                var patchPayload = new { views_count = currentViews + 1 };
                reqPatch.Content = new StringContent(JsonConvert.SerializeObject(patchPayload), Encoding.UTF8, "application/json");
                using var resPatch = await _httpClient.SendAsync(reqPatch);
            }
            catch { }
        }

        public async Task<(bool Success, double NewAverage, int NewCount, string Message)> SubmitTextureRatingAsync(string textureId, int stars)
        {
            // The checks run in this order: id, star range, local usage, then an earlier local
            // rating. Each failure returns zeros and a message before any network call is made.
            if (string.IsNullOrWhiteSpace(textureId))
                return (false, 0, 0, "ID de textura inválido.");
            if (stars < 1 || stars > 5)
                return (false, 0, 0, "A avaliação deve ser entre 1 e 5 estrelas.");

            if (!IsTextureUsed(textureId))
            {
                return (false, 0, 0, "Você precisa aplicar esta textura no projeto antes de avaliá-la.");
            }

            var currentUserRating = GetUserRating(textureId);
            if (currentUserRating > 0)
            {
                return (false, 0, 0, "Você já avaliou este material anteriormente (limite de 1 avaliação por usuário).");
            }

            // The session is loaded outside the try block, so an exception thrown here reaches the
            // caller instead of becoming a failure tuple.
            var session = await SessionStorageService.LoadValidSessionAsync();
            string? token = session?.AccessToken;
            string? userId = session?.UserId;

            try
            {
                string getUrl = $"{SupabaseConfig.Url}/rest/v1/textures?id=eq.{Uri.EscapeDataString(textureId)}&select=rating_avg,rating_count";
                using var reqGet = new HttpRequestMessage(HttpMethod.Get, getUrl);
                reqGet.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
                using var resGet = await _httpClient.SendAsync(reqGet);

                // These defaults apply when the GET fails or returns no row. With a count of 0,
                // the new average is simply the submitted stars, so the 5.0 default never enters
                // the result.
                double currentAvg = 5.0;
                int currentCount = 0;
                if (resGet.IsSuccessStatusCode)
                {
                    var jsonStr = await resGet.Content.ReadAsStringAsync();
                    var jArr = JArray.Parse(jsonStr);
                    if (jArr.Count > 0)
                    {
                        currentAvg = (double?)jArr[0]["rating_avg"] ?? 5.0;
                        currentCount = (int?)jArr[0]["rating_count"] ?? 0;
                    }
                }

                // Running average: avg 4.0 over 3 ratings plus a 5-star rating gives (12 + 5) / 4
                // = 4.25 with count 4.
                double newAvg = currentCount > 0
                                ? ((currentAvg * currentCount) + stars) / (currentCount + 1)
                                : stars;
                int newCount = currentCount + 1;

                string patchUrl = $"{SupabaseConfig.Url}/rest/v1/textures?id=eq.{Uri.EscapeDataString(textureId)}";
                using var reqPatch = new HttpRequestMessage(new HttpMethod("PATCH"), patchUrl);
                reqPatch.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
                if (!string.IsNullOrEmpty(token))
                {
                    reqPatch.Headers.Add("Authorization", $"Bearer {token}");
                }
                var patchPayload = new { rating_avg = newAvg, rating_count = newCount };
                reqPatch.Content = new StringContent(JsonConvert.SerializeObject(patchPayload), Encoding.UTF8, "application/json");
                using var resPatch = await _httpClient.SendAsync(reqPatch);
                if (!resPatch.IsSuccessStatusCode)
                    return (false, 0, 0, "Não foi possível registrar a avaliação. Tente novamente.");

                // The per-user row in asset_ratings is best effort: its status and exceptions are
                // ignored, so the rating still counts as a success. user_id is sent as null when
                // the session has none.
                try
                {
                    string insertUrl = $"{SupabaseConfig.Url}/rest/v1/asset_ratings";
                    using var reqRating = new HttpRequestMessage(HttpMethod.Post, insertUrl);
                    reqRating.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
                    if (!string.IsNullOrEmpty(token))
                    {
                        reqRating.Headers.Add("Authorization", $"Bearer {token}");
                    }
                    var insertPayload = new
                    {
                        asset_code = textureId,
                        stars = stars,
                        user_id = !string.IsNullOrEmpty(userId) ? userId : null
                    };
                    reqRating.Content = new StringContent(JsonConvert.SerializeObject(insertPayload), Encoding.UTF8, "application/json");
                    await _httpClient.SendAsync(reqRating);
                }
                catch { }

                // The rating is recorded locally only after the aggregate PATCH succeeded. From
                // then on, later submissions for the same texture stop at the "already rated"
                // guard.
                lock (_lock)
                {
                    _userRatings[textureId] = stars;
                    SaveCache();
                }
                RatingSubmitted?.Invoke(textureId, stars);

                return (true, newAvg, newCount, "Avaliação registrada com sucesso!");
            }
            catch (Exception)
            {
                // An exception from the GET, the JSON parse or the PATCH returns the same failure
                // message as a rejected PATCH.
                return (false, 0, 0, "Não foi possível registrar a avaliação. Tente novamente.");
            }
        }
    }
}
