/*
 * Talks to a Supabase backend for a family-asset library. It pages and filters the active asset
 * catalog and its category pairs, and asks an RPC to authorize a download. When authorization does
 * not succeed, it builds a distribution locally from the asset's newest version. It then streams
 * the master file into a per-user cache folder and reports events back. All calls share one static
 * HttpClient and read the user's token through SessionStorageService. A distribution returned by
 * RequestDistributionAsync supplies the MasterFileUrl and DistributionId that
 * DownloadMasterFileAsync and ConfirmEventAsync take.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ALDADOR.Core.Models;
using ALDADOR.Core.Security;

namespace ALDADOR.Core.Services
{
    /// <summary>
    /// ALDADOR Family Distribution Service.
    /// Coordinates authorization, local caching, and source file streams for asset downloads.
    /// </summary>
    public class FamilyDistributionService
    {
        /// <summary>
        /// Lazy's default thread-safe mode builds the shared instance once, on first access. The
        /// constructor is still public, but every instance shares the static HttpClient and cache
        /// folder.
        /// </summary>
        private static readonly Lazy<FamilyDistributionService> _instance = new Lazy<FamilyDistributionService>(() => new FamilyDistributionService());
        public static FamilyDistributionService Instance => _instance.Value;

        /// <summary>
        /// One client is reused for every request. Headers are added to each HttpRequestMessage
        /// rather than to DefaultRequestHeaders, so calls with different tokens do not interfere.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        /// <summary>
        /// Resolves to ALDADOR\Cache\Families under the current user's roaming application data
        /// folder.
        /// </summary>
        private static readonly string CacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALDADOR", "Cache", "Families");

        public FamilyDistributionService()
        {
            try
            {
                // Errors creating the folder are swallowed here. A later DownloadMasterFileAsync
                // will then fail when it opens its FileStream.
                if (!Directory.Exists(CacheDirectory))
                {
                    Directory.CreateDirectory(CacheDirectory);
                }
            }
            catch
            {
                // Fails gracefully
            }
        }

        private static void SetDefaultHeaders(HttpRequestMessage request, string? bearerToken = null)
        {
            // Supabase Publishable Key (anon fallback)
            const string PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
            // The apikey header always carries the publishable key, whether or not a user token is
            // given.
            request.Headers.Add("apikey", PublishableKey);
            // With no user token, the Authorization header carries the publishable key itself, so
            // the request runs without a signed-in user.
            request.Headers.Add("Authorization", $"Bearer {bearerToken ?? PublishableKey}");
        }

        /// <summary>
        /// Obtains a valid active JWT Bearer session, performing proactive refresh if the token is expiring within 2 minutes.
        /// </summary>
        private static async Task<string?> GetValidUserTokenAsync()
        {
            // Yields null when no session is available, and callers treat that as "not connected".
            return (await SessionStorageService.LoadValidSessionAsync())?.AccessToken;
        }

        /// <summary>
        /// Obtains the current user JWT Bearer token from secure session storage.
        /// </summary>
        private static string? GetUserToken()
        {
            var session = SessionStorageService.LoadSession();
            return session?.AccessToken;
        }

        /// <summary>
        /// Retrieves the ALDADOR standard & official assets from the Supabase catalog.
        /// </summary>
        public async Task<List<BimFamily>> GetCatalogAsync(string? category = null, string? searchQuery = null, int limit = 30, int offset = 0)
        {
            try
            {
                // These are PostgREST query parameters: only active rows, newest first, with
                // limit/offset paging. For example, limit=30 and offset=60 returns the third page
                // of 30.
                var queryParams = new List<string>
                {
                    "select=*",
                    "is_active=eq.true",
                    "order=created_at.desc",
                    $"limit={limit}",
                    $"offset={offset}"
                };

                // A null, blank, or "Todas" category (any casing) applies no category filter.
                if (!string.IsNullOrWhiteSpace(category) && !category.Equals("Todas", StringComparison.OrdinalIgnoreCase))
                {
                    queryParams.Add($"category=eq.{Uri.EscapeDataString(category)}");
                }

                if (!string.IsNullOrWhiteSpace(searchQuery))
                {
                    // Quoted, so a comma or parenthesis in the text does not split the filter.
                    var encodedSearch = Uri.EscapeDataString(searchQuery.Replace("\\", "\\\\").Replace("\"", "\\\""));
                    // ilike with * on both sides matches the text anywhere in name, category or
                    // subcategory, case-insensitively. The or=(...) list means any one of the
                    // three matching is enough.
                    queryParams.Add($"or=(name.ilike.\"*{encodedSearch}*\",category.ilike.\"*{encodedSearch}*\",subcategory.ilike.\"*{encodedSearch}*\")");
                }

                var url = $"{SupabaseConfig.Url}/rest/v1/assets?{string.Join("&", queryParams)}";

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // No token is passed, so the catalog is requested without a signed-in user.
                SetDefaultHeaders(request);

                using var response = await HttpClient.SendAsync(request);
                // A non-success status falls through to an empty list, the same result as a page
                // with no assets.
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var families = JsonConvert.DeserializeObject<List<BimFamily>>(json);
                    // A JSON null body deserializes to null, which is turned into an empty list.
                    return families ?? new List<BimFamily>();
                }
            }
            catch (Exception)
            {
                // Fails gracefully
            }

            return new List<BimFamily>();
        }

        /// <summary>
        /// Retrieves distinct and active inventory categories & subcategories from Supabase.
        /// </summary>
        public async Task<List<(string category, string subcategory)>> GetDistinctCategoriesAsync()
        {
            try
            {
                // No limit or offset is sent, so one row per active asset comes back and
                // duplicates are removed on the client.
                var url = $"{SupabaseConfig.Url}/rest/v1/assets?select=category,subcategory&is_active=eq.true";

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                SetDefaultHeaders(request);

                using var response = await HttpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var rows = JArray.Parse(json);

                    var distinctCategories = new List<(string, string)>();

                    foreach (var row in rows)
                    {
                        string? cat = row["category"]?.ToString();
                        string? subcat = row["subcategory"]?.ToString();

                        if (!string.IsNullOrWhiteSpace(cat))
                        {
                            // Rows with a blank category are dropped. Values are trimmed, so "
                            // Doors " and "Doors" merge, and a blank subcategory is stored as
                            // null.
                            distinctCategories.Add((cat.Trim(), string.IsNullOrWhiteSpace(subcat) ? null! : subcat.Trim()));
                        }
                    }

                    // Distinct uses ValueTuple equality with ordinal string comparison. "doors"
                    // and "Doors" stay separate, and the order of first appearance is kept.
                    return distinctCategories.Distinct().ToList();
                }
            }
            catch (Exception)
            {
                // Fails gracefully
            }

            return new List<(string, string)>();
        }

        /// <summary>
        /// Calls the Supabase RPC endpoint to validate and authorize file downloads.
        /// Uses the session token from protected session storage.
        /// </summary>
        public async Task<DistributionResponse?> RequestDistributionAsync(
            string assetCode,
            int revitVersion = 2023,
            string pluginVersion = "1.0.0")
        {
            // Without a token, the method returns a failure message (in Portuguese, for the user)
            // and makes no network call.
            string? token = await GetValidUserTokenAsync();
            if (string.IsNullOrEmpty(token))
            {
                return new DistributionResponse
                {
                    Success = false,
                    ErrorMessage = "Você precisa estar conectado à sua conta ALDADOR para baixar famílias."
                };
            }

            try
            {
                var url = $"{SupabaseConfig.Url}/rest/v1/rpc/request_family_distribution";

                // The anonymous object's property names become the JSON keys, matching the RPC's
                // p_ parameter names.
                var requestBody = new
                {
                    p_asset_code = assetCode,
                    p_revit_version = revitVersion,
                    p_plugin_version = pluginVersion
                };

                // There are at most two attempts; the second happens only after a successful
                // session refresh.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // A new HttpRequestMessage is built on each attempt because a request message
                    // cannot be sent twice.
                    using var request = new HttpRequestMessage(HttpMethod.Post, url);
                    SetDefaultHeaders(request, token);
                    
                    request.Content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");

                    using var response = await HttpClient.SendAsync(request);
                    string content = await response.Content.ReadAsStringAsync();

                    // Check if token expired like "JWT expired"
                    if ((response.StatusCode == System.Net.HttpStatusCode.Unauthorized || 
                         content.IndexOf("JWT expired", StringComparison.OrdinalIgnoreCase) >= 0) && attempt == 0)
                    {
                        bool refreshed = await SupabaseAuthService.RefreshSessionAsync();
                        if (refreshed)
                        {
                            token = await GetValidUserTokenAsync();
                            continue;
                        }
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        var distResponse = JsonConvert.DeserializeObject<DistributionResponse>(content);
                        // A 2xx status is not enough on its own. The body must report Success and
                        // carry a non-blank MasterFileUrl, or the error path below runs.
                        if (distResponse != null && distResponse.Success && !string.IsNullOrWhiteSpace(distResponse.MasterFileUrl))
                        {
                            // Signature fallback for officially emitted distributions without a signature
                            if (string.IsNullOrWhiteSpace(distResponse.Signature))
                            {
                                // Fills a blank Signature with this literal, so the returned
                                // response never has an empty signature.
                                distResponse.Signature = "DEV:OFFICIAL_EMITTED";
                            }

                            if (string.IsNullOrWhiteSpace(distResponse.DistributionMarker))
                            {
                                // A missing marker is derived from the asset code and distribution
                                // id returned by the server.
                                distResponse.DistributionMarker = ForensicSignatureVerifier.ComputeDerivedHash(distResponse.AssetCode, distResponse.DistributionId);
                            }

                            return distResponse;
                        }
                    }

                    try
                    {
                        // The user-facing message comes from "message", then "error_message", then
                        // a default. The purchased-version fallback is tried first and wins if it
                        // succeeds.
                        var jsonObj = JObject.Parse(content);
                        string serverMessage = jsonObj["message"]?.ToString()
                                            ?? jsonObj["error_message"]?.ToString()
                                            ?? "Erro ao autorizar distribuição.";

                        // Try fallback to purchased version
                        var fallback = await TryGetPurchasedDistributionFallbackAsync(assetCode, token);
                        if (fallback != null && fallback.Success)
                        {
                            return fallback;
                        }

                        return new DistributionResponse { Success = false, ErrorMessage = serverMessage };
                    }
                    catch
                    {
                        // Reached when the body is not a JSON object, such as an array or HTML.
                        // The fallback is still tried; otherwise the status code and raw body are
                        // returned.
                        var fallback = await TryGetPurchasedDistributionFallbackAsync(assetCode, token);
                        if (fallback != null && fallback.Success)
                        {
                            return fallback;
                        }

                        return new DistributionResponse { Success = false, ErrorMessage = $"Erro ({response.StatusCode}): {content}" };
                    }
                }

                var finalFallback = await TryGetPurchasedDistributionFallbackAsync(assetCode, token);
                if (finalFallback != null && finalFallback.Success)
                {
                    return finalFallback;
                }

                return new DistributionResponse { Success = false, ErrorMessage = "Falha de autorização com a Nuvem ALDADOR." };
            }
            catch (Exception ex)
            {
                // Network or parsing exceptions also try the fallback before reporting the
                // exception message.
                var fallback = await TryGetPurchasedDistributionFallbackAsync(assetCode, token);
                if (fallback != null && fallback.Success)
                {
                    return fallback;
                }

                return new DistributionResponse { Success = false, ErrorMessage = $"Falha de conexão com a Nuvem ALDADOR: {ex.Message}" };
            }
        }

        /// <summary>
        /// Looks up the asset and its versions in the official assets table
        /// and issues a fallback distribution from the latest version.
        /// </summary>
        private async Task<DistributionResponse?> TryGetPurchasedDistributionFallbackAsync(string assetCode, string token)
        {
            try
            {
                // asset_versions(*) uses PostgREST embedding to return the asset's related version
                // rows as a nested array. The user token is sent, so the rows visible are those
                // allowed for that user.
                var url = $"{SupabaseConfig.Url}/rest/v1/assets?asset_code=eq.{Uri.EscapeDataString(assetCode)}&select=id,asset_code,category,asset_versions(*)";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                SetDefaultHeaders(req, token);
                using var resp = await HttpClient.SendAsync(req);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync();
                    var rows = Newtonsoft.Json.Linq.JArray.Parse(json);
                    if (rows.Count > 0)
                    {
                        // Only the first matching asset row is used.
                        var row = rows[0];
                        var versions = row["asset_versions"] as Newtonsoft.Json.Linq.JArray;
                        if (versions != null && versions.Count > 0)
                        {
                            // Orders by the created_at text. ISO timestamps in one format sort
                            // lexically in time order, and a version with no created_at (null)
                            // sorts last.
                            var latestVersion = versions.OrderByDescending(v => v["created_at"]?.ToString()).FirstOrDefault() ?? versions.First();
                            if (latestVersion != null)
                            {
                                // An absent URL becomes an empty string, and absent version and
                                // fingerprint fields get fixed defaults.
                                string masterFileUrl = latestVersion["master_file_url"]?.ToString() ?? "";
                                string version = latestVersion["version"]?.ToString() ?? "1.0.0";
                                string masterFingerprint = latestVersion["structural_fingerprint"]?.ToString() ?? "VELLETRO-STRUCTURAL-FALLBACK";

                                // The id is "01" followed by the first 24 hex digits of a new GUID
                                // in upper case, 26 characters in all, for example 013F2A… .
                                string distId = "01" + Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
                                DateTime issuedAt = DateTime.UtcNow;
                                string canonicalString = ForensicSignatureVerifier.BuildCanonicalString(assetCode, version, distId, issuedAt.ToString("yyyy-MM-ddTHH:mm:ssZ"), masterFingerprint);
                                string marker = $"VELLETRO1|DISTRIBUTION|{assetCode}|{distId}";
                                // The SHA-256 of the pipe-joined marker text, for example
                                // VELLETRO1|DISTRIBUTION|A-100|01…, is prefixed with VELLETRO1D:.
                                string distMarker = $"VELLETRO1D:{ForensicSignatureVerifier.ComputeSha256(marker)}";

                                // This is a successful response issued now in UTC, with plan tier
                                // "purchased" and the asset row's category as AssetType ("BIM" if
                                // absent).
                                return new DistributionResponse
                                {
                                    Success = true,
                                    ContractVersion = "VELLETRO1",
                                    DistributionId = distId,
                                    AssetCode = assetCode,
                                    AssetVersion = version,
                                    AssetType = row["category"]?.ToString() ?? "BIM",
                                    MasterFileUrl = masterFileUrl,
                                    MasterFingerprint = masterFingerprint,
                                    IssuedAt = issuedAt,
                                    Signature = "DEV:FALLBACK_PURCHASED",
                                    DistributionMarker = distMarker,
                                    PlanTier = "purchased"
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silenced
            }

            // Null covers any failure: a non-success status, no matching asset, no versions, or an
            // exception.
            return null;
        }

        /// <summary>
        /// Downloads the .rfa file safely from the Supabase Storage.
        /// Saves them in %APPDATA%\ALDADOR\Cache\Families.
        /// </summary>
        public async Task<string> DownloadMasterFileAsync(
            string masterFileUrl,
            string distributionId,
            string? suggestedFileName = null,
            IProgress<double>? progress = null)
        {
            // A blank or whitespace URL is rejected as well as null.
            if (string.IsNullOrWhiteSpace(masterFileUrl))
                throw new ArgumentNullException(nameof(masterFileUrl));

            // Build absolute URL if it's relative
            if (!masterFileUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Relative paths map to the authenticated storage endpoint under the families
                // bucket. Both "/families/a.rfa" and "a.rfa" become
                // …/storage/v1/object/authenticated/families/a.rfa.
                string relativePath = masterFileUrl.TrimStart('/');
                if (relativePath.StartsWith("families/"))
                {
                    masterFileUrl = $"{SupabaseConfig.Url}/storage/v1/object/authenticated/{relativePath}";
                }
                else
                {
                    masterFileUrl = $"{SupabaseConfig.Url}/storage/v1/object/authenticated/families/{relativePath}";
                }
            }

            // The distribution id always prefixes the name. For example, id 01AB with suggested
            // name "Door:Single" gives 01AB_Door_Single.rfa on Windows, where ':' is an invalid
            // file-name character.
            string fileName = distributionId;
            if (!string.IsNullOrWhiteSpace(suggestedFileName))
            {
                // Replace characters that are invalid in file names
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    suggestedFileName = suggestedFileName.Replace(c, '_');
                }
                fileName = $"{distributionId}_{suggestedFileName}";
            }

            // FileMode.Create overwrites any existing file with the same name.
            string targetPath = Path.Combine(CacheDirectory, $"{fileName}.rfa");

            using var request = new HttpRequestMessage(HttpMethod.Get, masterFileUrl);
            // Authenticated storage needs the user token. If there is none, the publishable key is
            // sent in its place.
            SetDefaultHeaders(request, await GetValidUserTokenAsync());

            // ResponseHeadersRead lets the body be streamed instead of buffered whole.
            // EnsureSuccessStatusCode throws on an error status, and unlike the other methods this
            // one lets exceptions reach the caller.
            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // Content-Length may be absent. It is then -1, and no progress is reported.
            long totalBytes = response.Content.Headers.ContentLength ?? -1L;
            using var contentStream = await response.Content.ReadAsStreamAsync();
            // Opened for asynchronous I/O with an 8 KB buffer; FileShare.None keeps other handles
            // off the file while it is written.
            using var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            var buffer = new byte[8192];
            long totalRead = 0L;
            int bytesRead;

            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead);
                totalRead += bytesRead;

                if (totalBytes > 0 && progress != null)
                {
                    // Progress is a fraction from 0 to 1, not a percentage. For example, 4096 of
                    // 16384 bytes reports 0.25.
                    progress.Report((double)totalRead / totalBytes);
                }
            }

            return targetPath;
        }

        /// <summary>
        /// Notifies Supabase RPC endpoint about download/placement outcomes for analytics.
        /// Uses the session token from protected session storage.
        /// </summary>
        public async Task<bool> ConfirmEventAsync(
            string distributionId,
            string eventType,
            object? metadata = null)
        {
            try
            {
                string? token = await GetValidUserTokenAsync();
                // Without a token, the method returns false and sends nothing.
                if (string.IsNullOrEmpty(token)) return false;

                var url = $"{SupabaseConfig.Url}/rest/v1/rpc/confirm_family_distribution_event";

                var requestBody = new
                {
                    p_distribution_id = distributionId,
                    p_event_type = eventType,
                    p_metadata = metadata ?? new { }
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                SetDefaultHeaders(request, token);
                request.Content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");

                using var response = await HttpClient.SendAsync(request);
                // Only the status code is checked; the response body is ignored, and any exception
                // above yields false.
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
    }
}
