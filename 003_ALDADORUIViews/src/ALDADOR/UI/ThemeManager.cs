/*
 * Maps a theme value to a compiled theme resource dictionary and installs it as the only merged
 * dictionary of a window or control. It then layers any user-chosen hex colours from the shared
 * theme service on top. The dictionaries are loaded through pack URIs, so the pack scheme is
 * registered with the URI parser once when the type loads and again before every apply. Custom
 * colours go straight into the element's own Resources, which WPF searches before its merged
 * dictionaries. They therefore win over the theme, and DynamicResource consumers pick up both.
 */
using System;
using System.Windows;

namespace ALDADOR.UI
{
    /// <summary>
    /// Helper to manage loading and applying WPF ResourceDictionaries for themes
    /// </summary>
    public static class ThemeManager
    {
        static ThemeManager()
        {
            EnsurePackScheme();
        }

        private static void EnsurePackScheme()
        {
            try
            {
                if (!System.UriParser.IsKnownScheme("pack"))
                {
                    // Reading this static field runs PackUriHelper's type initialiser, which
                    // registers the pack scheme; the value itself is discarded.
                    _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
                }
            }
            catch
            {
                // Ignore if already registered
            }
        }

        /// <summary>
        /// Applies a theme to the specified FrameworkElement (e.g. usually the Window or UserControl)
        /// </summary>
        public static void ApplyTheme(FrameworkElement targetElement, Core.Enums.AppTheme theme)
        {
            if (targetElement == null) return;

            EnsurePackScheme();

            // Any theme value not listed here falls back to the green theme.
            string themeFileName = theme switch
            {
                Core.Enums.AppTheme.Blue   => "BlueTheme.xaml",
                Core.Enums.AppTheme.Orange => "OrangeTheme.xaml",
                Core.Enums.AppTheme.Gold   => "GoldTheme.xaml",
                Core.Enums.AppTheme.Purple => "PurpleTheme.xaml",
                _                          => "GreenTheme.xaml",
            };

            try
            {
                // The first attempt loads the dictionary through a relative component URI; if this
                // or the override step throws, the catch retries with an absolute pack URI.
                var dict = (ResourceDictionary)Application.LoadComponent(
                    new Uri($"/ALDADOR.UI;component/Themes/{themeFileName}", UriKind.Relative));
                // Clearing before adding leaves exactly one theme dictionary merged, so switching
                // themes replaces the previous one instead of stacking on it.
                targetElement.Resources.MergedDictionaries.Clear();
                targetElement.Resources.MergedDictionaries.Add(dict);

                // Apply custom color overrides on top of the theme
                ApplyCustomOverrides(targetElement);
            }
            catch (Exception)
            {
                try
                {
                    var uri = new Uri($"pack://application:,,,/ALDADOR.UI;component/Themes/{themeFileName}", UriKind.Absolute);
                    var dict = new ResourceDictionary { Source = uri };
                    targetElement.Resources.MergedDictionaries.Clear();
                    targetElement.Resources.MergedDictionaries.Add(dict);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Detects and applies user-chosen custom colors from ThemeService,
        /// overriding the base theme's color for those keys.
        /// </summary>
        public static void ApplyCustomOverrides(FrameworkElement targetElement)
        {
            if (targetElement == null) return;

            var ts = Core.Services.ThemeService.Instance;
            // With no custom colours set, the element keeps the theme's own brushes.
            if (!ts.HasCustomColors) return;

            if (!string.IsNullOrWhiteSpace(ts.CustomAccentHex))
            {
                ApplyBrushOverride(targetElement, "AccentBrush", "AccentColor", ts.CustomAccentHex!);
            }
            if (!string.IsNullOrWhiteSpace(ts.CustomBackgroundHex))
            {
                ApplyBrushOverride(targetElement, "BackgroundPrimaryBrush", "BackgroundPrimaryColor", ts.CustomBackgroundHex!);
            }
            if (!string.IsNullOrWhiteSpace(ts.CustomCardHex))
            {
                ApplyBrushOverride(targetElement, "CardBrush", "CardColor", ts.CustomCardHex!);
                // The card colour also drives the surface brush, so one user choice recolours both
                // keys.
                ApplyBrushOverride(targetElement, "SurfaceBrush", "SurfaceColor", ts.CustomCardHex!);
            }
            if (!string.IsNullOrWhiteSpace(ts.CustomBorderHex))
            {
                ApplyBrushOverride(targetElement, "BorderBrush", "BorderColor", ts.CustomBorderHex!);
            }
        }

        /// <summary>
        /// Writes both the frozen brush and the matching Color under their keys in the element's
        /// local Resources. A hex that ColorConverter cannot parse throws inside the try and is
        /// dropped, which leaves the theme's value in force.
        /// </summary>
        private static void ApplyBrushOverride(FrameworkElement targetElement, string brushKey, string colorKey, string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return;
            try
            {
                // Ensure hex starts with '#'
                if (!hex.StartsWith("#")) hex = "#" + hex;
                var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                var brush = new System.Windows.Media.SolidColorBrush(color);
                // Freezing makes the brush immutable, so every element that resolves the key can
                // share it.
                brush.Freeze();
                targetElement.Resources[brushKey] = brush;
                targetElement.Resources[colorKey] = color;
            }
            catch { }
        }
    }
}
