/*
 * Settings for colouring tabs. A standard mode is driven by per-category colours and a colour
 * seed, and an advanced mode by an ordered list of text-filter rules, each with its own colour and
 * style. CreateDefault returns a config with both modes off, a random seed and two enabled sample
 * rules.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ALDADOR.Core.Models
{
    public class ChromaTabsConfig
    {
        [JsonProperty("standard_style_mode")]
        public string StandardStyleMode { get; set; } = "FullFill";

        [JsonProperty("strip_thickness")]
        public int StripThickness { get; set; } = 4;

        [JsonProperty("is_standard_active")]
        public bool IsStandardActive { get; set; } = false;

        [JsonProperty("is_advanced_active")]
        public bool IsAdvancedActive { get; set; } = false;

        [JsonProperty("color_seed")]
        public int ColorSeed { get; set; } = 42;

        /// <summary>
        /// Keys compare ignoring case, so category names that differ only in letter case share one
        /// colour entry.
        /// </summary>
        [JsonProperty("category_colors")]
        public Dictionary<string, string> CategoryColors { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        [JsonProperty("advanced_rules")]
        public List<ChromaTabsRule> AdvancedRules { get; set; } = new List<ChromaTabsRule>();

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Each call draws a new seed from Random.Next(100, 99999), whose upper bound is exclusive,
        /// so seeds range from 100 to 99998.
        /// </summary>
        public static ChromaTabsConfig CreateDefault()
        {
            return new ChromaTabsConfig
            {
                IsStandardActive = false,
                IsAdvancedActive = false,
                StandardStyleMode = "FullFill",
                StripThickness = 4,
                ColorSeed = new Random().Next(100, 99999),
                CategoryColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                AdvancedRules = new List<ChromaTabsRule>
                {
                    new ChromaTabsRule { FilterText = "CONSTRUIR", ColorHex = "#FF7A00", StyleMode = "FullFill", StripThickness = 4, IsEnabled = true },
                    new ChromaTabsRule { FilterText = "REFORMA", ColorHex = "#007ACC", StyleMode = "FullFill", StripThickness = 4, IsEnabled = true }
                },
                UpdatedAt = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Rule Ids default to a new GUID in "N" form, 32 hex digits without hyphens, and are replaced
    /// when the JSON carries an id.
    /// </summary>
    public class ChromaTabsRule
    {
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [JsonProperty("filter_text")]
        public string FilterText { get; set; } = string.Empty;

        [JsonProperty("color_hex")]
        public string ColorHex { get; set; } = "#FF7A00";

        [JsonProperty("style_mode")]
        public string StyleMode { get; set; } = "FullFill";

        [JsonProperty("strip_thickness")]
        public int StripThickness { get; set; } = 4;

        [JsonProperty("is_enabled")]
        public bool IsEnabled { get; set; } = true;
    }
}
