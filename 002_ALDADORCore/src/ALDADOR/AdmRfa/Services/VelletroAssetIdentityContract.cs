/*
 * Builds and checks the text markers that tie a component file to its asset. A master marker
 * hashes the asset id with its version, and a distribution marker hashes the asset id with the id
 * of one issued copy. Each marker is a fixed prefix plus the lowercase SHA-256 hex of a
 * pipe-joined canonical string. Validation never decodes a marker: it rebuilds the expected marker
 * from the same inputs and compares the two ordinally. The signing payload joins the fields of an
 * issued copy into one pipe-separated line, and the constants fix the contract version, prefixes,
 * and schema and parameter identities stamped into files.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace AldaDor.AdmRfa.Services
{
    /// <summary>
    /// Versioned VELLETRO asset identity contract.
    /// Defines canonical embedded identity, forensic fingerprints,
    /// and signed distribution evidence.
    /// </summary>
    public static class VelletroAssetIdentityContract
    {
        public const string ContractVersion = "VELLETRO1";
        public const string StorageSchemaName = "VelletroAssetIdentityV1";
        public const string VendorId = "ALDADOR";
        public const string ForensicParameterName = "velletro_asset_identity";
        public const int FingerprintVersion = 1;
        public const string SignatureAlgorithm = "RS256";
        public const string StampVersion = "1.0";
        public const string AdminVersion = "1.3";

        /// <summary>
        /// Both prefixes begin with the contract version text, so a marker's kind can be read from
        /// its first six characters without knowing its inputs.
        /// </summary>
        public const string MasterMarkerPrefix = "VELLETRO1M:";
        public const string DistributionMarkerPrefix = "VELLETRO1D:";
        public const string LegacyStatus = "LEGACY_UNVERIFIED";

        // Stable schema and parameter identities for VELLETRO canonical identity (non-legacy).
        public static readonly Guid StorageSchemaGuid = new Guid("C2F70778-6B4D-4E83-A661-64F122F65A37");
        public static readonly Guid ForensicParameterGuid = new Guid("B5526F17-25E6-49B8-9609-5B5F6352A647");

        // Legacy GUIDs retained for migration / detection only.
        public static readonly Guid LegacySchemaGuid = new Guid("D75B108E-A47E-4818-B570-07BF6F7E53B1");
        public static readonly Guid LegacySharedParameterGuid = new Guid("8A42F2D1-C91E-47BC-BF53-53C7D4E7216F");

        /// <summary>
        /// Null becomes the empty string, so hashing never throws on null input. The UTF-8 bytes
        /// are hashed and each of the 32 hash bytes is written as two lowercase hex digits, giving
        /// 64 characters.
        /// </summary>
        public static string Sha256Hex(string input)
        {
            if (input == null) input = string.Empty;
            using (var sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);
                byte[] hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Master marker: bound to both assetId AND assetVersion.
        /// Format: VELLETRO1M:&lt;sha256hex&gt;
        /// </summary>
        public static string BuildMasterMarker(string assetId, string assetVersion)
        {
            // Inputs are trimmed but keep their case, so " A1 " and "A1" give the same marker
            // while "a1" does not. A null part adds nothing between the pipes, so null and empty
            // give equal markers. Example: asset "A1" with version "1.0.0" hashes
            // "VELLETRO1|MASTER|A1|1.0.0".
            string canonical = "VELLETRO1|MASTER|" + (assetId?.Trim()) + "|" + (assetVersion?.Trim());
            return MasterMarkerPrefix + Sha256Hex(canonical);
        }

        /// <summary>
        /// Distribution marker: bound to both assetId AND distributionId.
        /// Format: VELLETRO1D:&lt;sha256hex&gt;
        /// </summary>
        public static string BuildDistributionMarker(string assetId, string distributionId)
        {
            // Uses the same scheme as the master marker but with the DISTRIBUTION tag. The two
            // kinds therefore never hash the same canonical text, even when the ids are equal.
            string canonical = "VELLETRO1|DISTRIBUTION|" + (assetId?.Trim()) + "|" + (distributionId?.Trim());
            return DistributionMarkerPrefix + Sha256Hex(canonical);
        }

        public static string BuildCanonicalSigningPayload(
            string assetId,
            string assetVersion,
            string distributionId,
            string issuedAtUtc,
            string masterFingerprint)
        {
            // Field order is fixed and a null field becomes an empty slot. Anything checking a
            // signature must rebuild this string from the same five trimmed values in the same
            // order. Nothing is hashed here.
            return string.Format(
                "VELLETRO1|{0}|{1}|{2}|{3}|{4}",
                assetId?.Trim(),
                assetVersion?.Trim(),
                distributionId?.Trim(),
                issuedAtUtc?.Trim(),
                masterFingerprint?.Trim());
        }

        public static bool IsMasterMarker(string marker)
        {
            // The comparison is ordinal and case-sensitive, so "velletro1m:" is not recognised. A null
            // marker returns false instead of throwing.
            return marker != null && marker.StartsWith(MasterMarkerPrefix, StringComparison.Ordinal);
        }

        public static bool IsDistributionMarker(string marker)
        {
            return marker != null && marker.StartsWith(DistributionMarkerPrefix, StringComparison.Ordinal);
        }

        public static bool ValidateMasterMarker(string marker, string assetId, string assetVersion)
        {
            // Blank markers are rejected before any hashing. A valid marker is always 70
            // characters: a 6-character prefix plus 64 hex digits.
            if (string.IsNullOrWhiteSpace(marker)) return false;
            string expected = BuildMasterMarker(assetId, assetVersion);
            // Sha256Hex emits lowercase hex, so a marker whose hex is uppercase fails even when it
            // holds the same hash.
            return string.Equals(marker, expected, StringComparison.Ordinal);
        }

        public static bool ValidateDistributionMarker(string marker, string assetId, string distributionId)
        {
            if (string.IsNullOrWhiteSpace(marker)) return false;
            string expected = BuildDistributionMarker(assetId, distributionId);
            return string.Equals(marker, expected, StringComparison.Ordinal);
        }
    }
}
