/*
 * Holds one asset's identity as plain mutable properties. The defaults come from the contract
 * constants, so a new instance already carries the current contract, fingerprint and stamp
 * versions. The distribution fields stay empty until a copy is issued. Clone copies every property
 * into a new instance, and because all of them are strings or an int, the copy shares no mutable
 * state with its source.
 */
namespace AldaDor.AdmRfa.Models
{
    /// <summary>
    /// Identity payload of an VELLETRO asset, with optional distribution data.
    /// </summary>
    public sealed class VelletroAssetIdentity
    {
        public string ContractVersion { get; set; } = Services.VelletroAssetIdentityContract.ContractVersion;
        public string AssetId { get; set; } = string.Empty;
        /// <summary>
        /// This default matches the asset_version default in the publication manifest.
        /// </summary>
        public string AssetVersion { get; set; } = "1.0.0";
        public string AssetType { get; set; } = string.Empty;
        public string CreatedAtUtc { get; set; } = string.Empty;
        public int FingerprintVersion { get; set; } = Services.VelletroAssetIdentityContract.FingerprintVersion;
        public string MasterFingerprint { get; set; } = string.Empty;
        public string StampVersion { get; set; } = Services.VelletroAssetIdentityContract.StampVersion;

        public string DistributionId { get; set; } = string.Empty;
        public string IssuedAtUtc { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the version fields, this defaults to empty rather than to the contract's
        /// algorithm constant.
        /// </summary>
        public string SignatureAlgorithm { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;

        public bool HasDistribution
        {
            // A whitespace-only distribution id counts as no distribution.
            get { return !string.IsNullOrWhiteSpace(DistributionId); }
        }

        public VelletroAssetIdentity Clone()
        {
            return new VelletroAssetIdentity
            {
                ContractVersion = this.ContractVersion,
                AssetId = this.AssetId,
                AssetVersion = this.AssetVersion,
                AssetType = this.AssetType,
                CreatedAtUtc = this.CreatedAtUtc,
                FingerprintVersion = this.FingerprintVersion,
                MasterFingerprint = this.MasterFingerprint,
                StampVersion = this.StampVersion,
                DistributionId = this.DistributionId,
                IssuedAtUtc = this.IssuedAtUtc,
                SignatureAlgorithm = this.SignatureAlgorithm,
                Signature = this.Signature
            };
        }
    }
}
