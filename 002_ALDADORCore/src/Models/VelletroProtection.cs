/*
 * Models of the VELLETRO1 protection contract for family assets: a publication manifest describing a
 * protected master file, the reply returned when a distributed copy is issued, and the result of
 * validating a file. Validation code builds an VelletroValidationResult through its factory methods.
 * IsValid is derived from Status alone, so only the two Valid statuses count as success. The
 * manifest and the reply both default their contract version to "VELLETRO1" and their asset version to
 * "1.0.0". All timestamps are kept as strings rather than DateTime values.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace ALDADOR.Core.Models
{
    /// <summary>
    /// Serialized through data-contract attributes, so only members marked DataMember are written,
    /// under their snake_case names and in the given Order; Newtonsoft.Json also honours these
    /// attributes. Every string defaults to a non-null value, so a freshly built manifest
    /// serializes without null fields.
    /// </summary>
    [DataContract]
    public sealed class VelletroAssetPublicationManifest
    {
        [DataMember(Name = "contract_version", Order = 1)] public string ContractVersion { get; set; } = "VELLETRO1";
        [DataMember(Name = "asset_code", Order = 2)] public string AssetCode { get; set; } = string.Empty;
        [DataMember(Name = "asset_version", Order = 3)] public string AssetVersion { get; set; } = "1.0.0";
        [DataMember(Name = "asset_type", Order = 4)] public string AssetType { get; set; } = string.Empty;
        [DataMember(Name = "created_at_utc", Order = 5)] public string CreatedAtUtc { get; set; } = string.Empty;
        [DataMember(Name = "fingerprint_version", Order = 6)] public int FingerprintVersion { get; set; } = 1;
        [DataMember(Name = "structural_fingerprint", Order = 7)] public string StructuralFingerprint { get; set; } = string.Empty;
        [DataMember(Name = "master_file_sha256", Order = 8)] public string MasterFileSha256 { get; set; } = string.Empty;
        [DataMember(Name = "storage_schema_guid", Order = 9)] public string StorageSchemaGuid { get; set; } = string.Empty;
        [DataMember(Name = "forensic_parameter_guid", Order = 10)] public string ForensicParameterGuid { get; set; } = string.Empty;
        [DataMember(Name = "forensic_parameter_name", Order = 11)] public string ForensicParameterName { get; set; } = string.Empty;
        [DataMember(Name = "stamp_version", Order = 12)] public string StampVersion { get; set; } = "1.0";
        [DataMember(Name = "prepared_with_revit", Order = 13)] public string PreparedWithRevit { get; set; } = string.Empty;
        [DataMember(Name = "prepared_at_utc", Order = 14)] public string PreparedAtUtc { get; set; } = string.Empty;
    }

    /// <summary>
    /// Wire shape of a distribution reply, read with camelCase JSON names. Success defaults to
    /// true, so a body that omits the field is treated as successful. ErrorMessage is the only
    /// nullable member.
    /// </summary>
    public sealed class VelletroDistributionResponse
    {
        [JsonProperty("contractVersion")] public string ContractVersion { get; set; } = "VELLETRO1";
        [JsonProperty("assetId")] public string AssetId { get; set; } = string.Empty;
        [JsonProperty("assetVersion")] public string AssetVersion { get; set; } = "1.0.0";
        [JsonProperty("assetType")] public string AssetType { get; set; } = string.Empty;
        [JsonProperty("distributionId")] public string DistributionId { get; set; } = string.Empty;
        [JsonProperty("issuedAtUtc")] public string IssuedAtUtc { get; set; } = string.Empty;
        [JsonProperty("masterFingerprint")] public string MasterFingerprint { get; set; } = string.Empty;
        [JsonProperty("signatureAlgorithm")] public string SignatureAlgorithm { get; set; } = "RS256";
        [JsonProperty("signature")] public string Signature { get; set; } = string.Empty;
        [JsonProperty("distributionMarker")] public string DistributionMarker { get; set; } = string.Empty;
        [JsonProperty("downloadUrl")] public string DownloadUrl { get; set; } = string.Empty;
        [JsonProperty("success")] public bool Success { get; set; } = true;
        [JsonProperty("errorMessage")] public string? ErrorMessage { get; set; }
    }

    public sealed class VelletroValidationResult
    {
        /// <summary>
        /// A new result starts as Unprotected, which IsValid treats as not valid.
        /// </summary>
        public VelletroValidationStatus Status { get; set; } = VelletroValidationStatus.Unprotected;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Computed on every read, so changing Status after construction changes validity. Every
        /// failure, legacy and unprotected status yields false.
        /// </summary>
        public bool IsValid => Status == VelletroValidationStatus.ValidMaster || Status == VelletroValidationStatus.ValidDistributed;
        public AssetIdentity? Identity { get; set; }
        public string CalculatedFingerprint { get; set; } = string.Empty;
        public string MarkerFound { get; set; } = string.Empty;

        /// <summary>
        /// Both success factories set Identity, the computed fingerprint and the marker that was
        /// found. They differ only in Status and message.
        /// </summary>
        public static VelletroValidationResult SuccessMaster(AssetIdentity identity, string fingerprint, string marker) =>
            new VelletroValidationResult { Status = VelletroValidationStatus.ValidMaster, Message = "Família master VELLETRO1 íntegra e autenticada com sucesso pelo ADM RFA 1.3.", Identity = identity, CalculatedFingerprint = fingerprint, MarkerFound = marker };

        public static VelletroValidationResult SuccessDistributed(AssetIdentity identity, string fingerprint, string marker) =>
            new VelletroValidationResult { Status = VelletroValidationStatus.ValidDistributed, Message = "Cópia distribuída VELLETRO1 íntegra, assinada e individualizada com sucesso.", Identity = identity, CalculatedFingerprint = fingerprint, MarkerFound = marker };

        /// <summary>
        /// Failure never sets Identity, so callers must check IsValid or Status before using it.
        /// Marker and fingerprint default to empty strings.
        /// </summary>
        public static VelletroValidationResult Failure(VelletroValidationStatus status, string message, string marker = "", string fingerprint = "") =>
            new VelletroValidationResult { Status = status, Message = message, MarkerFound = marker, CalculatedFingerprint = fingerprint };

        /// <summary>
        /// Legacy carries only a message: Identity stays null, and the fingerprint and marker stay
        /// empty.
        /// </summary>
        public static VelletroValidationResult Legacy(string message) => new VelletroValidationResult { Status = VelletroValidationStatus.LegacyUnverified, Message = message };
    }
}
