/*
 * Catalogue entry for a downloadable family file, mapped to snake_case JSON keys through
 * Newtonsoft.Json attributes. Initializers supply values for keys the payload omits, and the two
 * JsonIgnore properties derive display values without being serialized.
 */
using Newtonsoft.Json;
using System;

namespace ALDADOR.Core.Models
{
    public class BimFamily
    {
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [JsonProperty("asset_code")]
        public string AssetCode { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("category")]
        public string Category { get; set; } = string.Empty;

        [JsonProperty("subcategory")]
        public string? Subcategory { get; set; }

        [JsonProperty("manufacturer")]
        public string? Manufacturer { get; set; }

        [JsonProperty("description")]
        public string? Description { get; set; }

        /// <summary>
        /// Used when revit_version_min is absent from the JSON.
        /// </summary>
        [JsonProperty("revit_version_min")]
        public int RevitVersionMin { get; set; } = 2023;

        [JsonProperty("file_url")]
        public string FileUrl { get; set; } = string.Empty;

        [JsonProperty("file_size_bytes")]
        public long FileSizeBytes { get; set; }

        [JsonProperty("thumbnail_url")]
        public string? ThumbnailUrl { get; set; }

        [JsonProperty("plan_tier")]
        public string PlanTier { get; set; } = "free";

        [JsonProperty("downloads_count")]
        public int DownloadsCount { get; set; }

        [JsonProperty("views_count")]
        public int ViewsCount { get; set; }

        [JsonProperty("unique_users_count")]
        public int UniqueUsersCount { get; set; }

        /// <summary>
        /// A missing rating_avg reads as 5.0 even when RatingCount is zero.
        /// </summary>
        [JsonProperty("rating_avg")]
        public double RatingAvg { get; set; } = 5.0;

        [JsonProperty("rating_count")]
        public int RatingCount { get; set; }

        [JsonProperty("tags")]
        public string[] Tags { get; set; } = Array.Empty<string>();

        [JsonProperty("parameters_json")]
        public string? ParametersJson { get; set; }

        [JsonProperty("is_active")]
        public bool IsActive { get; set; } = true;

        [JsonProperty("unit_price")]
        public decimal UnitPrice { get; set; } = 0.00m;

        /// <summary>
        /// Defaults to construction time in UTC unless created_at is supplied.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Case-insensitive match on "pro" only; "premium" or any other tier yields false.
        /// </summary>
        [JsonIgnore]
        public bool IsProOnly => string.Equals(PlanTier, "pro", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public string FormattedSize
        {
            get
            {
                // Zero or negative sizes show the file type label instead of a size.
                if (FileSizeBytes <= 0) return "RFA";
                // Converts to binary megabytes with one decimal, formatted with the current
                // culture: 1572864 bytes is 1.5, shown as "1.5 MB".
                double mb = FileSizeBytes / (1024.0 * 1024.0);
                return $"{mb:F1} MB";
            }
        }
    }
}
