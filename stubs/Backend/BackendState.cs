/*
 * Stand-in for the online backend's data: the database tables, the storage buckets, the sign-in
 * service's users and tokens, and the mail it sends. Everything lives in memory, seeded at start
 * from seed/<table>.json (one JSON array per table) and seed/storage/<bucket>/<path>. One lock
 * (Sync) guards it all; endpoints, row policies and functions run inside it.
 * Row rules per table (Policies), functions (Rpcs) and storage read rules per private bucket
 * (StoragePolicies) are plugged in by each area's Map.
 */
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace ALDADOR.Stubs.Backend;

/// <summary>
/// Who may see and change the rows of one table; `user` is the signed-in user id, or null for a
/// call made with the project key alone. A null rule allows everything.
/// </summary>
public sealed class TablePolicy
{
    public Func<JObject, string?, bool>? CanRead { get; init; }
    public Func<JObject, string?, bool>? CanWrite { get; init; }
    public Func<JObject, string?, bool>? CanInsert { get; init; }
    /// <summary>Columns no client may write (only the server sets them).</summary>
    public HashSet<string> ProtectedColumns { get; init; } = new();
}

/// <summary>What a database function receives: the state, the caller (null = anonymous) and the named arguments.</summary>
public sealed class RpcContext
{
    public required BackendState State { get; init; }
    public string? UserId { get; init; }
    public required JObject Args { get; init; }
}

/// <summary>A mail the backend "sent": Kind is "signup" (confirmation Link) or "recovery" (Code).</summary>
public sealed record MailMessage(string To, string Kind, string Subject, string? Link, string? Code);

public sealed record StoredObject(byte[] Data, string ContentType);

public sealed class AuthUser
{
    public required string Id { get; init; }
    public required string Email { get; init; }
    public required string Password { get; set; }
    public bool Confirmed { get; set; }
    public JObject UserMetadata { get; init; } = new();
    public string CreatedAt { get; init; } = BackendState.Now();
    public string? ConfirmationToken { get; set; }
    public string? RecoveryCode { get; set; }
    public DateTime RecoveryCodeExpiresAt { get; set; }
}

public sealed class BackendState
{
    public const int TokenLifetimeSeconds = 3600;

    public object Sync { get; } = new();
    /// <summary>The address the server listens on, e.g. http://127.0.0.1:54321 (no trailing slash).</summary>
    public string BaseUrl { get; set; } = "";

    public Dictionary<string, List<JObject>> Tables { get; } = new();
    public Dictionary<string, TablePolicy> Policies { get; } = new();
    public Dictionary<string, Func<RpcContext, IResult>> Rpcs { get; } = new();

    /// <summary>bucket → object path → object.</summary>
    public Dictionary<string, Dictionary<string, StoredObject>> Storage { get; } = new();
    public HashSet<string> PublicBuckets { get; } = new() { "aldador-dist" };
    /// <summary>Read rule of a private bucket: (path, userId) → allowed. A private bucket without one is closed.</summary>
    public Dictionary<string, Func<string, string?, bool>> StoragePolicies { get; } = new();

    public List<AuthUser> Users { get; } = new();
    public List<MailMessage> Outbox { get; } = new();

    private readonly Dictionary<string, (string UserId, DateTime ExpiresAt)> _accessTokens = new();
    private readonly Dictionary<string, string> _refreshTokens = new();

    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>The rows of a table, creating it empty when it does not exist yet.</summary>
    public List<JObject> Table(string name)
    {
        lock (Sync)
        {
            if (!Tables.TryGetValue(name, out var rows)) Tables[name] = rows = new List<JObject>();
            return rows;
        }
    }

    public AuthUser? FindUserByEmail(string? email)
    {
        lock (Sync) return Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Creates an auth user and, as the database does on each new user, its profiles row with the
    /// Free plan and the full name from the metadata.
    /// </summary>
    public AuthUser CreateUser(string email, string password, JObject? metadata, bool confirmed)
    {
        lock (Sync)
        {
            var user = new AuthUser { Id = Guid.NewGuid().ToString(), Email = email.Trim().ToLowerInvariant(), Password = password, Confirmed = confirmed, UserMetadata = metadata ?? new JObject() };
            Users.Add(user);
            Table("profiles").Add(new JObject
            {
                ["id"] = user.Id,
                ["email"] = user.Email,
                ["full_name"] = user.UserMetadata["full_name"]?.ToString(),
                ["plan_type"] = "Free",
                ["plan_expires_at"] = null,
                ["created_at"] = user.CreatedAt,
                ["updated_at"] = user.CreatedAt
            });
            return user;
        }
    }

    /// <summary>Issues a new access/refresh token pair and returns the session reply.</summary>
    public JObject IssueSession(AuthUser user)
    {
        lock (Sync)
        {
            string access = NewToken(), refresh = NewToken();
            _accessTokens[access] = (user.Id, DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds));
            _refreshTokens[refresh] = user.Id;
            return new JObject
            {
                ["access_token"] = access,
                ["token_type"] = "bearer",
                ["expires_in"] = TokenLifetimeSeconds,
                ["expires_at"] = DateTimeOffset.UtcNow.AddSeconds(TokenLifetimeSeconds).ToUnixTimeSeconds(),
                ["refresh_token"] = refresh,
                ["user"] = UserJson(user)
            };
        }
    }

