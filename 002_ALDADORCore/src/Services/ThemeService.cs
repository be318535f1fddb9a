/*
 * Holds the selected color theme and optional custom color overrides, loaded from and saved to a
 * JSON file in the roaming application data folder. ThemeService is a lazily created singleton
 * whose private constructor loads that file. SetTheme and ApplyCustomColors update the properties,
 * save them, and then raise events so listeners can restyle. ThemeSettingsData is the exact shape
 * written and read. The built-in palettes in AvailableThemes are fixed and are looked up by
 * AppTheme.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ALDADOR.Core.Enums;
using ALDADOR.Core.Models;

namespace ALDADOR.Core.Services
{
    /// <summary>
    /// File shape shared by SaveSettings and LoadSettings; a null custom color means no override
    /// for that slot.
    /// </summary>
    public class ThemeSettingsData
    {
        public AppTheme Theme { get; set; }
        public string? CustomAccentHex { get; set; }
        public string? CustomBackgroundHex { get; set; }
        public string? CustomCardHex { get; set; }
        public string? CustomBorderHex { get; set; }
    }

    public class ThemeService : IThemeService
    {
        private static ThemeService? _instance;
        /// <summary>
        /// Created on the first read of Instance, with no locking around the creation.
        /// </summary>
        public static ThemeService Instance => _instance ?? (_instance = new ThemeService());

        public AppTheme CurrentTheme { get; private set; }

        public string? CustomAccentHex { get; private set; }
        public string? CustomBackgroundHex { get; private set; }
        public string? CustomCardHex { get; private set; }
        public string? CustomBorderHex { get; private set; }

        /// <summary>
        /// True as soon as any one of the four overrides holds non-blank text.
        /// </summary>
        public bool HasCustomColors =>
            !string.IsNullOrWhiteSpace(CustomAccentHex) ||
            !string.IsNullOrWhiteSpace(CustomBackgroundHex) ||
            !string.IsNullOrWhiteSpace(CustomCardHex) ||
            !string.IsNullOrWhiteSpace(CustomBorderHex);

        public event EventHandler<AppTheme>? ThemeChanged;
        public event EventHandler? CustomColorsChanged;

        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALDADOR",
            "theme_settings.json");

        /// <summary>
        /// Five fixed palettes, one per AppTheme value listed. IsDark tells the UI whether to use
        /// the dark or light variant.
        /// </summary>
        public IReadOnlyList<ThemeInfo> AvailableThemes { get; } = new List<ThemeInfo>
        {
            new ThemeInfo
            {
                Theme = AppTheme.Aldador,
                DisplayName = "aldador",
                Category = "padrão",
                IsDark = false,
                AccentHex = "#2E7D4F",
                BackgroundHex = "#F4F6F5",
                CardHex = "#FFFFFF",
                BorderHex = "#E2E8E4",
                TextHex = "#111814"
            },
            new ThemeInfo
            {
                Theme = AppTheme.Abyss,
                DisplayName = "abyss",
                Category = "dark",
                IsDark = true,
                AccentHex = "#007FFF",
                BackgroundHex = "#080E21",
                CardHex = "#101C3D",
                BorderHex = "#1C2E5E",
                TextHex = "#F8FAFC"
            },
            new ThemeInfo
            {
                Theme = AppTheme.Magma,
                DisplayName = "magma",
                Category = "dark",
                IsDark = true,
                AccentHex = "#FF6B00",
                BackgroundHex = "#14171A",
                CardHex = "#20242B",
                BorderHex = "#2D333D",
                TextHex = "#F8FAFC"
            },
            new ThemeInfo
            {
                Theme = AppTheme.Duna,
                DisplayName = "duna",
                Category = "light",
                IsDark = false,
                AccentHex = "#D97706",
                BackgroundHex = "#F6F2EA",
                CardHex = "#FFFDF9",
                BorderHex = "#E5DDD1",
                TextHex = "#221C14"
            },
            new ThemeInfo
            {
                Theme = AppTheme.Nebula,
                DisplayName = "nebula",
                Category = "dark",
                IsDark = true,
                AccentHex = "#8B5CF6",
                BackgroundHex = "#12121D",
                CardHex = "#1C1C2E",
                BorderHex = "#2C2C45",
                TextHex = "#F5F3FF"
            }
        };

        /// <summary>
        /// Falls back to light (false) when CurrentTheme has no entry in AvailableThemes, for
        /// example a value read from the file that is not listed.
        /// </summary>
        public bool IsCurrentThemeDark => AvailableThemes.FirstOrDefault(t => t.Theme == CurrentTheme)?.IsDark ?? false;

        private ThemeService()
        {
            LoadSettings();
        }

        /// <summary>
        /// Switching theme discards every custom override before saving, and only ThemeChanged is
        /// raised.
        /// </summary>
        public void SetTheme(AppTheme theme)
        {
            CurrentTheme = theme;
            CustomAccentHex = null;
            CustomBackgroundHex = null;
            CustomCardHex = null;
            CustomBorderHex = null;
            SaveSettings();
            ThemeChanged?.Invoke(this, theme);
        }

        /// <summary>
        /// Blank inputs become null and others are trimmed, so " #FF0000 " is stored as "#FF0000";
        /// the hex text itself is not validated. CurrentTheme is kept, and listeners get
        /// CustomColorsChanged first, then ThemeChanged with the unchanged theme.
        /// </summary>
        public void ApplyCustomColors(string? accentHex, string? bgHex, string? cardHex, string? borderHex)
        {
            CustomAccentHex = string.IsNullOrWhiteSpace(accentHex) ? null : accentHex.Trim();
            CustomBackgroundHex = string.IsNullOrWhiteSpace(bgHex) ? null : bgHex.Trim();
            CustomCardHex = string.IsNullOrWhiteSpace(cardHex) ? null : cardHex.Trim();
            CustomBorderHex = string.IsNullOrWhiteSpace(borderHex) ? null : borderHex.Trim();
            SaveSettings();

            CustomColorsChanged?.Invoke(this, EventArgs.Empty);
            ThemeChanged?.Invoke(this, CurrentTheme);
        }

        public void ResetToDefault()
        {
            SetTheme(AppTheme.Aldador);
        }

        /// <summary>
        /// A missing file leaves CurrentTheme at the enum's default value with no overrides. A file
        /// that cannot be read or parsed selects Aldador. A null deserialization result changes
        /// nothing.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    var data = JsonConvert.DeserializeObject<ThemeSettingsData>(json);
                    if (data != null)
                    {
                        CurrentTheme = data.Theme;
                        CustomAccentHex = data.CustomAccentHex;
                        CustomBackgroundHex = data.CustomBackgroundHex;
                        CustomCardHex = data.CustomCardHex;
                        CustomBorderHex = data.CustomBorderHex;
                    }
                }
            }
            catch
            {
                CurrentTheme = AppTheme.Aldador;
            }
        }

        private void SaveSettings()
        {
            try
            {
                // The folder is created here because nothing earlier guarantees it exists. Write
                // errors are ignored, so the file can fall behind the in-memory values.
                var dir = Path.GetDirectoryName(SettingsPath)!;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var data = new ThemeSettingsData
                {
                    Theme = CurrentTheme,
                    CustomAccentHex = CustomAccentHex,
                    CustomBackgroundHex = CustomBackgroundHex,
                    CustomCardHex = CustomCardHex,
                    CustomBorderHex = CustomBorderHex
                };

                var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(SettingsPath, json);
            }
            catch
            {
                // Ignore save failures
            }
        }
    }
}
