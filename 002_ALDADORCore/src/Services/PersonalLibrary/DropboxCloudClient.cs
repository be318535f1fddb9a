/*
 * Dropbox client of the personal library, over Dropbox's OAuth 2 and API v2: builds the authorise
 * address (offline access, so a refresh token comes back), exchanges the code for tokens and reads
 * the account's e-mail and name, refreshes the access token, creates the "/.ALDADOR FAMILIAS"
 * folder unless it exists, lists it recursively (each item's Id is its full path, from which the
 * sync takes the category) and downloads a file. A 401 answer raises UnauthorizedAccessException.
 * When the ALDADOR_DROPBOX_URL setting is present, the www, api and content hosts are all that
 * one address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALDADOR.Core.Services.PersonalLibrary
{
    /// <summary>
    /// Stateless: every call takes the tokens or keys it needs, and nothing is cached between calls
    /// except the HTTP client and the host names.
    /// </summary>
    public static class DropboxCloudClient
    {
        /// <summary>
        /// Read once when the type is first used, so changing the variable afterwards has no
        /// effect. The trailing slash is trimmed so that joining it with endpoint paths that start
        /// with "/" gives a single slash.
        /// </summary>
        private static readonly string? BaseUrl = Environment.GetEnvironmentVariable("ALDADOR_DROPBOX_URL")?.TrimEnd('/');
        private static readonly string WwwHost = BaseUrl ?? "https://www.dropbox.com";
        private static readonly string ApiHost = BaseUrl ?? "https://api.dropboxapi.com";
        private static readonly string ContentHost = BaseUrl ?? "https://content.dropboxapi.com";

        /// <summary>
        /// One client shared by every call. Each request sets its own Authorization header rather
        /// than a default header, so calls made with different tokens do not affect each other.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// The key and redirect address are percent-escaped. token_access_type=offline asks Dropbox
        /// to return a refresh token along with the access token.
        /// </summary>
        public static string BuildAuthorizationUrl(string appKey, string redirectUri)
        {
            return WwwHost + "/oauth2/authorize"
                + "?client_id=" + Uri.EscapeDataString(appKey)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&response_type=code&token_access_type=offline";
        }

        /// <summary>
        /// Two requests in order: the code is traded for tokens, then the new access token reads
        /// the account. If either one fails, an exception is thrown and no result is returned.
        /// </summary>
        public static async Task<CloudTokenResult> ExchangeCodeAsync(string code, string appKey, string appSecret, string redirectUri)
        {
            var tokens = await PostTokenAsync(new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = appKey,
                ["client_secret"] = appSecret,
                ["redirect_uri"] = redirectUri,
                ["grant_type"] = "authorization_code"
            });
            string accessToken = tokens.Value<string>("access_token") ?? string.Empty;

            // get_current_account takes no arguments, so the request body is the JSON literal null
            // (see SendRpcAsync).
            var account = await RpcAsync("/2/users/get_current_account", accessToken, null);
            // The display name is nested under "name"; SelectToken gives null when it is absent,
            // and that becomes an empty string.
            return new CloudTokenResult
            {
                AccessToken = accessToken,
                RefreshToken = tokens.Value<string>("refresh_token") ?? string.Empty,
                AccountEmail = account.Value<string>("email") ?? string.Empty,
                AccountName = account.SelectToken("name.display_name")?.Value<string>() ?? string.Empty
            };
        }

        /// <summary>
        /// Only the new access token is read from the response. Any refresh token in the answer is
        /// ignored.
        /// </summary>
        public static async Task<string> RefreshTokenAsync(string refreshToken, string appKey, string appSecret)
        {
            var tokens = await PostTokenAsync(new Dictionary<string, string>
            {
                ["refresh_token"] = refreshToken,
                ["client_id"] = appKey,
                ["client_secret"] = appSecret,
                ["grant_type"] = "refresh_token"
            });
            return tokens.Value<string>("access_token") ?? string.Empty;
        }

        /// <summary>
        /// Creates the folder; a 409 conflict means it is already there. Returns its web address.
        /// </summary>
        public static async Task<string> EnsureRootFolderAsync(string accessToken)
        {
            // The leading slash places the folder at the top of the user's Dropbox.
            string path = "/" + PersonalLibraryService.DefaultFolderName;
            // autorename is false, so an existing folder is answered with a conflict instead of a
            // renamed copy being created.
            using (var response = await SendRpcAsync("/2/files/create_folder_v2", accessToken, new JObject { ["path"] = path, ["autorename"] = false }))
            {
                // A 409 is accepted as success. Every other non-success status goes through the
                // usual error mapping.
                if (response.StatusCode != HttpStatusCode.Conflict)
                    ThrowOnError(response);
            }
            // The web address is built locally from the folder name, not read from the response.
            return WwwHost + "/home/" + Uri.EscapeDataString(PersonalLibraryService.DefaultFolderName);
        }

        public static async Task<List<CloudDriveItem>> ListFolderContentsAsync(string accessToken, string path)
        {
            var items = new List<CloudDriveItem>();
            // recursive is true, so one listing returns the entries of every subfolder, including
            // the folder entries themselves.
            var page = await RpcAsync("/2/files/list_folder", accessToken, new JObject { ["path"] = path, ["recursive"] = true });
            while (true)
            {
                // A page with no entries array is treated as empty.
                foreach (var entry in page["entries"] as JArray ?? new JArray())
                {
                    // path_display becomes the Id. Folders carry no size, so it falls to 0. A
                    // missing server_modified falls to DateTime.MinValue.
                    items.Add(new CloudDriveItem
                    {
                        Id = entry.Value<string>("path_display") ?? string.Empty,
                        Name = entry.Value<string>("name") ?? string.Empty,
                        IsFolder = entry.Value<string>(".tag") == "folder",
                        Size = entry.Value<long?>("size") ?? 0,
                        ModifiedTime = entry.Value<DateTime?>("server_modified") ?? DateTime.MinValue
                    });
                }
                // The loop ends when has_more is false or absent.
                if (page.Value<bool?>("has_more") != true) break;
                // Later pages are requested with only the cursor from the previous page.
                page = await RpcAsync("/2/files/list_folder/continue", accessToken, new JObject { ["cursor"] = page.Value<string>("cursor") });
            }
            return items;
        }

        public static async Task DownloadFileAsync(string accessToken, string path, string localPath)
        {
            // Downloads go to the content host. The request has no body, because the path travels
            // in the header set below.
            using var request = new HttpRequestMessage(HttpMethod.Post, ContentHost + "/2/files/download");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // The argument travels in a header, which takes ASCII only.
            request.Headers.Add("Dropbox-API-Arg", JsonConvert.SerializeObject(new { path },
                new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii }));
            using var response = await HttpClient.SendAsync(request);
            // Errors are checked before the folder is created or anything is written, so a failed
            // download leaves no local file.
            ThrowOnError(response);
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            // The whole file is buffered in memory and then written, replacing any file already at
            // localPath.
            File.WriteAllBytes(localPath, await response.Content.ReadAsByteArrayAsync());
        }

        /// <summary>
        /// Form-encoded POST to the token endpoint, with the app key and secret in the body. Both
        /// the code exchange and the refresh go through here.
        /// </summary>
        private static async Task<JObject> PostTokenAsync(Dictionary<string, string> form)
        {
            using var response = await HttpClient.PostAsync(ApiHost + "/oauth2/token", new FormUrlEncodedContent(form));
            ThrowOnError(response);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The response must be a JSON object; otherwise JObject.Parse throws.
        /// </summary>
        private static async Task<JObject> RpcAsync(string endpoint, string accessToken, JObject? args)
        {
            using var response = await SendRpcAsync(endpoint, accessToken, args);
            ThrowOnError(response);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Returns the response without checking its status, so that EnsureRootFolderAsync can
        /// inspect a 409; the caller disposes it.
        /// </summary>
        private static Task<HttpResponseMessage> SendRpcAsync(string endpoint, string accessToken, JObject? args)
        {
            // A null args value sends the body "null", which argument-less endpoints such as
            // get_current_account expect.
            var request = new HttpRequestMessage(HttpMethod.Post, ApiHost + endpoint)
            {
                Content = new StringContent(args?.ToString(Formatting.None) ?? "null", Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return HttpClient.SendAsync(request);
        }

        /// <summary>
        /// A 401 is mapped to UnauthorizedAccessException first. Any other non-success status
        /// throws HttpRequestException from EnsureSuccessStatusCode.
        /// </summary>
        private static void ThrowOnError(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Sessão do Dropbox expirada ou inválida.");
            response.EnsureSuccessStatusCode();
        }
    }
}
