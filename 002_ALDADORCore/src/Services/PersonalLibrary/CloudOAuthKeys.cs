/*
 * The OAuth app keys the user types into the cloud keys window: the Google client id and secret
 * and the Dropbox app key and secret. They are kept as JSON in cloud_oauth_keys.json under the
 * roaming application data folder. Load never returns null: a missing or unreadable file gives
 * empty strings.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace ALDADOR.Core.Services.PersonalLibrary
{
    public class CloudOAuthKeys
    {
        public string GoogleClientId { get; set; } = string.Empty;
        public string GoogleClientSecret { get; set; } = string.Empty;
        public string DropboxAppKey { get; set; } = string.Empty;
        public string DropboxAppSecret { get; set; } = string.Empty;

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALDADOR", "cloud_oauth_keys.json");

        public static CloudOAuthKeys Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonConvert.DeserializeObject<CloudOAuthKeys>(File.ReadAllText(FilePath));
                    if (loaded != null)
                    {
                        loaded.GoogleClientId ??= string.Empty;
                        loaded.GoogleClientSecret ??= string.Empty;
                        loaded.DropboxAppKey ??= string.Empty;
                        loaded.DropboxAppSecret ??= string.Empty;
                        return loaded;
                    }
                }
            }
            catch { }
            return new CloudOAuthKeys();
        }

        public static void Save(CloudOAuthKeys keys)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(keys, Formatting.Indented));
        }
    }
}
