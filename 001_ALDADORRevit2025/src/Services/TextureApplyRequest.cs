using System.Threading.Tasks;
using ALDADOR.Core.Models;

namespace ALDADOR.Revit2025.Services
{
    /// <summary>
    /// Captures all data needed to apply a surface finish texture to the selected
    /// Revit face. The actual API calls run on the Revit UI thread via ExternalEvent.
    /// Suporta tanto o caminho legacy (albedo + bump) quanto o PBR puro
    /// (albedo + roughness + normal + displacement).
    /// </summary>
    public class TextureApplyRequest
    {
        public BimTexture Texture         { get; set; } = new();
        /// <summary>
        /// Required by the handler in both the legacy and PBR paths; empty means no base color map
        /// was supplied.
        /// </summary>
        public string     LocalAlbedoPath { get; set; } = string.Empty;

        // Legacy
        public string?    LocalBumpPath   { get; set; }

        // PBR puro
        public string?    LocalRoughnessPath    { get; set; }
        public string?    LocalNormalPath       { get; set; }
        public string?    LocalDisplacementPath { get; set; }

        /// <summary>
        /// Created per request, so each caller awaits only its own result; the handler must
        /// complete it exactly once or the caller waits forever.
        /// </summary>
        public TaskCompletionSource<bool> CompletionSource { get; set; } = new();
    }
}
