/*
 * Asset identity record in this namespace, converted to and from the type of the same name in
 * AldaDor.AdmRfa.Models. ToAdmModel and FromAdmModel copy all twelve properties one by one. A
 * property added to either type must also be added to both methods, or it is dropped in the
 * conversion.
 */
namespace ALDADOR.Core.Models
{
    public sealed class VelletroAssetIdentity
    {
        public string ContractVersion { get; set; } = "VELLETRO1";
        public string AssetId { get; set; } = string.Empty;
        public string AssetVersion { get; set; } = "1.0.0";
        public string AssetType { get; set; } = string.Empty;
        /// <summary>
        /// CreatedAtUtc and IssuedAtUtc are kept as plain strings. This class does no parsing,
        /// format check or signature check.
        /// </summary>
        public string CreatedAtUtc { get; set; } = string.Empty;
        public int FingerprintVersion { get; set; } = 1;
        public string MasterFingerprint { get; set; } = string.Empty;
        public string StampVersion { get; set; } = "1.0";
        public string DistributionId { get; set; } = string.Empty;
        public string IssuedAtUtc { get; set; } = string.Empty;
        public string SignatureAlgorithm { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;

        /// <summary>
        /// A null, empty or whitespace-only DistributionId counts as having no distribution.
        /// </summary>
        public bool HasDistribution => !string.IsNullOrWhiteSpace(DistributionId);

        public AldaDor.AdmRfa.Models.VelletroAssetIdentity ToAdmModel()
        {
            return new AldaDor.AdmRfa.Models.VelletroAssetIdentity
            {
                ContractVersion = ContractVersion,
                AssetId = AssetId,
                AssetVersion = AssetVersion,
                AssetType = AssetType,
                CreatedAtUtc = CreatedAtUtc,
                FingerprintVersion = FingerprintVersion,
                MasterFingerprint = MasterFingerprint,
                StampVersion = StampVersion,
                DistributionId = DistributionId,
                IssuedAtUtc = IssuedAtUtc,
                SignatureAlgorithm = SignatureAlgorithm,
                Signature = Signature,
            };
        }

        public static VelletroAssetIdentity FromAdmModel(AldaDor.AdmRfa.Models.VelletroAssetIdentity? m)
        {
            // A null source yields a fresh instance with this class's defaults instead of null, so
            // callers always receive an object.
            if (m == null) return new VelletroAssetIdentity();
            return new VelletroAssetIdentity
            {
                ContractVersion = m.ContractVersion,
                AssetId = m.AssetId,
                AssetVersion = m.AssetVersion,
                AssetType = m.AssetType,
                CreatedAtUtc = m.CreatedAtUtc,
                FingerprintVersion = m.FingerprintVersion,
                MasterFingerprint = m.MasterFingerprint,
                StampVersion = m.StampVersion,
                DistributionId = m.DistributionId,
                IssuedAtUtc = m.IssuedAtUtc,
                SignatureAlgorithm = m.SignatureAlgorithm,
                Signature = m.Signature,
            };
        }
    }
}
