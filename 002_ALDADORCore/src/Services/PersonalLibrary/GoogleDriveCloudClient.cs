/*
 * Google Drive client of the personal library, over Google's OAuth 2.0 and Drive v3 REST API:
 * builds the consent address (offline access, so a refresh token comes back), exchanges the code
 * for tokens and reads the account's e-mail and name, refreshes the access token, finds or creates
 * the ".ALDADOR FAMILIAS" folder in My Drive, lists a folder and downloads a file. A 401 answer
 * raises UnauthorizedAccessException and a missing or trashed folder KeyNotFoundException, which
 * the sync uses to refresh the token or find the folder again. When the ALDADOR_GOOGLE_URL setting
 * is present, the sign-in, token, user-info and Drive hosts are all that one address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ALDADOR.Core.Services.PersonalLibrary
{
    /// <summary>
    /// Stateless like the Dropbox client, but items are identified by Drive file id, and a listing
    /// covers one folder level only, not its subfolders' contents.
    /// </summary>
    public static class GoogleDriveCloudClient
    {
        /// <summary>
        /// Read once when the type is first used. The trailing slash is trimmed so joined paths get
        /// a single slash.
        /// </summary>
        private static readonly string? BaseUrl = Environment.GetEnvironmentVariable("ALDADOR_GOOGLE_URL")?.TrimEnd('/');
        private static readonly string AuthHost = BaseUrl ?? "https://accounts.google.com";
        private static readonly string TokenHost = BaseUrl ?? "https://oauth2.googleapis.com";
        private static readonly string ApiHost = BaseUrl ?? "https://www.googleapis.com";

        /// <summary>
        /// Drive marks folders by this MIME type. It is used in the search and create requests and
        /// to set IsFolder.
        /// </summary>
        private const string FolderMimeType = "application/vnd.google-apps.folder";
        /// <summary>
        /// openid, email and profile let the userinfo call return the e-mail and name. The drive
        /// scope grants full Drive access.
        /// </summary>
        private const string Scopes = "openid email profile https://www.googleapis.com/auth/drive";

        /// <summary>
        /// Shared by all calls; each request carries its own Authorization header.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// access_type=offline asks for a refresh token. prompt=consent shows the consent screen
        /// every time, so a refresh token is returned even for an account that granted access
        /// before.
        /// </summary>
        public static string BuildAuthorizationUrl(string clientId, string redirectUri)
        {
            return AuthHost + "/o/oauth2/v2/auth"
                + "?client_id=" + Uri.EscapeDataString(clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&response_type=code"
                + "&scope=" + Uri.EscapeDataString(Scopes)
                + "&access_type=offline&prompt=consent";
        }

        /// <summary>
        /// Trades the code for tokens, then reads the profile with the new access token. A failure
        /// at either step throws.
        /// </summary>
        public static async Task<CloudTokenResult> ExchangeCodeAsync(string code, string clientId, string clientSecret, string redirectUri)
        {
            var tokens = await PostTokenAsync(new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["redirect_uri"] = redirectUri,
                ["grant_type"] = "authorization_code"
            });
            string accessToken = tokens.Value<string>("access_token") ?? string.Empty;

            // The userinfo endpoint sits on the API host, or on the single override address when
            // one is set.
            var user = await SendAsync(HttpMethod.Get, ApiHost + "/oauth2/v3/userinfo", accessToken);
            return new CloudTokenResult
            {
                AccessToken = accessToken,
                RefreshToken = tokens.Value<string>("refresh_token") ?? string.Empty,
                AccountEmail = user.Value<string>("email") ?? string.Empty,
                AccountName = user.Value<string>("name") ?? string.Empty
            };
        }

        /// <summary>
        /// Only the new access token is returned. A refresh response does not normally carry a new
        /// refresh token, so the stored one stays in use.
        /// </summary>
        public static async Task<string> RefreshTokenAsync(string refreshToken, string clientId, string clientSecret)
        {
            var tokens = await PostTokenAsync(new Dictionary<string, string>
            {
                ["refresh_token"] = refreshToken,
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["grant_type"] = "refresh_token"
            });
            return tokens.Value<string>("access_token") ?? string.Empty;
        }

        public static async Task<CloudFolderResult> EnsureRootFolderAsync(string accessToken)
        {
            // Matches only a folder with exactly this name, placed directly in My Drive ("root")
            // and not in the trash. The name is placed inside single quotes in the query.
            string query = $"name = '{PersonalLibraryService.DefaultFolderName}' and mimeType = '{FolderMimeType}' and 'root' in parents and trashed = false";
            // The fields parameter trims each match down to its id and web link.
            var found = await SendAsync(HttpMethod.Get,
                ApiHost + "/drive/v3/files?q=" + Uri.EscapeDataString(query) + "&spaces=drive&fields=" + Uri.EscapeDataString("files(id,webViewLink)"),
                accessToken);
            // If several folders match, the first one returned is used.
            var files = found["files"] as JArray;
            // When nothing matches, the folder is created in root. Its creation response asks for
            // the same two fields, so both branches yield a token of the same shape.
            JToken folder = files != null && files.Count > 0
                ? files[0]
                : await SendAsync(HttpMethod.Post, ApiHost + "/drive/v3/files?fields=id,webViewLink", accessToken,
                    new JObject { ["name"] = PersonalLibraryService.DefaultFolderName, ["mimeType"] = FolderMimeType, ["parents"] = new JArray("root") });

            // Absent fields become empty strings rather than nulls.
            return new CloudFolderResult
            {
                FolderId = folder.Value<string>("id") ?? string.Empty,
                WebUrl = folder.Value<string>("webViewLink") ?? string.Empty
            };
        }

        /// <summary>
        /// Returns direct children only. Subfolders appear as items with IsFolder set, but their
        /// contents are not listed.
        /// </summary>
        public static async Task<List<CloudDriveItem>> ListFolderContentsAsync(string accessToken, string folderId)
        {
            // A query naming an unknown parent just matches nothing, so the folder is read first.
            var meta = await SendAsync(HttpMethod.Get, ApiHost + "/drive/v3/files/" + Uri.EscapeDataString(folderId) + "?fields=id,trashed", accessToken);
            // A trashed folder can still be read by id, so it is checked here and reported as not
            // found. An unknown id already fails with a 404, which ThrowOnError turns into
            // KeyNotFoundException.
            if (meta.Value<bool?>("trashed") == true)
                throw new KeyNotFoundException("Pasta não encontrada no Google Drive.");

            var items = new List<CloudDriveItem>();
            // Trashed children are left out of the listing.
            string query = $"'{folderId}' in parents and trashed = false";
            string? pageToken = null;
            do
            {
                // Up to 1000 items per page. nextPageToken is named in the fields so that paging
                // keeps working.
                string url = ApiHost + "/drive/v3/files?q=" + Uri.EscapeDataString(query) + "&pageSize=1000"
                    + "&fields=" + Uri.EscapeDataString("nextPageToken,files(id,name,mimeType,size,modifiedTime)")
                    + (pageToken != null ? "&pageToken=" + Uri.EscapeDataString(pageToken) : string.Empty);
                var page = await SendAsync(HttpMethod.Get, url, accessToken);
                foreach (var file in page["files"] as JArray ?? new JArray())
                {
                    // Drive sends size as a string, and folders and native Google documents have
                    // none, so a missing or unparsable size becomes 0.
                    items.Add(new CloudDriveItem
                    {
                        Id = file.Value<string>("id") ?? string.Empty,
                        Name = file.Value<string>("name") ?? string.Empty,
                        IsFolder = file.Value<string>("mimeType") == FolderMimeType,
                        Size = long.TryParse(file.Value<string>("size"), out var size) ? size : 0,
                        ModifiedTime = file.Value<DateTime?>("modifiedTime") ?? DateTime.MinValue
                    });
                }
                // The loop ends when the page carries no token.
                pageToken = page.Value<string>("nextPageToken");
            } while (!string.IsNullOrEmpty(pageToken));
            return items;
        }

        public static async Task DownloadFileAsync(string accessToken, string fileId, string localPath)
        {
            // alt=media returns the file's content instead of its metadata.
            using var request = new HttpRequestMessage(HttpMethod.Get, ApiHost + "/drive/v3/files/" + Uri.EscapeDataString(fileId) + "?alt=media");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await HttpClient.SendAsync(request);
            // A 404 here raises KeyNotFoundException, as for folders.
            ThrowOnError(response);
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            // Buffered in memory, then written over any existing file at localPath.
            File.WriteAllBytes(localPath, await response.Content.ReadAsByteArrayAsync());
        }

        /// <summary>
        /// Form-encoded POST carrying the client id and secret. Used for both the code exchange and
        /// the refresh.
        /// </summary>
        private static async Task<JObject> PostTokenAsync(Dictionary<string, string> form)
        {
            using var response = await HttpClient.PostAsync(TokenHost + "/token", new FormUrlEncodedContent(form));
            ThrowOnError(response);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// GET requests go without a body. When a body is given it is sent as JSON. Every response
        /// must be a JSON object.
        /// </summary>
        private static async Task<JObject> SendAsync(HttpMethod method, string url, string accessToken, JObject? body = null)
        {
            using var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (body != null)
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            using var response = await HttpClient.SendAsync(request);
            ThrowOnError(response);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The order is 401, then 404, then every other failure through EnsureSuccessStatusCode.
        /// </summary>
        private static void ThrowOnError(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Sessão do Google Drive expirada ou inválida.");
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new KeyNotFoundException("Item não encontrado no Google Drive.");
            response.EnsureSuccessStatusCode();
        }
    }
}
