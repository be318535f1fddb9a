/*
 * Identity record for a distributed asset, with its contract, fingerprint, signature and stamp
 * defaults taken from ForensicConstants. ToCanonicalString builds the payload that
 * ForensicSignatureVerifier.VerifyIdentity checks against Signature. ToVelletroAssetIdentity maps
 * the record onto the shared contract type.
 */
using System;
using AldaDor.AdmRfa.Models;
using AldaDor.AdmRfa.Services;
using ALDADOR.Core.Security;

namespace ALDADOR.Core.Models
{
    /// <summary>
    /// Contrato inicial de identidade para ativos distribuídos.
    /// </summary>
    public class AssetIdentity
    {
        public string ContractVersion { get; set; } = ForensicConstants.ContractVersion;
        public string AssetId { get; set; } = string.Empty;
        public string AssetVersion { get; set; } = "1.0.0";
        public string AssetType { get; set; } = string.Empty;
        public string DistributionId { get; set; } = string.Empty;
        /// <summary>
        /// Set to the current UTC time when the object is constructed, then replaced by whatever
        /// the caller or deserializer assigns.
        /// </summary>
        public DateTime IssuedAtUtc { get; set; } = DateTime.UtcNow;
        public int FingerprintVersion { get; set; } = ForensicConstants.CurrentFingerprintVersion;
        public string MasterFingerprint { get; set; } = string.Empty;
        public string SignatureAlgorithm { get; set; } = ForensicConstants.SignatureAlgorithm;
        public string Signature { get; set; } = string.Empty;
        public string StampVersion { get; set; } = ForensicConstants.CurrentStampVersion;
        public string CreatedAtUtc { get; set; } = string.Empty;
        public string DistributionMarker { get; set; } = string.Empty;

        /// <summary>
        /// Alias for AssetId: reading or writing either name touches the same value.
        /// </summary>
        public string AssetCode
        {
            get { return AssetId; }
            set { AssetId = value; }
        }

        /// <summary>
        /// Alias for DistributionMarker, so a marker from
        /// ForensicSignatureVerifier.ComputeDerivedHash can be stored under either name.
        /// </summary>
        public string DerivedHash
        {
            get { return DistributionMarker; }
            set { DistributionMarker = value; }
        }

        /// <summary>
        /// False when DistributionId is null, empty or whitespace only.
        /// </summary>
        public bool HasDistribution
        {
            get { return !string.IsNullOrWhiteSpace(DistributionId); }
        }

        public string ToCanonicalString()
        {
            // Converts to UTC and drops fractional seconds, so two instants within the same second
            // yield the same payload. A DateTime of unspecified kind is treated as local time by
            // ToUniversalTime.
            string canonicalIssuedAt = IssuedAtUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            return VelletroAssetIdentityContract.BuildCanonicalSigningPayload(AssetId, AssetVersion, DistributionId, canonicalIssuedAt, MasterFingerprint);
        }

        public VelletroAssetIdentity ToVelletroAssetIdentity()
        {
            // IssuedAtUtc is rendered in the same format as ToCanonicalString, so the contract
            // copy canonicalizes to the same text. CreatedAtUtc is already a string and passes
            // through as is.
            return new VelletroAssetIdentity
            {
                ContractVersion = ContractVersion,
                AssetId = AssetId,
                AssetVersion = AssetVersion,
                AssetType = AssetType,
                CreatedAtUtc = CreatedAtUtc,
                IssuedAtUtc = IssuedAtUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                FingerprintVersion = FingerprintVersion,
                MasterFingerprint = MasterFingerprint,
                StampVersion = StampVersion,
                DistributionId = DistributionId,
                SignatureAlgorithm = SignatureAlgorithm,
                Signature = Signature
            };
        }
    }
}
