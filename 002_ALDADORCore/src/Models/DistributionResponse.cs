/*
 * Response model for a protected-document issue request, read from snake_case JSON. AssetId falls
 * back to AssetCode, and DownloadUrl falls back to MasterFileUrl, when their own values are empty.
 * issued_at is kept untyped and exposed both as a DateTime and as the exact text used for signing.
 */
using System;
using Newtonsoft.Json;

namespace ALDADOR.Core.Models
{
    /// <summary>
    /// Resposta esperada do AldaDor Worker ao emitir um documento protegido.
    /// </summary>
    public class DistributionResponse
    {
        /// <summary>
        /// Backing fields that let the getters below detect an empty value and fall back.
        /// </summary>
        private string _assetId = string.Empty;
        private string _downloadUrl = string.Empty;

        [JsonProperty("success")] public bool Success { get; set; } = true;
        [JsonProperty("contract_version")] public string ContractVersion { get; set; } = "VELLETRO1";
        [JsonProperty("distribution_id")] public string DistributionId { get; set; } = string.Empty;
        [JsonProperty("asset_code")] public string AssetCode { get; set; } = string.Empty;
        [JsonProperty("asset_id")]
        public string AssetId
        {
            get { return string.IsNullOrEmpty(_assetId) ? AssetCode : _assetId; }
            set { _assetId = value; }
        }

        [JsonProperty("asset_version")] public string AssetVersion { get; set; } = "1.0.0";
        [JsonProperty("asset_type")] public string AssetType { get; set; } = string.Empty;
        [JsonProperty("master_file_url")] public string MasterFileUrl { get; set; } = string.Empty;
        [JsonProperty("download_url")]
        public string DownloadUrl
        {
            get { return string.IsNullOrEmpty(_downloadUrl) ? MasterFileUrl : _downloadUrl; }
            set { _downloadUrl = value; }
        }

        [JsonProperty("master_fingerprint")] public string MasterFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Untyped so that issued_at may hold a DateTime or a string, depending on how the
        /// deserializer read it.
        /// </summary>
        [JsonProperty("issued_at")] public object? RawIssuedAt { get; set; }
        
        [JsonIgnore]
        public DateTime IssuedAt
        {
            get
            {
                // Strings are parsed with the current culture. Null, unparsable text or any other
                // type yields the current UTC time, which changes on every read.
                if (RawIssuedAt is DateTime dt) return dt;
                if (RawIssuedAt is string s && DateTime.TryParse(s, out var parsed)) return parsed;
                return DateTime.UtcNow;
            }
            set { RawIssuedAt = value; }
        }

        [JsonIgnore]
        public string IssuedAtString
        {
            get
            {
                // A non-blank string is returned verbatim so the signed text survives unchanged.
                // Otherwise the DateTime is rendered in the second-precision UTC format used by
                // the canonical payload.
                if (RawIssuedAt is string s && !string.IsNullOrWhiteSpace(s)) return s;
                return IssuedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
        }
        [JsonProperty("signature_algorithm")] public string SignatureAlgorithm { get; set; } = "RS256";
        [JsonProperty("signature")] public string Signature { get; set; } = string.Empty;
        [JsonProperty("distribution_marker")] public string DistributionMarker { get; set; } = string.Empty;
        [JsonProperty("plan_tier")] public string PlanTier { get; set; } = "free";
        [JsonProperty("error_message")] public string? ErrorMessage { get; set; }
    }
}
