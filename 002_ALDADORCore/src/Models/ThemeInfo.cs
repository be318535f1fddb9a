/*
 * Display data for one AppTheme: names and a category for choosing it, plus hex colour strings.
 * Each colour keeps its default unless set, and IsDark is false unless set.
 */
using ALDADOR.Core.Enums;

namespace ALDADOR.Core.Models
{
    public class ThemeInfo
    {
        public AppTheme Theme { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string Tagline { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        /// <summary>
        /// Colours are kept as "#RRGGBB" strings, and nothing here checks the format.
        /// </summary>
        public string AccentHex { get; set; } = "#2E7D4F";
        public string BackgroundHex { get; set; } = "#F4F6F5";
        public string CardHex { get; set; } = "#FFFFFF";
        public string BorderHex { get; set; } = "#E2E8E4";
        public string TextHex { get; set; } = "#111814";
        public bool IsDark { get; set; }
    }
}
