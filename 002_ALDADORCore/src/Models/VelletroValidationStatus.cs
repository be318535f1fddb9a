/*
 * Outcome of VELLETRO validation; VelletroValidationResult.IsValid treats only ValidMaster and
 * ValidDistributed as valid.
 */
namespace ALDADOR.Core.Models
{
    public enum VelletroValidationStatus
    {
        ValidMaster,
        ValidDistributed,
        InvalidMarker,
        InvalidFingerprint,
        InvalidSignature,
        MissingSchema,
        MissingParameter,
        InconsistentMetadata,
        LegacyUnverified,
        Unprotected
    }
}
