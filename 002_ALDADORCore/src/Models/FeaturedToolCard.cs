/*
 * Promotional card data for the featured tool panel, read from snake_case JSON. Every property has
 * a built-in default text or flag, so an empty JSON object still yields a complete card pointing
 * at the ChromaTabs tool.
 */
using Newtonsoft.Json;
using System;

namespace ALDADOR.Core.Models
{
    public class FeaturedToolCard
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "featured_tool_default";

        [JsonProperty("badge")]
        public string Badge { get; set; } = "DESTAQUE";

        [JsonProperty("subtitle")]
        public string Subtitle { get; set; } = "Leitor de Template";

        [JsonProperty("title")]
        public string Title { get; set; } = "Personalização de Abas por Nome";

        [JsonProperty("description")]
        public string Description { get; set; } = "Faz a leitura automática do template atual do Revit e personaliza as abas e vistas com cores inteligentes baseadas no nome.";

        [JsonProperty("button_text")]
        public string ButtonText { get; set; } = "Configurar Cores do Template →";

        [JsonProperty("target_tool")]
        public string TargetTool { get; set; } = "ChromaTabs";

        [JsonProperty("is_active")]
        public bool IsActive { get; set; } = true;

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Same as the parameterless constructor: all initializer defaults, with UpdatedAt set to
        /// the current UTC time.
        /// </summary>
        public static FeaturedToolCard CreateDefault()
        {
            return new FeaturedToolCard();
        }
    }
}
