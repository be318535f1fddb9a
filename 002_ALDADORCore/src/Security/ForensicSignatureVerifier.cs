/*
 * Verifies signed asset identities and computes related hashes. ForensicConstants fixes the
 * contract names, versions and schema GUIDs. ForensicSignatureVerifier builds canonical payloads
 * through VelletroAssetIdentityContract and checks signatures against them. A DEV: prefix is
 * rejected, and HMAC:-prefixed or bare 64-digit hex values are compared with HMAC-SHA256 digests
 * under embedded keys. Anything else is treated as Base64 RS256 and checked with the configured or
 * supplied RSA public key, which is parsed from PEM by a small DER reader. VerifySignature returns
 * false rather than throwing on malformed input.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using ALDADOR.Core.Models;
using AldaDor.AdmRfa.Services;

namespace ALDADOR.Core.Security
{
    public static class ForensicConstants
    {
        public const string ContractVersion = "VELLETRO1";
        /// <summary>
        /// Read from VelletroAssetIdentityContract, so these always equal the contract's storage
        /// and parameter GUIDs.
        /// </summary>
        public static readonly Guid SchemaGuid = VelletroAssetIdentityContract.StorageSchemaGuid;
        public static readonly Guid SharedParameterGuid = VelletroAssetIdentityContract.ForensicParameterGuid;
        public const string SharedParameterName = "velletro_asset_identity";
        public static readonly Guid LegacySchemaGuid = VelletroAssetIdentityContract.LegacySchemaGuid;
        public static readonly Guid LegacySharedParameterGuid = VelletroAssetIdentityContract.LegacySharedParameterGuid;
        public const string VendorId = "ALDADOR";
        public const string SchemaName = "VelletroAssetIdentityV1";
        public const int CurrentFingerprintVersion = 1;
        public const string SignatureAlgorithm = "RS256";
        public const string CurrentStampVersion = "1.0";
        public const string AdminVersion = "1.3";
        public const string LegacyStatus = "LEGACY_UNVERIFIED";
    }

    public static class ForensicSignatureVerifier
    {
        /// <summary>
        /// Whitespace-only ids also raise ArgumentNullException; valid ids go straight to the
        /// contract's marker builder.
        /// </summary>
        public static string ComputeDerivedHash(string assetId, string distributionId)
        {
            if (string.IsNullOrWhiteSpace(assetId)) throw new ArgumentNullException("assetId");
            if (string.IsNullOrWhiteSpace(distributionId)) throw new ArgumentNullException("distributionId");
            return VelletroAssetIdentityContract.BuildDistributionMarker(assetId, distributionId);
        }

        public static string BuildCanonicalString(
            string assetId,
            string assetVersion,
            string distributionId,
            DateTime issuedAtUtc,
            string masterFingerprint)
        {
            // Same normalisation as AssetIdentity.ToCanonicalString (UTC, whole seconds, trailing
            // Z), so both produce identical payloads for identical fields.
            var canonicalIssuedAt = issuedAtUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            return VelletroAssetIdentityContract.BuildCanonicalSigningPayload(assetId, assetVersion, distributionId, canonicalIssuedAt, masterFingerprint);
        }

        /// <summary>
        /// Takes the timestamp text verbatim, for values already in signed form such as
        /// DistributionResponse.IssuedAtString; any reformatting would change the payload and fail
        /// verification.
        /// </summary>
        public static string BuildCanonicalString(
            string assetId,
            string assetVersion,
            string distributionId,
            string issuedAtUtc,
            string masterFingerprint)
        {
            return VelletroAssetIdentityContract.BuildCanonicalSigningPayload(assetId, assetVersion, distributionId, issuedAtUtc, masterFingerprint);
        }

        private static bool IsHex(string s)
        {
            // Null or empty input is not hex; otherwise every character must be 0-9, a-f or A-F.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the HMAC-SHA256 of the UTF-8 payload under any candidate key matches
        /// the hex signature.
        /// </summary>
        private static bool VerifyHmacHex(string canonicalPayload, string hexSignature)
        {
            // Keys are tried in order and the first match wins; an exception for one key moves on
            // to the next.
            string[] keysToTry = new[] { "<HMAC_SIGNING_KEY_1>", "<HMAC_SIGNING_KEY_2>" };
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(canonicalPayload);
            foreach (var keyStr in keysToTry)
            {
                try
                {
                    var keyBytes = System.Text.Encoding.UTF8.GetBytes(keyStr);
                    using (var hmac = new System.Security.Cryptography.HMACSHA256(keyBytes))
                    {
                        var computed = hmac.ComputeHash(messageBytes);
                        var sb = new System.Text.StringBuilder(computed.Length * 2);
                        // Lowercase two-digit hex per byte gives 64 characters; the comparison
                        // ignores case, so uppercase signatures match too.
                        for (int j = 0; j < computed.Length; j++) sb.Append(computed[j].ToString("x2"));
                        if (string.Equals(sb.ToString(), hexSignature, System.StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                catch { }
            }
            return false;
        }

        public static bool VerifySignature(string canonicalPayload, string signatureBase64, string publicKeyPem = null)
        {
            if (string.IsNullOrWhiteSpace(canonicalPayload) || string.IsNullOrWhiteSpace(signatureBase64))
                return false;

            // Trimmed once so that the prefix checks and the Base64 decode ignore surrounding
            // whitespace.
            var sig = signatureBase64.Trim();

            // 1. Assinaturas com prefixo DEV: não possuem verificação criptográfica
            if (sig.StartsWith("DEV:", StringComparison.OrdinalIgnoreCase))
            {
                // Rejected before the HMAC and RSA checks, so a DEV: value never verifies.
                return false;
            }

            // 2. Suporte a HMAC-SHA256 com prefixo HMAC:
            if (sig.StartsWith("HMAC:", StringComparison.OrdinalIgnoreCase))
            {
                // The five-character prefix is removed and the remainder trimmed; this HMAC result
                // is final and never falls through to RSA.
                string hmacHex = sig.Substring(5).Trim();
                return VerifyHmacHex(canonicalPayload, hmacHex);
            }

            // 3. Suporte a HMAC-SHA256 em hexadecimal puro (64 caracteres hex)
            if (sig.Length == 64 && IsHex(sig))
            {
                // A bare 64-digit hex string that fails HMAC still falls through to the RSA check
                // below.
                if (VerifyHmacHex(canonicalPayload, sig))
                    return true;
            }

            // 4. Verificação Criptográfica Autêntica RSA-SHA256 RS256 (Base64)
            string activeKey = publicKeyPem ?? ServerPublicKeyPem;
            // The ?? fallback applies only to null: an explicit empty or blank key skips RSA, and
            // the method returns false.
            if (!string.IsNullOrWhiteSpace(activeKey))
            {
                // Invalid Base64, malformed PEM and rejected key parameters all land in the catch,
                // leaving the result false.
                try
                {
                    var payloadBytes = Encoding.UTF8.GetBytes(canonicalPayload);
                    byte[] signatureBytes = Convert.FromBase64String(sig);
                    RSAParameters rsaParams = ParsePublicKeyPem(activeKey);
                    using (var rsa = RSA.Create())
                    {
                        rsa.ImportParameters(rsaParams);
                        // PKCS#1 v1.5 padding with SHA-256 is the RS256 scheme named by
                        // ForensicConstants.SignatureAlgorithm.
                        if (rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                            return true; // RS256 Autenticação RSA Válida!
                    }
                }
                catch (Exception) { }
            }
            
            return false;
        }

        public static bool VerifyIdentity(AssetIdentity identity, string publicKeyPem = null)
        {
            if (identity == null)
                return false;

            // The payload is rebuilt from the identity's own fields, so changing any signed field
            // invalidates Signature.
            var canonical = identity.ToCanonicalString();
            return VerifySignature(canonical, identity.Signature, publicKeyPem);
        }
        
        /// <summary>
        /// Chave Pública do Servidor RSA configurada localmente para verificação local RS256.
        /// </summary>
        public static string ServerPublicKeyPem { get; set; } = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwS/2VqBFLWsWz+FLX0H5
BkTatjSz2yXUxmfyS4YGdxG1YsGDEt1Os6+No24bc5Ic8yU26u3gOSy5YDQEfTIy
OwOaZXUCEqQyQvkULGPHESQgoFeKk50DNb2psfG1cxQJMACLPBEMjh1fq7Qi4hU5
qw96fN2ogU5KIGTw1l7JUfozzpuXoZQ4U+ZiSGo0a67GF/CTjhRpPGsctg783iPD
ENEOdRNfWA3/CRZGhHjUlKni23SAQi0e+N/NpEQVaKY9rHOIZJyNK1qz1rtSYric
SL/gaZ88CD/kMjO3yLrwtHEdgpKmXNl/a3NBRJuLmahHWPolCEENyGZaWVNwXg8B
1QIDAQAB
-----END PUBLIC KEY-----";

        /// <summary>
        /// Accepts both SubjectPublicKeyInfo ("PUBLIC KEY") and bare PKCS#1 ("RSA PUBLIC KEY") PEM
        /// and returns only the modulus and exponent. Unlike VerifySignature, it throws on
        /// malformed input.
        /// </summary>
        public static RSAParameters ParsePublicKeyPem(string pem)
        {
            if (string.IsNullOrWhiteSpace(pem))
                throw new ArgumentNullException("pem");

            var cleanBase64 = pem.Replace("-----BEGIN PUBLIC KEY-----", "")
                                 .Replace("-----END PUBLIC KEY-----", "")
                                 .Replace("-----BEGIN RSA PUBLIC KEY-----", "")
                                 .Replace("-----END RSA PUBLIC KEY-----", "")
                                 .Replace("\r", "")
                                 .Replace("\n", "")
                                 .Trim();

            var derEncoded = Convert.FromBase64String(cleanBase64);

            using (var stream = new System.IO.MemoryStream(derEncoded))
            using (var reader = new System.IO.BinaryReader(stream))
            {
                // Both accepted layouts start with an outer SEQUENCE; its length is read and not
                // used.
                if (reader.ReadByte() != 0x30)
                    throw new CryptographicException("Formato ASN.1 inválido: esperava SEQUENCE.");
                
                ReadAsn1Length(reader);

                // A nested SEQUENCE here is the SubjectPublicKeyInfo algorithm identifier, which
                // is skipped whole; an INTEGER means the PKCS#1 key starts directly.
                int seqOrInteger = reader.ReadByte();
                if (seqOrInteger == 0x30)
                {
                    int algIdLength = ReadAsn1Length(reader);
                    reader.ReadBytes(algIdLength);
                    
                    if (reader.ReadByte() != 0x03)
                        throw new CryptographicException("Formato ASN.1 inválido: esperava BIT STRING.");
                    
                    ReadAsn1Length(reader);
                    // Skips the BIT STRING's unused-bits byte before the inner RSAPublicKey
                    // SEQUENCE.
                    reader.ReadByte();
                    
                    if (reader.ReadByte() != 0x30)
                        throw new CryptographicException("Formato ASN.1 inválido: esperava SEQUENCE interna.");
                    
                    ReadAsn1Length(reader);
                    seqOrInteger = reader.ReadByte();
                }

                if (seqOrInteger != 0x02)
                {
                    throw new CryptographicException("Formato ASN.1 inválido: esperava INTEGER do Modulus.");
                }

                int modLength = ReadAsn1Length(reader);
                byte[] modulus = reader.ReadBytes(modLength);
                // DER prefixes a zero byte when the top bit is set, so a 257-byte modulus starting
                // with 0x00 becomes 256 bytes, the size of a 2048-bit key.
                if (modulus.Length > 0 && modulus[0] == 0)
                {
                    var trimmedMod = new byte[modulus.Length - 1];
                    Buffer.BlockCopy(modulus, 1, trimmedMod, 0, trimmedMod.Length);
                    modulus = trimmedMod;
                }

                if (reader.ReadByte() != 0x02)
                    throw new CryptographicException("Formato ASN.1 inválido: esperava INTEGER do Exponent.");
                
                int expLength = ReadAsn1Length(reader);
                // The exponent is kept as read, including any leading zero.
                byte[] exponent = reader.ReadBytes(expLength);

                return new RSAParameters
                {
                    Modulus = modulus,
                    Exponent = exponent
                };
            }
        }

        /// <summary>
        /// Decodes a DER length. A byte below 0x80 is the length itself; otherwise its low seven
        /// bits count the big-endian bytes that follow, so 0x82 0x01 0x0A gives 266.
        /// </summary>
        private static int ReadAsn1Length(System.IO.BinaryReader reader)
        {
            byte b = reader.ReadByte();
            if ((b & 0x80) == 0x00)
                return b;
            
            int numBytes = b & 0x7F;
            int length = 0;
            for (int i = 0; i < numBytes; i++)
            {
                length = (length << 8) | reader.ReadByte();
            }
            return length;
        }
        
        public static string ComputeSha256(string input)
        {
            return VelletroAssetIdentityContract.Sha256Hex(input);
        }

        /// <summary>
        /// A missing file yields an empty string rather than an exception. Otherwise the file is
        /// streamed through SHA-256 with a 64 KB buffer while other readers may share it, and the
        /// digest is returned as 64 lowercase hex digits.
        /// </summary>
        public static string ComputeFileSha256(string filePath)
        {
            if (!File.Exists(filePath))
                return string.Empty;

            using (var sha256 = SHA256.Create())
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                byte[] hash = sha256.ComputeHash(stream);
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