    /// <summary>Uses up a refresh token; returns its user, or null when it is unknown or already used.</summary>
    public AuthUser? RedeemRefreshToken(string? refreshToken)
    {
        lock (Sync)
        {
            if (refreshToken == null || !_refreshTokens.Remove(refreshToken, out var userId)) return null;
            return Users.FirstOrDefault(u => u.Id == userId);
        }
    }

    /// <summary>Makes an access token expire now (as if its hour had passed).</summary>
    public void ExpireAccessToken(string accessToken)
    {
        lock (Sync)
        {
            if (_accessTokens.TryGetValue(accessToken, out var t)) _accessTokens[accessToken] = (t.UserId, DateTime.UtcNow.AddSeconds(-1));
        }
    }

    /// <summary>
    /// The caller of a request: a bearer equal to the apikey (or none) is anonymous (null); a
    /// valid user token gives its user id; an unknown or expired token gives a 401 to return.
    /// </summary>
    public (string? UserId, IResult? Error) Authenticate(HttpRequest request)
    {
        string auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return (null, null);
        string token = auth.Substring(7).Trim();
        if (token == request.Headers["apikey"].ToString()) return (null, null);
        lock (Sync)
        {
            if (_accessTokens.TryGetValue(token, out var t))
                return t.ExpiresAt > DateTime.UtcNow ? (t.UserId, null) : (null, Reply.Error(401, "bad_jwt", "JWT expired"));
        }
        return (null, Reply.Error(401, "bad_jwt", "invalid JWT: unable to parse or verify signature"));
    }

    public JObject UserJson(AuthUser user) => new()
    {
        ["id"] = user.Id,
        ["aud"] = "authenticated",
        ["role"] = "authenticated",
        ["email"] = user.Email,
        ["email_confirmed_at"] = user.Confirmed ? user.CreatedAt : null,
        ["app_metadata"] = new JObject { ["provider"] = "email" },
        ["user_metadata"] = user.UserMetadata,
        ["created_at"] = user.CreatedAt
    };

    /// <summary>"Sends" a mail: prints it on the console and keeps it in the Outbox.</summary>
    public void Mail(string to, string kind, string subject, string? link, string? code)
    {
        lock (Sync) Outbox.Add(new MailMessage(to, kind, subject, link, code));
        Console.WriteLine($"[mail] to {to}: {subject}: {link ?? code}");
    }

    /// <summary>Loads seed/<table>.json files and seed/storage/<bucket>/<path> objects.</summary>
    public void LoadSeed(string seedDir)
    {
        if (!Directory.Exists(seedDir)) return;
        lock (Sync)
        {
            foreach (var file in Directory.GetFiles(seedDir, "*.json"))
                Table(Path.GetFileNameWithoutExtension(file)).AddRange(Reply.Parse(File.ReadAllText(file)).Children<JObject>());

            string storageDir = Path.Combine(seedDir, "storage");
            if (!Directory.Exists(storageDir)) return;
            foreach (var bucketDir in Directory.GetDirectories(storageDir))
            {
                var bucket = Bucket(Path.GetFileName(bucketDir));
                foreach (var file in Directory.GetFiles(bucketDir, "*", SearchOption.AllDirectories))
                    bucket[Path.GetRelativePath(bucketDir, file).Replace('\\', '/')] = new StoredObject(File.ReadAllBytes(file), ContentTypeOf(file));
            }
        }
    }

    /// <summary>The objects of a bucket, creating it empty when it does not exist yet.</summary>
    public Dictionary<string, StoredObject> Bucket(string name)
    {
        lock (Sync)
        {
            if (!Storage.TryGetValue(name, out var objects)) Storage[name] = objects = new Dictionary<string, StoredObject>();
            return objects;
        }
    }

    private static string ContentTypeOf(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".json" => "application/json",
        ".zip" => "application/zip",
        _ => "application/octet-stream"
    };
}
