/*
 * Cached listing of the personal library from one provider. The category names and items both
 * start as empty lists, so they are not null after construction, and LastSyncedAtUtc defaults to
 * the creation time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ALDADOR.Core.Models.PersonalLibrary
{
    public class PersonalLibraryCatalog
    {
        [JsonProperty("provider")]
        public CloudProviderType Provider { get; set; }

        [JsonProperty("last_synced_at_utc")]
        public DateTime LastSyncedAtUtc { get; set; } = DateTime.UtcNow;

        [JsonProperty("categories")]
        public List<string> Categories { get; set; } = new List<string>();

        [JsonProperty("items")]
        public List<PersonalFamilyItem> Items { get; set; } = new List<PersonalFamilyItem>();
    }
}
