/*
 * Describes an available update: the internal Version, its UI label, release notes and package
 * URL. PublishedAt defaults to the UTC time at which the object is created.
 */
using System;

namespace ALDADOR.Core.Models
{
    public class UpdateInfo
    {
        public string Version { get; set; } = string.Empty;
        public string DisplayVersion { get; set; } = string.Empty; // Ex: "V 1.0"
        public string ReleaseNotes { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty; // URL do pacote de deploy
        public DateTime PublishedAt { get; set; } = DateTime.UtcNow;
    }
}
