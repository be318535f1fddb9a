/*
 * Keeps an in-memory set of asset codes the user has placed and a map of their star ratings. Both
 * are case-insensitive, guarded by one lock, loaded from a JSON file in the user's application
 * data folder when the shared instance is first built, and rewritten in full after every change.
 * Placing a family adds its code, persists it and fires a background usage report, while viewing a
 * family sends a view metric. A rating goes to the backend only after the code is marked used and
 * not yet rated. Once it passes those checks, the rating is stored locally and announced through
 * the event only when the backend answers; a failed call stores nothing, so the vote can be sent again.
 */
namespace ALDADOR.Core.Services;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// Serviço Singleton Thread-Safe que mantém o cache global local dos códigos de família
/// inseridos pelo usuário e das avaliações feitas.
/// Armazena no %AppData%\ALDADOR\used_assets.json para persistência entre sessões.
/// </summary>
public class FamilyUsageService
{
    // A thread-safe Singleton instance using Lazy<T> (.NET standard practice)
    private static readonly Lazy<FamilyUsageService> _instance = new(() => new FamilyUsageService());

    /// <summary>
    /// The instance is created on first access, so the cache file is read at that moment rather
    /// than at program start; Lazy's default mode lets only one thread run the constructor.
    /// </summary>
    public static FamilyUsageService Instance => _instance.Value;

    /// <summary>
    /// Fixed at construction, so every load and save uses the same file.
    /// </summary>
    private readonly string _cacheFilePath;

    /// <summary>
    /// Evento disparado quando o usuário avalia uma família,
    /// permitindo que os ViewModels atualizem suas estrelas interativas em tempo real.
    /// </summary>
    public event Action<string, int>? RatingSubmitted; // (assetCode, newRatingUser)

    /// <summary>
    /// Both collections ignore case, so codes differing only in letter case share one entry and one
    /// rating.
    /// </summary>
    private readonly HashSet<string> _usedAssetCodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _userRatings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards both collections and the file writes; LoadCache and SaveCache take it again while
    /// callers already hold it, which C# allows because a lock is reentrant for the same thread.
    /// </summary>
    private readonly object _lock = new();
    private readonly System.Net.Http.HttpClient _httpClient = new();

    public FamilyUsageService()
    {
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALDADOR");
        
        if (!Directory.Exists(appDataPath))
        {
            Directory.CreateDirectory(appDataPath);
        }
        
        _cacheFilePath = Path.Combine(appDataPath, "used_assets.json");
        // Loading runs inside the constructor, so state from a previous session is present before
        // any caller can query it.
        LoadCache();
    }

