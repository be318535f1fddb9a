/*
 * One family file in the user's cloud library, persisted as snake_case JSON together with local
 * cache paths for its thumbnail and its downloaded copy. Category defaults to "Geral" and
 * ModifiedAtUtc to the creation time when the source does not supply them.
 */
using Newtonsoft.Json;
using System;

namespace ALDADOR.Core.Models.PersonalLibrary
{
    public class PersonalFamilyItem
    {
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty; // ID único do provedor

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty; // Nome do arquivo sem extensão

        [JsonProperty("file_name")]
        public string FileName { get; set; } = string.Empty; // Nome com extensão (ex: parede.rfa)

        [JsonProperty("relative_path")]
        public string RelativePath { get; set; } = string.Empty; // Caminho relativo na pasta remota do Drive

        [JsonProperty("category")]
        public string Category { get; set; } = "Geral"; // Categoria inferida

        [JsonProperty("file_size_bytes")]
        public long FileSizeBytes { get; set; }

        /// <summary>
        /// Computed for display only and excluded from JSON.
        /// </summary>
        [JsonIgnore]
        public string FormattedSize
        {
            get
            {
                // Thresholds use 1024: 500 gives "500 B", 1536 gives "1.5 KB" and 5242880 gives
                // "5.0 MB". Anything larger is still shown in MB, and the decimal separator
                // follows the current culture.
                if (FileSizeBytes < 1024) return $"{FileSizeBytes} B";
                if (FileSizeBytes < 1024 * 1024) return $"{FileSizeBytes / 1024.0:F1} KB";
                return $"{FileSizeBytes / (1024.0 * 1024.0):F1} MB";
            }
        }

        [JsonProperty("modified_at_utc")]
        public DateTime ModifiedAtUtc { get; set; } = DateTime.UtcNow;

        [JsonProperty("thumbnail_path")]
        public string? ThumbnailPath { get; set; } // Caminho da miniatura do Drive em cache

        [JsonProperty("local_cached_file_path")]
        public string LocalCachedFilePath { get; set; } = string.Empty; // Caminho no disco contendo o arquivo original em cache

        [JsonProperty("cloud_provider")]
        public CloudProviderType CloudProvider { get; set; }
    }
}
