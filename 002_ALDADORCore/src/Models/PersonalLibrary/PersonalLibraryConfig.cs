/*
 * Persisted connection state for the personal library's cloud account. It holds the provider,
 * account labels, access and refresh tokens with their expiry, the root folder, and the connection
 * and sync times.
 */
using Newtonsoft.Json;
using System;

namespace ALDADOR.Core.Models.PersonalLibrary
{
    public class PersonalLibraryConfig
    {
        [JsonProperty("provider")]
        public CloudProviderType Provider { get; set; } = CloudProviderType.None;

        [JsonProperty("account_email")]
        public string AccountEmail { get; set; } = string.Empty;

        [JsonProperty("account_name")]
        public string AccountName { get; set; } = string.Empty;

        [JsonProperty("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; } = string.Empty;

        [JsonProperty("token_expires_at_utc")]
        public DateTime? TokenExpiresAtUtc { get; set; }

        [JsonProperty("root_folder_id")]
        public string RootFolderId { get; set; } = string.Empty;

        [JsonProperty("root_folder_web_url")]
        public string RootFolderWebUrl { get; set; } = string.Empty;

        [JsonProperty("connected_at_utc")]
        public DateTime? ConnectedAtUtc { get; set; }

        [JsonProperty("last_synced_at_utc")]
        public DateTime? LastSyncedAtUtc { get; set; }

        /// <summary>
        /// Connected means a provider is chosen and an access token is present. TokenExpiresAtUtc
        /// is not consulted, so an expired token still counts as connected.
        /// </summary>
        [JsonIgnore]
        public bool IsConnected => Provider != CloudProviderType.None && !string.IsNullOrWhiteSpace(AccessToken);

        /// <summary>
        /// Any provider value without a case of its own, including None, shows the fallback label.
        /// </summary>
        [JsonIgnore]
        public string ProviderDisplayName => Provider switch
        {
            CloudProviderType.GoogleDrive => "Google Drive",
            CloudProviderType.Dropbox => "Dropbox",
            _ => "Nenhum"
        };
    }
}
