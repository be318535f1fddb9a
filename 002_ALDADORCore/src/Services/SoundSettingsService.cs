/*
 * Keeps notification sound preferences for each category in memory and mirrors them to a JSON file
 * under the user's roaming application data folder. The constructor loads the file once.
 * SaveSettings replaces the whole settings object and UpdateCategory flips one flag; both then
 * rewrite the file and raise SoundSettingsChanged so listeners can read the new values. A single
 * lock guards swapping the settings reference and serializing it, while file I/O and the event run
 * outside the lock. Read and write failures are swallowed, so callers keep seeing the defaults or
 * the last in-memory values.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace ALDADOR.Core.Services
{
    public class SoundSettingsService
    {
        /// <summary>
        /// Lazy defers construction, and with it the file read, until Instance is first used; the
        /// default Lazy mode builds only one instance even if threads race.
        /// </summary>
        private static readonly Lazy<SoundSettingsService> _instance = new Lazy<SoundSettingsService>(() => new SoundSettingsService());
        public static SoundSettingsService Instance => _instance.Value;

        /// <summary>
        /// Resolved once per process; the file sits in a subfolder of the roaming application data
        /// folder, which PersistToFile creates on demand.
        /// </summary>
        private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALDADOR",
            "sound_settings.json"
        );

        public event EventHandler SoundSettingsChanged;

        private SoundSettings _settings = new SoundSettings();
        private readonly object _lock = new object();

        public SoundSettings Settings
        {
            get
            {
                lock (_lock)
                {
                    return _settings;
                }
            }
        }

        public SoundSettingsService()
        {
            LoadSettings();
        }

        public bool IsCategoryEnabled(SoundNotificationCategory category)
        {
            lock (_lock)
            {
                // The master flag gates every category, including Master itself: with
                // MasterEnabled false and BillingEnabled true, Billing still reports false.
                if (!_settings.MasterEnabled) return false;

                switch (category)
                {
                    case SoundNotificationCategory.Billing: return _settings.BillingEnabled;
                    case SoundNotificationCategory.NewFamily: return _settings.NewFamilyEnabled;
                    case SoundNotificationCategory.Announcement: return _settings.AnnouncementEnabled;
                    case SoundNotificationCategory.Auth: return _settings.AuthEnabled;
                    case SoundNotificationCategory.FamilyLoaded: return _settings.FamilyLoadedEnabled;
                    case SoundNotificationCategory.Tutorial: return _settings.TutorialEnabled;
                    case SoundNotificationCategory.Other: return _settings.OtherEnabled;
                    case SoundNotificationCategory.Master: return _settings.MasterEnabled;
                    // Values outside the listed cases fall back to the Other flag.
                    default: return _settings.OtherEnabled;
                }
            }
        }

        public void SaveSettings(SoundSettings newSettings)
        {
            lock (_lock)
            {
                _settings = newSettings;
            }
            PersistToFile();
            SoundSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateCategory(SoundNotificationCategory category, bool isEnabled)
        {
            lock (_lock)
            {
                // Unlike IsCategoryEnabled, a value with no case here changes nothing, yet the
                // file is still rewritten and the event still raised.
                switch (category)
                {
                    case SoundNotificationCategory.Master: _settings.MasterEnabled = isEnabled; break;
                    case SoundNotificationCategory.Billing: _settings.BillingEnabled = isEnabled; break;
                    case SoundNotificationCategory.NewFamily: _settings.NewFamilyEnabled = isEnabled; break;
                    case SoundNotificationCategory.Announcement: _settings.AnnouncementEnabled = isEnabled; break;
                    case SoundNotificationCategory.Auth: _settings.AuthEnabled = isEnabled; break;
                    case SoundNotificationCategory.FamilyLoaded: _settings.FamilyLoadedEnabled = isEnabled; break;
                    case SoundNotificationCategory.Tutorial: _settings.TutorialEnabled = isEnabled; break;
                    case SoundNotificationCategory.Other: _settings.OtherEnabled = isEnabled; break;
                }
            }
            PersistToFile();
            SoundSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    var json = File.ReadAllText(SettingsFilePath);
                    // Properties missing from the file keep the values a new SoundSettings starts
                    // with; a literal JSON null deserializes to null, and the current settings are
                    // kept.
                    var settings = JsonConvert.DeserializeObject<SoundSettings>(json);
                    if (settings != null)
                    {
                        lock (_lock)
                        {
                            _settings = settings;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void PersistToFile()
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string json;
                // Serializing and writing under the lock means the JSON never reflects a
                // half-applied UpdateCategory, and an older snapshot is never written last.
                lock (_lock)
                {
                    json = JsonConvert.SerializeObject(_settings, Formatting.Indented);
                    File.WriteAllText(SettingsFilePath, json);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
