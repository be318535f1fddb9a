/*
 * Stand-in for Dropbox's OAuth 2 and API v2 (www, api and content hosts) as the personal library
 * calls them, under the ALDADOR_DROPBOX_URL setting. It holds one Dropbox account whose files are
 * kept in memory by path (case-insensitive, as Dropbox does): the authorise page grants at once
 * and sends the browser back to the redirect_uri with a code (and the state), the token endpoint
 * exchanges codes and refresh tokens, and the files endpoints create folders, list folders
 * (recursively on request) and download files. Unknown or expired access tokens get a 401. Tests
 * put files and folders in it through For(state).
 */
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALDADOR.Stubs.Backend;

public static class DropboxStandIn
{
    public sealed class Entry
    {
        public required string PathDisplay { get; init; }
        public byte[]? Data { get; init; }
        public DateTime ServerModified { get; init; } = DateTime.UtcNow;
        public bool IsFolder => Data == null;
        public string Name => PathDisplay.Substring(PathDisplay.LastIndexOf('/') + 1);
    }

    /// <summary>The account and its files, keyed by lower-case path ("/a/b.rfa").</summary>
    public sealed class Account
    {
        public string Email { get; set; } = "usuario.dropbox@example.com";
        public string DisplayName { get; set; } = "Usuário Dropbox";
        public Dictionary<string, Entry> Entries { get; } = new();
        internal readonly Dictionary<string, (string ClientId, string RedirectUri, bool Offline)> Codes = new();
        internal readonly Dictionary<string, DateTime> AccessTokens = new();
        internal readonly Dictionary<string, string> RefreshTokens = new();
        internal readonly object Sync = new();

        /// <summary>Creates the folder and any missing parents.</summary>
        public void AddFolder(string path)
        {
            lock (Sync)
            {
                string parent = Parent(path);
                if (parent != "") AddFolder(parent);
                Entries.TryAdd(path.ToLowerInvariant(), new Entry { PathDisplay = path });
            }
        }

        /// <summary>Puts a file at the path, creating its folders.</summary>
        public void AddFile(string path, byte[] data)
        {
            lock (Sync)
            {
                AddFolder(Parent(path));
                Entries[path.ToLowerInvariant()] = new Entry { PathDisplay = path, Data = data };
            }
        }
    }

    private static readonly ConditionalWeakTable<BackendState, Account> Accounts = new();

    /// <summary>The Dropbox account of the given backend.</summary>
    public static Account For(BackendState state) => Accounts.GetValue(state, _ => new Account());

