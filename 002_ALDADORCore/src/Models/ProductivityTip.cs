/*
 * JSON model of a productivity tip with snake_case names. A new tip gets a fresh Guid Id, starts
 * active, and stamps UpdatedAt with the UTC time of construction.
 */
using System;
using Newtonsoft.Json;

namespace ALDADOR.Core.Models
{
    public class ProductivityTip
    {
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Title has no initializer, so unlike Content it stays null when the JSON omits it.
        /// </summary>
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; } = string.Empty;

        [JsonProperty("image_url")]
        public string? ImageUrl { get; set; }

        [JsonProperty("action_text")]
        public string? ActionText { get; set; }

        [JsonProperty("action_url")]
        public string? ActionUrl { get; set; }

        [JsonProperty("is_active")]
        public bool IsActive { get; set; } = true;

        [JsonProperty("updated_at")]
        public DateTime? UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