    private void LoadCache()
    {
        lock (_lock)
        {
            // A read or parse error keeps whatever was added before it failed, so the service may
            // start with partial or empty state; the file stays untouched until the next change.
            try
            {
                if (File.Exists(_cacheFilePath))
                {
                    var json = File.ReadAllText(_cacheFilePath);
                    var obj = JObject.Parse(json);
                    // A missing or non-array "used" entry is skipped rather than treated as an
                    // error, and empty strings are dropped.
                    var used = obj["used"] as JArray;
                    if (used != null)
                    {
                        foreach (var item in used)
                        {
                            var code = item.ToString();
                            if (!string.IsNullOrEmpty(code))
                                _usedAssetCodes.Add(code);
                        }
                    }
                    var ratings = obj["ratings"] as JObject;
                    if (ratings != null)
                    {
                        foreach (var prop in ratings.Properties())
                        {
                            // Rating values that do not parse as integers are skipped; a JSON 4 or
                            // "4" both become 4.
                            if (int.TryParse(prop.Value.ToString(), out int r))
                                _userRatings[prop.Name] = r;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // Ignore file reading errors
            }
        }
    }

    private void SaveCache()
    {
        lock (_lock)
        {
            try
            {
                // The whole file is replaced with both collections each time, for example
                // {"used":["A1"],"ratings":{"A1":4}}; holding the lock keeps the collections from
                // changing during serialization.
                var obj = new JObject
                {
                    ["used"] = JArray.FromObject(_usedAssetCodes),
                    ["ratings"] = JObject.FromObject(_userRatings)
                };
                var json = obj.ToString(Formatting.None);
                // Write failures are swallowed, so memory can hold changes the file lacks until
                // the next successful save.
                File.WriteAllText(_cacheFilePath, json);
            }
            catch (System.Exception)
            {
                // Ignore file saving errors
            }
        }
    }

    /// <summary>
    /// Verifica se a família com o código fornecido já foi confirmada e inserida no projeto.
    /// </summary>
    public bool IsFamilyUsed(string assetCode)
    {
        // Blank codes are never considered used, which also makes SubmitRatingAsync reject them.
        if (string.IsNullOrWhiteSpace(assetCode))
            return false;

        lock (_lock)
        {
            return _usedAssetCodes.Contains(assetCode);
        }
    }

    /// <summary>
    /// Recupera a classificação/nota do usuário autenticado para um ativo específico.
    /// </summary>
    public int GetUserRating(string assetCode)
    {
        if (string.IsNullOrWhiteSpace(assetCode))
            return 0;

        lock (_lock)
        {
            // Zero means not rated; SubmitRatingAsync relies on this because valid stars start at
            // 1.
            return _userRatings.TryGetValue(assetCode, out var rating) ? rating : 0;
        }
    }

    /// <summary>
    /// Registra localmente e de forma assíncrona no Supabase (RPC) os usos de famílias.
    /// </summary>
    public void MarkFamilyAsUsed(string assetCode)
    {
        if (string.IsNullOrWhiteSpace(assetCode))
            return;

        bool isFirstTime = false;
        lock (_lock)
        {
            // Add returns false for a code already present, so the file is written only on the
            // first placement, while the backend report is sent on every call with that flag.
            isFirstTime = _usedAssetCodes.Add(assetCode);
            if (isFirstTime)
            {
                SaveCache();
            }
        }

        // Envia a estatística ao Backend Supabase RPC em background thread
        _ = Task.Run(async () =>
        {
            // Fire-and-forget: the caller returns at once, and errors stay inside the awaited
            // method's catch.
            await RecordUsageOnSupabaseAsync(assetCode, isFirstTime);
        });
    }

    private async Task RecordUsageOnSupabaseAsync(string assetCode, bool isFirstTime)
    {
        try
        {
            // A missing session still sends the report, with a null user id and no bearer token.
            var session = await SessionStorageService.LoadValidSessionAsync();
            var userToken = session?.AccessToken;
            var userId = session?.UserId;

            var url = $"{SupabaseConfig.Url}/rest/v1/rpc/record_asset_usage";
            var body = new 
            { 
                p_asset_code = assetCode, 
                p_user_id = !string.IsNullOrEmpty(userId) ? userId : null, 
                p_is_new_user = isFirstTime 
            };

            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
            request.Headers.Add("apikey", "YOUR_SUPABASE_API_KEY");
            if (!string.IsNullOrEmpty(userToken))
            {
                request.Headers.Add("Authorization", $"Bearer {userToken}");
            }
            request.Content = new System.Net.Http.StringContent(
                Newtonsoft.Json.JsonConvert.SerializeObject(body),
                System.Text.Encoding.UTF8,
                "application/json");

            // The status is not inspected; the report is best effort and its outcome never reaches
            // the caller.
            using var response = await _httpClient.SendAsync(request);
        }
        catch
        {
            // Silencia exceções no envio, sem afetar a experiência do usuário
        }
    }

    /// <summary>
    /// Registra uma visualização de família no Supabase (RPC de métricas).
    /// </summary>
    public async Task RecordAssetViewAsync(string assetCode)
    {
        if (string.IsNullOrWhiteSpace(assetCode))
            return;

        try
        {
            var url = $"{SupabaseConfig.Url}/rest/v1/rpc/increment_asset_metric";
            // Views carry no user id or token and do not touch the local cache.
            var body = new { p_asset_code = assetCode, p_metric_type = "views" };

            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
            request.Headers.Add("apikey", "YOUR_SUPABASE_API_KEY");
            request.Content = new System.Net.Http.StringContent(
                Newtonsoft.Json.JsonConvert.SerializeObject(body),
                System.Text.Encoding.UTF8,
                "application/json");

            using var response = await _httpClient.SendAsync(request);
        }
        catch
        {
            // Silenciar falhas de rede para não poluir UI/Logs
        }
    }

    /// <summary>
    /// Reseta o cache de itens utilizados (útil para testes ou manual do usuário).
    /// </summary>
    public void ResetLocalCache()
    {
        lock (_lock)
        {
            // Ratings are cleared too, so after a reset the family must be placed again before it
            // can be rated again.
            _usedAssetCodes.Clear();
            _userRatings.Clear();
            SaveCache();
        }
    }

    /// <summary>
    /// Submete a avaliação (1 a 5 estrelas) de uma família no Supabase (RPC).
    /// Retorna uma tupla indicando sucesso, nova média e total de avaliações.
    /// </summary>
    public async Task<(bool Success, double RatingAvg, int RatingCount, string Message)> SubmitRatingAsync(string assetCode, int stars)
    {
        if (string.IsNullOrWhiteSpace(assetCode))
            return (false, 0, 0, "Código de família inválido.");

        if (stars < 1 || stars > 5)
            return (false, 0, 0, "A avaliação deve ser entre 1 e 5 estrelas.");

        // Checks run in this order: blank code, star range, placement, then existing rating; for
        // example, 6 stars on an unplaced family reports the range error first.
        if (!IsFamilyUsed(assetCode))
            return (false, 0, 0, "Você precisa inserir esta família no projeto antes de avaliá-la.");

        // Any stored rating is at least 1, so a value above 0 means this user already rated
        // locally.
        if (GetUserRating(assetCode) > 0)
            return (false, 0, 0, "Você já avaliou esta família anteriormente (limite de 1 avaliação por usuário).");

        try
        {
            var session = await SessionStorageService.LoadValidSessionAsync();
            var userToken = session?.AccessToken;
            var userId = session?.UserId;

            var url = $"{SupabaseConfig.Url}/rest/v1/rpc/submit_asset_rating";
            var body = new 
            { 
                p_asset_code = assetCode, 
                p_stars = stars, 
                p_user_id = !string.IsNullOrEmpty(userId) ? userId : null 
            };

            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
            request.Headers.Add("apikey", "YOUR_SUPABASE_API_KEY");
            if (!string.IsNullOrEmpty(userToken))
            {
                request.Headers.Add("Authorization", $"Bearer {userToken}");
            }
            request.Content = new System.Net.Http.StringContent(
                Newtonsoft.Json.JsonConvert.SerializeObject(body),
                System.Text.Encoding.UTF8,
                "application/json");

            using var response = await _httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
                // Missing response fields fall back to the submitted stars as the average and a
                // count of 1.
                var alreadyVoted = obj["already_voted"]?.Value<bool>() ?? false;
                var responseMessage = obj["message"]?.ToString() ?? "Avaliação registrada!";
                var newAvg = obj["rating_avg"]?.Value<double>() ?? stars;
                var newCount = obj["rating_count"]?.Value<int>() ?? 1;

                // The local rating is stored and the event raised even when the backend reports
                // already_voted; only the returned flag and the server's message differ.
                lock (_lock)
                {
                    _userRatings[assetCode] = stars;
                    SaveCache();
                }
                // The event is raised outside the lock, so handlers can call back into the service
                // without waiting on it.
                RatingSubmitted?.Invoke(assetCode, stars);

                if (alreadyVoted)
                {
                    return (false, newAvg, newCount, responseMessage);
                }

                return (true, newAvg, newCount, "Avaliação registrada com sucesso!");
            }

            // A non-success status reads and discards the body, then falls through to the failure
            // below, just as an exception does.
            await response.Content.ReadAsStringAsync();
        }
        catch
        {
            // Falhas de rede ou timeout caem no retorno de erro abaixo
        }

        // Caso a RPC falhe, nada é salvo localmente, e o usuário pode avaliar de novo
        return (false, 0, 0, "Não foi possível registrar a avaliação. Tente novamente.");
    }
}
