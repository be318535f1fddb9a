/*
 * Describes one open view for listing. The JSON-mapped fields carry the labels and classification
 * shown to the user. The JsonIgnore fields hold runtime handles for the host document and view;
 * they are never serialized, so they are lost on any JSON round trip.
 */
using Newtonsoft.Json;

namespace ALDADOR.Core.Models
{
    public class RevitViewInfo
    {
        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty; // Nome para exibição na lista
        
        [JsonProperty("view_name")]
        public string ViewName { get; set; } = string.Empty;

        [JsonProperty("category")]
        public string Category { get; set; } = string.Empty; // Vista, Folha, Legenda, Família

        [JsonProperty("subcategory")]
        public string Subcategory { get; set; } = string.Empty; // Planta, Corte, Elevação, 3D, Agenda, Diálogo, Gráfico, etc.

        [JsonProperty("view_type")]
        public string ViewType { get; set; } = string.Empty; // Tipo técnico exato (ex: FloorPlan, Section, DrawingSheet)

        [JsonProperty("is_family")]
        public bool IsFamily { get; set; } // Documento é Família

        [JsonProperty("full_browser_path")]
        public string FullBrowserPath { get; set; } = string.Empty;

        /// <summary>
        /// Because JSON skips them, after deserializing, DocumentPointer and ViewId are zero and
        /// DocumentTitle and DocumentKey are empty until code sets them again.
        /// </summary>
        [JsonIgnore]
        public long DocumentPointer { get; set; } // Endereço de memória do documento no Revit

        [JsonIgnore]
        public long ViewId { get; set; }

        [JsonIgnore]
        public string DocumentTitle { get; set; } = string.Empty;

        [JsonIgnore]
        public string DocumentKey { get; set; } = string.Empty;

        [JsonProperty("is_active")]
        public bool IsActive { get; set; }
    }
}