    public static void Map(WebApplication app, BackendState state)
    {
        var account = For(state);

        app.MapGet("/oauth2/authorize", (HttpRequest req) =>
        {
            string clientId = req.Query["client_id"].ToString(), redirectUri = req.Query["redirect_uri"].ToString();
            if (clientId == "" || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _) || req.Query["response_type"] != "code")
                return Results.Text("Error (400): invalid authorization request", statusCode: 400);
            string code = BackendState.NewToken();
            lock (account.Sync) account.Codes[code] = (clientId, redirectUri, req.Query["token_access_type"] == "offline");
            string stateParam = req.Query["state"].ToString();
            return Results.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code)
                + (stateParam != "" ? "&state=" + Uri.EscapeDataString(stateParam) : ""));
        });

        app.MapPost("/oauth2/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string clientId = form["client_id"].ToString();
            lock (account.Sync)
            {
                // Client credentials are read only from the form, and the secret's value is never
                // checked; real Dropbox also accepts them by HTTP Basic auth and lets a PKCE
                // code_verifier stand in for the secret.
                if (clientId == "" || form["client_secret"].ToString() == "") return TokenError("invalid_client", "Invalid client_id or client_secret");
                bool offline;
                if (form["grant_type"] == "authorization_code")
                {
                    if (!account.Codes.Remove(form["code"].ToString(), out var grant) || grant.ClientId != clientId || grant.RedirectUri != form["redirect_uri"])
                        return TokenError("invalid_grant", "code doesn't exist or has expired");
                    offline = grant.Offline;
                }
                else if (form["grant_type"] == "refresh_token")
                {
                    if (!account.RefreshTokens.TryGetValue(form["refresh_token"].ToString(), out var owner) || owner != clientId)
                        return TokenError("invalid_grant", "refresh token is invalid or revoked");
                    offline = false;
                }
                else return TokenError("unsupported_grant_type", "grant_type is not supported");

                string access = "sl." + BackendState.NewToken();
                account.AccessTokens[access] = DateTime.UtcNow.AddSeconds(14400);
                // The uid is fixed and account_id is derived from the e-mail; real Dropbox gives
                // opaque per-account ids.
                var reply = new JObject { ["access_token"] = access, ["token_type"] = "bearer", ["expires_in"] = 14400, ["account_id"] = AccountId(account), ["uid"] = "12345" };
                if (offline)
                {
                    string refresh = BackendState.NewToken();
                    account.RefreshTokens[refresh] = clientId;
                    reply["refresh_token"] = refresh;
                }
                return Reply.Json(reply);
            }
        });

        app.MapPost("/2/users/get_current_account", (HttpRequest req) => Authorized(account, req) ?? Reply.Json(new JObject
        {
            ["account_id"] = AccountId(account),
            ["name"] = new JObject { ["display_name"] = account.DisplayName, ["given_name"] = account.DisplayName.Split(' ')[0] },
            ["email"] = account.Email,
            ["email_verified"] = true
        }));

        app.MapPost("/2/files/create_folder_v2", async (HttpRequest req) =>
        {
            if (Authorized(account, req) is IResult denied) return denied;
            string path = (await Reply.ReadBodyAsync(req))["path"]?.ToString().TrimEnd('/') ?? "";
            lock (account.Sync)
            {
                if (path == "") return PathError(400, "malformed_path");
                if (account.Entries.TryGetValue(path.ToLowerInvariant(), out var existing))
                    return PathError(409, "conflict", existing.IsFolder ? "folder" : "file");
                account.AddFolder(path);
                return Reply.Json(new JObject { ["metadata"] = EntryJson(account.Entries[path.ToLowerInvariant()]) });
            }
        });

        app.MapPost("/2/files/list_folder", async (HttpRequest req) =>
        {
            if (Authorized(account, req) is IResult denied) return denied;
            var body = await Reply.ReadBodyAsync(req);
            string path = (body["path"]?.ToString() ?? "").TrimEnd('/').ToLowerInvariant();
            bool recursive = body["recursive"]?.Value<bool>() == true;
            lock (account.Sync)
            {
                // A path naming a file also gives not_found here, where real Dropbox answers
                // not_folder.
                if (path != "" && !(account.Entries.TryGetValue(path, out var folder) && folder.IsFolder)) return PathError(409, "not_found");
                var entries = account.Entries.Where(e => recursive ? e.Key.StartsWith(path + "/") : Parent(e.Key) == path)
                    .OrderBy(e => e.Key, StringComparer.Ordinal).Select(e => EntryJson(e.Value));
                // Every entry comes in one page; the cursor is random and no list_folder/continue
                // endpoint accepts it.
                return Reply.Json(new JObject { ["entries"] = new JArray(entries), ["cursor"] = BackendState.NewToken(), ["has_more"] = false });
            }
        });

        app.MapPost("/2/files/download", (HttpRequest req, HttpResponse res) =>
        {
            if (Authorized(account, req) is IResult denied) return denied;
            // Only plain paths are looked up; real Dropbox also accepts an id: path.
            string path = (Reply.Parse(req.Headers["Dropbox-API-Arg"].ToString())["path"]?.ToString() ?? "").ToLowerInvariant();
            lock (account.Sync)
            {
                if (!account.Entries.TryGetValue(path, out var entry)) return PathError(409, "not_found");
                if (entry.IsFolder) return PathError(409, "not_file");
                res.Headers["Dropbox-API-Result"] = JsonConvert.SerializeObject(EntryJson(entry), new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
                return Results.Bytes(entry.Data!, "application/octet-stream");
            }
        });
    }

    private static string Parent(string path) => path.Substring(0, Math.Max(0, path.LastIndexOf('/')));

    private static string AccountId(Account account) => "dbid:" + Convert.ToHexString(Encoding.UTF8.GetBytes(account.Email)).ToLowerInvariant();

    /// <summary>Null when the bearer is a live access token, else the 401 to send.</summary>
    private static IResult? Authorized(Account account, HttpRequest req)
    {
        string auth = req.Headers.Authorization.ToString();
        string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
        lock (account.Sync)
            if (account.AccessTokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow) return null;
        // An expired token also gets invalid_access_token; real Dropbox tags that case
        // expired_access_token.
        return Reply.Json(new JObject { ["error_summary"] = "invalid_access_token/", ["error"] = new JObject { [".tag"] = "invalid_access_token" } }, 401);
    }

    private static JObject EntryJson(Entry e)
    {
        // File entries lack the rev and content_hash fields real Dropbox returns, and the id is
        // built from the path rather than assigned per entry.
        var json = new JObject
        {
            [".tag"] = e.IsFolder ? "folder" : "file",
            ["name"] = e.Name,
            ["path_lower"] = e.PathDisplay.ToLowerInvariant(),
            ["path_display"] = e.PathDisplay,
            ["id"] = "id:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(e.PathDisplay.ToLowerInvariant())).TrimEnd('=')
        };
        if (!e.IsFolder)
        {
            json["server_modified"] = e.ServerModified.ToString("yyyy-MM-ddTHH:mm:ssZ");
            json["client_modified"] = json["server_modified"];
            json["size"] = e.Data!.Length;
        }
        return json;
    }

    private static IResult TokenError(string error, string description) =>
        Reply.Json(new JObject { ["error"] = error, ["error_description"] = description }, 400);

    private static IResult PathError(int status, string tag, string? detail = null)
    {
        var inner = new JObject { [".tag"] = tag };
        if (detail != null) inner[tag] = new JObject { [".tag"] = detail };
        return Reply.Json(new JObject
        {
            ["error_summary"] = "path/" + tag + "/" + (detail != null ? detail + "/" : ""),
            ["error"] = new JObject { [".tag"] = "path", ["path"] = inner }
        }, status);
    }
}
