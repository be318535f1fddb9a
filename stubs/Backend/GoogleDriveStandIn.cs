/*
 * Stand-in for Google's sign-in (OAuth 2.0), user-info and Drive v3 services as the personal
 * library calls them, under the ALDADOR_GOOGLE_URL setting. It holds one Google account with a
 * drive kept in memory: the authorise page grants at once and sends the browser back to the
 * redirect_uri with a code (and the state), the token endpoint exchanges codes and refresh tokens,
 * and the Drive endpoints search, create, read and download files. Unknown or expired access
 * tokens get a 401. Tests put files and folders in the drive, or delete them, through For(state).
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ALDADOR.Stubs.Backend;

public static class GoogleDriveStandIn
{
    public const string FolderMimeType = "application/vnd.google-apps.folder";

    public sealed class DriveFile
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public required string MimeType { get; init; }
        public required string Parent { get; init; }
        public byte[]? Data { get; init; }
        public DateTime ModifiedTime { get; init; } = DateTime.UtcNow;
    }

    /// <summary>The account and its drive; "root" is the id of My Drive.</summary>
    public sealed class Drive
    {
        public string Email { get; set; } = "usuario.drive@example.com";
        public string Name { get; set; } = "Usuário Drive";
        public Dictionary<string, DriveFile> Files { get; } = new();
        internal readonly Dictionary<string, (string ClientId, string RedirectUri, bool Offline)> Codes = new();
        internal readonly Dictionary<string, DateTime> AccessTokens = new();
        internal readonly Dictionary<string, string> RefreshTokens = new();
        internal readonly object Sync = new();

        public string AddFolder(string name, string parentId = "root") => Add(name, FolderMimeType, parentId, null);

        public string AddFile(string name, string parentId, byte[] data) => Add(name, "application/octet-stream", parentId, data);

        /// <summary>Deletes a file or a folder with everything in it.</summary>
        public void Delete(string id)
        {
            lock (Sync)
            {
                foreach (var child in Files.Values.Where(f => f.Parent == id).ToList()) Delete(child.Id);
                Files.Remove(id);
            }
        }

        internal string Add(string name, string mimeType, string parentId, byte[]? data)
        {
            var file = new DriveFile { Id = Guid.NewGuid().ToString("N"), Name = name, MimeType = mimeType, Parent = parentId, Data = data };
            lock (Sync) Files[file.Id] = file;
            return file.Id;
        }
    }

    private static readonly ConditionalWeakTable<BackendState, Drive> Drives = new();

    /// <summary>The drive of the given backend.</summary>
    public static Drive For(BackendState state) => Drives.GetValue(state, _ => new Drive());

    public static void Map(WebApplication app, BackendState state)
    {
        var drive = For(state);

        // Any non-empty client_id and any absolute redirect_uri pass here, and scope,
        // code_challenge and prompt are not read, whereas Google checks the redirect_uri against
        // the ones registered for the client and has the user sign in and consent.
        app.MapGet("/o/oauth2/v2/auth", (HttpRequest req) =>
        {
            string clientId = req.Query["client_id"].ToString(), redirectUri = req.Query["redirect_uri"].ToString();
            if (clientId == "" || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _) || req.Query["response_type"] != "code")
                return Results.Text("Error 400: invalid_request", statusCode: 400);
            string code = BackendState.NewToken();
            lock (drive.Sync) drive.Codes[code] = (clientId, redirectUri, req.Query["access_type"] == "offline");
            string stateParam = req.Query["state"].ToString();
            return Results.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code)
                + (stateParam != "" ? "&state=" + Uri.EscapeDataString(stateParam) : "") + "&scope=" + Uri.EscapeDataString(req.Query["scope"].ToString()));
        });

        app.MapPost("/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string clientId = form["client_id"].ToString();
            lock (drive.Sync)
            {
                // Any non-empty client_secret is accepted; Google rejects a secret that does not
                // belong to the client.
                if (clientId == "" || form["client_secret"].ToString() == "") return TokenError(401, "invalid_client");
                bool offline;
                if (form["grant_type"] == "authorization_code")
                {
                    // Codes here never expire and no code_verifier is checked, while Google's
                    // codes are short-lived and, when a code_challenge was sent, need the matching
                    // verifier.
                    if (!drive.Codes.Remove(form["code"].ToString(), out var grant) || grant.ClientId != clientId || grant.RedirectUri != form["redirect_uri"])
                        return TokenError(400, "invalid_grant");
                    offline = grant.Offline;
                }
                else if (form["grant_type"] == "refresh_token")
                {
                    if (!drive.RefreshTokens.TryGetValue(form["refresh_token"].ToString(), out var owner) || owner != clientId)
                        return TokenError(400, "invalid_grant");
                    offline = false;
                }
                else return TokenError(400, "unsupported_grant_type");

                string access = BackendState.NewToken();
                drive.AccessTokens[access] = DateTime.UtcNow.AddSeconds(BackendState.TokenLifetimeSeconds);
                // The scope is fixed whatever the authorise request asked for; Google reports the
                // scopes actually granted.
                var reply = new JObject { ["access_token"] = access, ["expires_in"] = BackendState.TokenLifetimeSeconds, ["token_type"] = "Bearer", ["scope"] = "openid email profile https://www.googleapis.com/auth/drive" };
                if (offline)
                {
                    string refresh = BackendState.NewToken();
                    drive.RefreshTokens[refresh] = clientId;
                    reply["refresh_token"] = refresh;
                }
                return Reply.Json(reply);
            }
        });

        app.MapGet("/oauth2/v3/userinfo", (HttpRequest req) => Authorized(drive, req) ?? Reply.Json(new JObject
        {
            ["sub"] = "1" + Math.Abs(drive.Email.GetHashCode()),
            ["email"] = drive.Email,
            ["email_verified"] = true,
            ["name"] = drive.Name
        }));

        app.MapGet("/drive/v3/files", (HttpRequest req) =>
        {
            if (Authorized(drive, req) is IResult denied) return denied;
            Func<DriveFile, bool>? match = ParseQuery(req.Query["q"].ToString());
            // Clauses that Drive understands but ParseQuery does not, such as contains, or and
            // not, get a 400 here.
            if (match == null) return DriveError(400, "Invalid Value");
            lock (drive.Sync)
                return Reply.Json(new JObject { ["kind"] = "drive#fileList", ["files"] = new JArray(drive.Files.Values.Where(match).Select(FileJson)) });
        });

        app.MapPost("/drive/v3/files", async (HttpRequest req) =>
        {
            if (Authorized(drive, req) is IResult denied) return denied;
            var body = await Reply.ReadBodyAsync(req);
            string parent = body["parents"]?.First?.ToString() ?? "root";
            lock (drive.Sync)
            {
                if (parent != "root" && !drive.Files.ContainsKey(parent)) return DriveError(404, "File not found: " + parent + ".");
                string id = drive.Add(body["name"]?.ToString() ?? "Untitled", body["mimeType"]?.ToString() ?? "application/octet-stream", parent, null);
                return Reply.Json(FileJson(drive.Files[id]));
            }
        });

        app.MapGet("/drive/v3/files/{id}", (string id, HttpRequest req) =>
        {
            if (Authorized(drive, req) is IResult denied) return denied;
            lock (drive.Sync)
            {
                if (!drive.Files.TryGetValue(id, out var file)) return DriveError(404, "File not found: " + id + ".");
                if (req.Query["alt"] != "media") return Reply.Json(FileJson(file));
                if (file.Data == null) return DriveError(403, "Only files with binary content can be downloaded.");
                return Results.Bytes(file.Data, "application/octet-stream");
            }
        });
    }

    /// <summary>Null when the bearer is a live access token, else the 401 to send.</summary>
    private static IResult? Authorized(Drive drive, HttpRequest req)
    {
        string auth = req.Headers.Authorization.ToString();
        string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
        lock (drive.Sync)
            if (drive.AccessTokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow) return null;
        return DriveError(401, "Request had invalid authentication credentials.");
    }

    /// <summary>The clauses the client sends, joined by "and": name/mimeType = '…', '…' in parents, trashed = false.</summary>
    private static Func<DriveFile, bool>? ParseQuery(string q)
    {
        var tests = new List<Func<DriveFile, bool>>();
        foreach (string clause in Regex.Split(q.Trim(), @"\s+and\s+"))
        {
            Match m;
            if ((m = Regex.Match(clause, @"^'((?:[^'\\]|\\.)*)'\s+in\s+parents$")).Success)
            {
                string parent = Unescape(m.Groups[1].Value);
                tests.Add(f => f.Parent == parent);
            }
            else if ((m = Regex.Match(clause, @"^(name|mimeType)\s*=\s*'((?:[^'\\]|\\.)*)'$")).Success)
            {
                string value = Unescape(m.Groups[2].Value);
                tests.Add(m.Groups[1].Value == "name" ? f => f.Name == value : f => f.MimeType == value);
            }
            else if ((m = Regex.Match(clause, @"^trashed\s*=\s*(true|false)$")).Success)
            {
                // Deleted files leave the drive at once, so nothing is ever in the trash.
                bool trashed = m.Groups[1].Value == "true";
                tests.Add(_ => !trashed);
            }
            else if (clause != "") return null;
        }
        return f => tests.All(t => t(f));
    }

    private static string Unescape(string quoted) => Regex.Replace(quoted, @"\\(.)", "$1");

    private static JObject FileJson(DriveFile f)
    {
        var json = new JObject
        {
            ["kind"] = "drive#file",
            ["id"] = f.Id,
            ["name"] = f.Name,
            ["mimeType"] = f.MimeType,
            ["parents"] = new JArray(f.Parent),
            ["trashed"] = false,
            ["modifiedTime"] = f.ModifiedTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["webViewLink"] = (f.MimeType == FolderMimeType ? "https://drive.google.com/drive/folders/" : "https://drive.google.com/file/d/") + f.Id
        };
        if (f.Data != null) json["size"] = f.Data.Length.ToString();
        return json;
    }

    private static IResult TokenError(int status, string error) =>
        Reply.Json(new JObject { ["error"] = error, ["error_description"] = error == "invalid_grant" ? "Bad Request" : "Unauthorized" }, status);

    private static IResult DriveError(int status, string message) =>
        Reply.Json(new JObject { ["error"] = new JObject { ["code"] = status, ["message"] = message } }, status);
}
