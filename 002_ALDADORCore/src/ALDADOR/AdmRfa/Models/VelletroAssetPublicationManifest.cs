/*
 * Describes a published master asset as a data contract. Explicit snake_case member names and
 * Order values fix the field names and the order in which a DataContract serializer writes them,
 * so renaming a C# property does not change the output. The version defaults mirror
 * VelletroAssetIdentity. The schema and parameter GUIDs are held as strings and default to empty rather
 * than to the contract's Guid values. The manifest carries no distribution id, issue time or
 * signature.
 */
using System.Runtime.Serialization;

namespace AldaDor.AdmRfa.Models
{
    /// <summary>
    /// Canonical master-level publication manifest.
    /// This is not a distribution/access-grant record.
    /// </summary>
    [DataContract]
    public sealed class VelletroAssetPublicationManifest
    {
        [DataMember(Name = "contract_version", Order = 1)] public string ContractVersion { get; set; } = Services.VelletroAssetIdentityContract.ContractVersion;
        /// <summary>
        /// The asset identifier is named asset_code here, while the identity model calls it
        /// AssetId.
        /// </summary>
        [DataMember(Name = "asset_code", Order = 2)] public string AssetCode { get; set; } = string.Empty;
        [DataMember(Name = "asset_version", Order = 3)] public string AssetVersion { get; set; } = "1.0.0";
        [DataMember(Name = "asset_type", Order = 4)] public string AssetType { get; set; } = string.Empty;
        [DataMember(Name = "created_at_utc", Order = 5)] public string CreatedAtUtc { get; set; } = string.Empty;

        [DataMember(Name = "fingerprint_version", Order = 6)] public int FingerprintVersion { get; set; } = Services.VelletroAssetIdentityContract.FingerprintVersion;
        /// <summary>
        /// The fingerprint version and the structural fingerprint sit next to each other in the
        /// serialized order.
        /// </summary>
        [DataMember(Name = "structural_fingerprint", Order = 7)] public string StructuralFingerprint { get; set; } = string.Empty;

        [DataMember(Name = "master_file_sha256", Order = 8)] public string MasterFileSha256 { get; set; } = string.Empty;

        [DataMember(Name = "storage_schema_guid", Order = 9)] public string StorageSchemaGuid { get; set; } = string.Empty;
        [DataMember(Name = "forensic_parameter_guid", Order = 10)] public string ForensicParameterGuid { get; set; } = string.Empty;
        [DataMember(Name = "forensic_parameter_name", Order = 11)] public string ForensicParameterName { get; set; } = string.Empty;
        [DataMember(Name = "stamp_version", Order = 12)] public string StampVersion { get; set; } = Services.VelletroAssetIdentityContract.StampVersion;

        [DataMember(Name = "prepared_with_revit", Order = 13)] public string PreparedWithRevit { get; set; } = string.Empty;
        [DataMember(Name = "prepared_at_utc", Order = 14)] public string PreparedAtUtc { get; set; } = string.Empty;
    }
}
