/*
 * Stand-in for the backend's family catalog side: the row rules of assets, asset_versions,
 * purchases and family_distributions, the read rule of the private `families` storage bucket, and
 * the five database functions the family services call (request_family_distribution,
 * confirm_family_distribution_event, record_asset_usage, increment_asset_metric,
 * submit_asset_rating), which compute their answers from the tables.
 * The purchase rule lives in CanReceive alone: a free family goes to any signed-in user; any other
 * only to a user whose profile plan is Pro or Premium and not expired, or who holds a purchases row
 * for that family. Distributions are recorded in family_distributions and signed (RS256) with a key
 * made at start.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ALDADOR.Stubs.Backend;

public static class FamilyCatalogApi
{
    /// <summary>The public half (PEM) of the key that signs the distributions.</summary>
    public static string PublicKeyPem { get; private set; } = "";

    public static void Map(WebApplication app, BackendState state)
    {
        var signer = RSA.Create(2048);
        PublicKeyPem = signer.ExportSubjectPublicKeyInfoPem();
        foreach (var table in new[] { "assets", "asset_versions", "purchases", "family_distributions", "asset_ratings" }) state.Table(table);

        // Clients read the catalog; only the server changes it (counters go through the functions).
        Func<JObject, string?, bool> nobody = (_, _) => false, owner = (row, user) => user != null && (string?)row["user_id"] == user;
        state.Policies["assets"] = new TablePolicy { CanWrite = nobody, CanInsert = nobody };
        state.Policies["asset_versions"] = new TablePolicy { CanRead = (row, user) => CanReceive(state, user, CodeOfVersion(state, row)), CanWrite = nobody, CanInsert = nobody };
        state.Policies["purchases"] = new TablePolicy { CanRead = owner, CanWrite = nobody, CanInsert = nobody };
        state.Policies["family_distributions"] = new TablePolicy { CanRead = owner, CanWrite = nobody, CanInsert = nobody };
        state.StoragePolicies["families"] = (path, user) =>
            state.Table("asset_versions").Any(v => StoragePath(v) == path && CanReceive(state, user, CodeOfVersion(state, v)));

        state.Rpcs["request_family_distribution"] = ctx =>
        {
            string code = (string?)ctx.Args["p_asset_code"] ?? "";
            var asset = FindAsset(state, code);
            if (ctx.UserId == null) return Refuse("Você precisa estar conectado à sua conta ALDADOR para baixar famílias.");
            if (asset == null) return Refuse("Família não encontrada no catálogo ALDADOR.");
            if (!CanReceive(state, ctx.UserId, code)) return Refuse("Esta família é exclusiva do plano Pro. Assine o plano Pro ou compre esta família para baixá-la.");
            var version = state.Table("asset_versions").Where(v => (string?)v["asset_id"] == (string?)asset["id"])
                .OrderByDescending(v => (string?)v["created_at"], StringComparer.Ordinal).FirstOrDefault();
            if (version == null) return Refuse("O arquivo master desta família ainda não está disponível.");

            string distributionId = "01" + Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
            string issuedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            string assetVersion = (string?)version["version"] ?? "1.0.0", fingerprint = (string?)version["structural_fingerprint"] ?? "";
            string payload = $"VELLETRO1|{code}|{assetVersion}|{distributionId}|{issuedAt}|{fingerprint}";
            string signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            string marker = "VELLETRO1D:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"VELLETRO1|DISTRIBUTION|{code}|{distributionId}"))).ToLowerInvariant();
            state.Table("family_distributions").Add(new JObject
            {
                ["id"] = distributionId, ["user_id"] = ctx.UserId, ["asset_code"] = code, ["asset_version"] = assetVersion,
                ["revit_version"] = ctx.Args["p_revit_version"], ["plugin_version"] = ctx.Args["p_plugin_version"],
                ["issued_at"] = issuedAt, ["events"] = new JArray(), ["created_at"] = BackendState.Now()
            });
            return Reply.Json(new JObject
            {
                ["success"] = true, ["contract_version"] = "VELLETRO1", ["distribution_id"] = distributionId,
                ["asset_code"] = code, ["asset_id"] = asset["id"], ["asset_version"] = assetVersion, ["asset_type"] = asset["category"],
                ["master_file_url"] = version["master_file_url"], ["download_url"] = version["master_file_url"],
                ["master_fingerprint"] = fingerprint, ["issued_at"] = issuedAt, ["signature_algorithm"] = "RS256",
                ["signature"] = signature, ["distribution_marker"] = marker, ["plan_tier"] = asset["plan_tier"]
            });
        };

        state.Rpcs["confirm_family_distribution_event"] = ctx =>
        {
            var distribution = state.Table("family_distributions").FirstOrDefault(d => owner(d, ctx.UserId) && (string?)d["id"] == (string?)ctx.Args["p_distribution_id"]);
            if (distribution == null) return Fail("Distribuição não encontrada.");
            ((JArray)distribution["events"]!).Add(new JObject { ["type"] = ctx.Args["p_event_type"], ["metadata"] = ctx.Args["p_metadata"], ["at"] = BackendState.Now() });
            return Results.NoContent();
        };

        state.Rpcs["record_asset_usage"] = ctx =>
        {
            var asset = FindAsset(state, (string?)ctx.Args["p_asset_code"]);
            if (asset == null) return Fail("Família não encontrada.");
            asset["downloads_count"] = asset.Value<long>("downloads_count") + 1;
            if (ctx.Args.Value<bool?>("p_is_new_user") == true) asset["unique_users_count"] = asset.Value<long>("unique_users_count") + 1;
            return Results.NoContent();
        };

        state.Rpcs["increment_asset_metric"] = ctx =>
        {
            var asset = FindAsset(state, (string?)ctx.Args["p_asset_code"]);
            string metric = (string?)ctx.Args["p_metric_type"] ?? "";
            if (asset == null || metric is not ("views" or "downloads")) return Fail("Família ou métrica desconhecida.");
            asset[metric + "_count"] = asset.Value<long>(metric + "_count") + 1;
            return Results.NoContent();
        };

        state.Rpcs["submit_asset_rating"] = ctx =>
        {
            string code = (string?)ctx.Args["p_asset_code"] ?? "";
            var asset = FindAsset(state, code);
            int stars = ctx.Args.Value<int?>("p_stars") ?? 0;
            if (ctx.UserId == null) return Reply.Error(401, "not_authenticated", "Entre na sua conta para avaliar.");
            if (asset == null || stars < 1 || stars > 5) return Fail("Família ou nota inválida.");
            var ratings = state.Table("asset_ratings");
            bool already = ratings.Any(r => (string?)r["asset_code"] == code && (string?)r["user_id"] == ctx.UserId);
            if (!already)
            {
                long count = asset.Value<long>("rating_count");
                asset["rating_avg"] = Math.Round((asset.Value<double>("rating_avg") * count + stars) / (count + 1), 2);
                asset["rating_count"] = count + 1;
                long id = ratings.Select(r => r["id"]?.Type == JTokenType.Integer ? r.Value<long>("id") : 0).DefaultIfEmpty(0).Max() + 1;
                ratings.Add(new JObject { ["id"] = id, ["asset_code"] = code, ["stars"] = stars, ["user_id"] = ctx.UserId, ["created_at"] = BackendState.Now() });
            }
            return Reply.Json(new JObject
            {
                ["already_voted"] = already,
                ["message"] = already ? "Você já avaliou esta família anteriormente (limite de 1 avaliação por usuário)." : "Avaliação registrada!",
                ["rating_avg"] = asset["rating_avg"], ["rating_count"] = asset["rating_count"]
            });
        };
    }

    /// <summary>
    /// The purchase rule: may this user receive this family (its asset_versions rows, its
    /// distribution, its master file)?
    /// </summary>
    public static bool CanReceive(BackendState state, string? userId, string? assetCode)
    {
        lock (state.Sync)
        {
            var asset = FindAsset(state, assetCode);
            if (userId == null || asset == null) return false;
            if (string.Equals((string?)asset["plan_tier"], "free", StringComparison.OrdinalIgnoreCase)) return true;
            var profile = state.Table("profiles").FirstOrDefault(p => (string?)p["id"] == userId);
            string plan = (string?)profile?["plan_type"] ?? "";
            var expires = profile?["plan_expires_at"];
            bool paid = (plan.Equals("Pro", StringComparison.OrdinalIgnoreCase) || plan.Equals("Premium", StringComparison.OrdinalIgnoreCase))
                && (expires == null || expires.Type == JTokenType.Null || UtcOf(expires) > DateTime.UtcNow);
            return paid || state.Table("purchases").Any(p => (string?)p["user_id"] == userId && (string?)p["asset_code"] == assetCode);
        }
    }

    private static DateTime UtcOf(JToken time) => time.Type == JTokenType.Date
        ? time.Value<DateTime>().ToUniversalTime()
        : DateTime.Parse((string)time!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    private static JObject? FindAsset(BackendState state, string? assetCode) =>
        state.Table("assets").FirstOrDefault(a => (string?)a["asset_code"] == assetCode);

    private static string? CodeOfVersion(BackendState state, JObject version) =>
        (string?)state.Table("assets").FirstOrDefault(a => (string?)a["id"] == (string?)version["asset_id"])?["asset_code"];

    /// <summary>A version's master file as a path inside the families bucket.</summary>
    private static string StoragePath(JObject version)
    {
        string url = ((string?)version["master_file_url"] ?? "").TrimStart('/');
        return url.StartsWith("families/") ? url.Substring("families/".Length) : url;
    }

    private static IResult Refuse(string message) =>
        Reply.Json(new JObject { ["success"] = false, ["message"] = message, ["error_message"] = message });

    /// <summary>
    /// An exception raised in a real database function comes back with details and hint fields as
    /// well; this reply carries only code and message.
    /// </summary>
    private static IResult Fail(string message) =>
        Reply.Json(new JObject { ["code"] = "P0001", ["message"] = message }, 400);
}
