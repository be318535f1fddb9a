/*
 * Catalogue entry for a texture material, holding albedo and optional map URLs, shading values,
 * colour, real-world tile size and plan tier, mapped to snake_case JSON keys. Defaults fill
 * omitted keys. The JsonIgnore helpers turn the stored values into thumbnail, size and plan-badge
 * text for display.
 */
using Newtonsoft.Json;
using System;

namespace ALDADOR.Core.Models
{
    public class BimTexture
    {
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("category")]
        public string Category { get; set; } = "Pisos";

        [JsonProperty("manufacturer")]
        public string? Manufacturer { get; set; }

        [JsonProperty("description")]
        public string? Description { get; set; }

        [JsonProperty("tipo_aplicacao")]
        public string TipoAplicacao { get; set; } = "parede_pintura";

        [JsonProperty("albedo_url")]
        public string AlbedoUrl { get; set; } = string.Empty;

        [JsonProperty("thumbnail_url")]
        public string? ThumbnailUrl { get; set; }

        [JsonProperty("bump_url")]
        public string? BumpUrl { get; set; }

        [JsonProperty("roughness_url")]
        public string? RoughnessUrl { get; set; }

        [JsonProperty("normal_url")]
        public string? NormalUrl { get; set; }

        [JsonProperty("displacement_url")]
        public string? DisplacementUrl { get; set; }

        [JsonProperty("metadata_file_url")]
        public string? MetadataFileUrl { get; set; }

        [JsonProperty("bump_amount")]
        public double BumpAmount { get; set; } = 0.30;

        [JsonProperty("glossiness")]
        public double Glossiness { get; set; } = 0.50;

        /// <summary>
        /// The three colour channels each default to 200, a light neutral grey when no colour is
        /// sent.
        /// </summary>
        [JsonProperty("color_r")]
        public int ColorR { get; set; } = 200;

        [JsonProperty("color_g")]
        public int ColorG { get; set; } = 200;

        [JsonProperty("color_b")]
        public int ColorB { get; set; } = 200;

        [JsonProperty("smoothness")]
        public int Smoothness { get; set; } = 50;

        [JsonProperty("transparency")]
        public int Transparency { get; set; } = 0;

        /// <summary>
        /// Real-world tile size; DisplayDimensions labels both axes in metres.
        /// </summary>
        [JsonProperty("real_scale_x")]
        public double RealScaleX { get; set; } = 1.0;

        [JsonProperty("real_scale_y")]
        public double RealScaleY { get; set; } = 1.0;

        /// <summary>
        /// The metadata_json key is read as a nested AldaDorMaterialData object, and the property
        /// stays null when the key is absent.
        /// </summary>
        [JsonProperty("metadata_json")]
        public AldaDorMaterialData? Metadata { get; set; }

        [JsonProperty("plan_tier")]
        public string PlanTier { get; set; } = "free";

        [JsonProperty("is_active")]
        public bool IsActive { get; set; } = true;

        [JsonProperty("downloads_count")]
        public int DownloadsCount { get; set; }

        [JsonProperty("views_count")]
        public int ViewsCount { get; set; }

        [JsonProperty("unique_users_count")]
        public int UniqueUsersCount { get; set; }

        [JsonProperty("rating_avg")]
        public double RatingAvg { get; set; } = 5.0;

        [JsonProperty("rating_count")]
        public int RatingCount { get; set; }

        // Propriedades auxiliares para exibição
        [JsonIgnore]
        public string EffectiveThumbnailUrl => string.IsNullOrWhiteSpace(ThumbnailUrl) ? AlbedoUrl : ThumbnailUrl;

        /// <summary>
        /// The "0.##" format keeps at most two decimals and drops trailing zeros: 1.0 and 0.333
        /// give "1 × 0.33 m".
        /// </summary>
        [JsonIgnore]
        public string DisplayDimensions => $"{RealScaleX:0.##} × {RealScaleY:0.##} m";

        /// <summary>
        /// Tier checks ignore case, so "PRO" and "pro" both match.
        /// </summary>
        [JsonIgnore]
        public bool IsPro => string.Equals(PlanTier, "pro", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool IsPremium => string.Equals(PlanTier, "premium", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any tier that is neither pro nor premium counts as free, including empty or unknown
        /// values.
        /// </summary>
        [JsonIgnore]
        public bool IsFree => !IsPro && !IsPremium;

        /// <summary>
        /// Premium is tested first; an unknown tier falls through to the free badge.
        /// </summary>
        [JsonIgnore]
        public string PlanBadgeText => IsPremium ? "PREMIUM" : (IsPro ? "PRO" : "GRÁTIS");
    }
}
