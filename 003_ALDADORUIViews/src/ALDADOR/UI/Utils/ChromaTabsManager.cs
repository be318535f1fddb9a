/*
 * Colours the open view tabs of Revit's main window from ChromaTabsService.CurrentConfig. Revit
 * draws its document tabs with WPF: each tab is a TabItem whose model is a "LayoutDocument" (read
 * by reflection, title and tooltip), found by walking the visual trees of the process's
 * presentation sources. A tab is matched to a view of RevitBridge.Current (as
 * IChromaTabsContextProvider) by its title. Standard mode gives each view the colour of
 * GenerateColorFromKey with the same key the settings list shows; advanced mode uses the first
 * enabled rule whose filter text the tab or view title contains. FullFill paints the tab, and
 * BottomStrip draws a bottom border of StripThickness pixels. Tabs painted before and not painted
 * now get their own look back. Failures go to ChromaTabsDiagnostics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;

namespace ALDADOR.UI.Utils
{
    public class ChromaTabsManager
    {
        private static readonly Lazy<ChromaTabsManager> _instance = new Lazy<ChromaTabsManager>(() => new ChromaTabsManager());
        public static ChromaTabsManager Instance => _instance.Value;

        private static readonly Color FallbackColor = Color.FromRgb(0x80, 0x80, 0x80);

        /// <summary>
        /// Tabs this manager painted, so they can be restored when they no longer match.
        /// </summary>
        private readonly List<WeakReference<Control>> _painted = new List<WeakReference<Control>>();
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        private int _applyQueued;

        /// <summary>
        /// For the Revit side, which calls this when its view snapshot changes: queues one
        /// ApplyColors on the UI dispatcher, folding repeated requests into one.
        /// </summary>
        public void RequestApplyColors()
        {
            if (Interlocked.Exchange(ref _applyQueued, 1) == 1) return;
            _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                Interlocked.Exchange(ref _applyQueued, 0);
                ApplyColors();
            }));
        }

        public void ApplyColors()
        {
            if (!_dispatcher.CheckAccess())
            {
                RequestApplyColors();
                return;
            }

            try
            {
                var config = ChromaTabsService.Instance.CurrentConfig;
                var views = (RevitBridge.Current as IChromaTabsContextProvider)?.ChromaTabsViews ?? new List<RevitViewInfo>();
                var paintedNow = new HashSet<Control>();

                if (config != null && (config.IsStandardActive || config.IsAdvancedActive))
                {
                    foreach (var (tab, title, tip) in FindDocumentTabs())
                    {
                        var view = MatchView(views, title, tip);
                        if (TryChooseStyle(config, view, title, tip, out var color, out var mode, out var thickness))
                        {
                            Paint(tab, color, mode, thickness);
                            paintedNow.Add(tab);
                        }
                    }
                }

                foreach (var weak in _painted.ToList())
                {
                    if (!weak.TryGetTarget(out var tab))
                    {
                        _painted.Remove(weak);
                    }
                    else if (!paintedNow.Contains(tab))
                    {
                        Restore(tab);
                        _painted.Remove(weak);
                    }
                }
                foreach (var tab in paintedNow)
                {
                    if (!_painted.Any(w => w.TryGetTarget(out var t) && ReferenceEquals(t, tab)))
                        _painted.Add(new WeakReference<Control>(tab));
                }
            }
            catch (Exception ex)
            {
                ChromaTabsDiagnostics.Write("ApplyColors: " + ex.Message);
            }
        }

        /// <summary>
        /// Same key always gives the same colour for a given seed (FNV-1a hash, not the
        /// per-process string hash); the hue comes from the hash, with fixed saturation and
        /// lightness so every colour stays readable.
        /// </summary>
        public static Color GenerateColorFromKey(string key, int seed)
        {
            uint hash = 2166136261u ^ unchecked((uint)seed);
            foreach (byte b in Encoding.UTF8.GetBytes(key ?? string.Empty))
            {
                hash ^= b;
                hash = unchecked(hash * 16777619u);
            }
            hash ^= hash >> 15;
            hash = unchecked(hash * 2246822519u);
            hash ^= hash >> 13;

            double hue = hash % 360;
            double saturation = 0.55 + ((hash >> 9) % 20) / 100.0;   // 0.55-0.74
            double lightness = 0.45 + ((hash >> 17) % 12) / 100.0;   // 0.45-0.56
            return FromHsl(hue, saturation, lightness);
        }

        /// <summary>
        /// Reads "#RRGGBB", "#AARRGGBB" or "#RGB" (the '#' is optional); anything else gives a
        /// neutral grey.
        /// </summary>
        public static Color ParseHexColor(string hex)
        {
            try
            {
                string h = (hex ?? string.Empty).Trim().TrimStart('#');
                if (h.Length == 3) h = string.Concat(h[0], h[0], h[1], h[1], h[2], h[2]);
                if (h.Length == 6 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb))
                    return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
                if (h.Length == 8 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb))
                    return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            }
            catch
            {
            }
            return FallbackColor;
        }

        private static bool TryChooseStyle(ChromaTabsConfig config, RevitViewInfo? view, string title, string tip,
            out Color color, out string mode, out int thickness)
        {
            color = FallbackColor;
            mode = "FullFill";
            thickness = config.StripThickness > 0 ? config.StripThickness : 4;

            if (config.IsAdvancedActive)
            {
                string haystack = string.Join(" ", title, tip, view?.Title, view?.ViewName, view?.DocumentTitle);
                var rule = config.AdvancedRules?.FirstOrDefault(r => r != null && r.IsEnabled &&
                    !string.IsNullOrWhiteSpace(r.FilterText) &&
                    haystack.IndexOf(r.FilterText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                if (rule == null) return false;
                color = ParseHexColor(rule.ColorHex);
                mode = rule.StyleMode;
                if (config.StripThickness <= 0 && rule.StripThickness > 0) thickness = rule.StripThickness;
                return true;
            }

            if (config.IsStandardActive)
            {
                color = GenerateColorFromKey(view != null ? StandardKey(view) : title, config.ColorSeed);
                mode = config.StandardStyleMode;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The key the settings page uses for the same view's swatch, so tab and swatch agree.
        /// </summary>
        private static string StandardKey(RevitViewInfo vw)
        {
            if (!string.IsNullOrWhiteSpace(vw.DocumentKey))
                return $"{vw.DocumentKey}_{vw.ViewId}_{vw.ViewName}_{vw.Title}";
            string formattedTitle = !string.IsNullOrWhiteSpace(vw.DocumentTitle)
                ? $"{vw.ViewName} ({vw.DocumentTitle})"
                : vw.ViewName;
            if (vw.IsFamily) formattedTitle += " [Família .rfa]";
            return formattedTitle;
        }

        /// <summary>
        /// A tab belongs to a view when its title is the view's title or name, or its tooltip
        /// holds the view's title. Views of several documents with one title are told apart by the
        /// document title in the tooltip; a tab that stays ambiguous gets no view.
        /// </summary>
        private static RevitViewInfo? MatchView(IReadOnlyList<RevitViewInfo> views, string title, string tip)
        {
            var candidates = views.Where(v =>
                (!string.IsNullOrEmpty(v.Title) && (string.Equals(v.Title, title, StringComparison.OrdinalIgnoreCase) ||
                                                    tip.IndexOf(v.Title, StringComparison.OrdinalIgnoreCase) >= 0)) ||
                (!string.IsNullOrEmpty(v.ViewName) && string.Equals(v.ViewName, title, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (candidates.Count > 1)
            {
                var byDocument = candidates.Where(v => !string.IsNullOrEmpty(v.DocumentTitle) &&
                    (tip.IndexOf(v.DocumentTitle, StringComparison.OrdinalIgnoreCase) >= 0 ||
                     title.IndexOf(v.DocumentTitle, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                if (byDocument.Count > 0) candidates = byDocument;
                if (candidates.Count > 1)
                {
                    var active = candidates.Where(v => v.IsActive).ToList();
                    if (active.Count == 1) candidates = active;
                }
            }
            return candidates.Count == 1 ? candidates[0] : null;
        }

        private static IEnumerable<(Control Tab, string Title, string Tip)> FindDocumentTabs()
        {
            var seen = new HashSet<Control>();
            var result = new List<(Control, string, string)>();
            foreach (var source in PresentationSource.CurrentSources.OfType<PresentationSource>())
            {
                if (source.RootVisual is not DependencyObject root) continue;
                var stack = new Stack<DependencyObject>();
                stack.Push(root);
                while (stack.Count > 0)
                {
                    var node = stack.Pop();
                    if (node is TabItem tabItem)
                    {
                        var model = tabItem.Content ?? tabItem.DataContext;
                        if (model != null && IsLayoutDocument(model.GetType()) && seen.Add(tabItem))
                        {
                            string title = GetProperty(model, "Title")?.ToString() ?? string.Empty;
                            string tip = GetProperty(model, "ToolTip")?.ToString() ?? string.Empty;
                            result.Add((tabItem, title, tip));
                        }
                    }
                    int count = node is Visual || node is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(node) : 0;
                    for (int i = 0; i < count; i++) stack.Push(VisualTreeHelper.GetChild(node, i));
                }
            }
            return result;
        }

        private static bool IsLayoutDocument(Type? type)
        {
            for (; type != null; type = type.BaseType)
            {
                if (type.Name == "LayoutDocument") return true;
            }
            return false;
        }

        private static object? GetProperty(object target, string name)
        {
            try
            {
                return target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(target);
            }
            catch
            {
                return null;
            }
        }

        private static void Paint(Control tab, Color color, string mode, int thickness)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            if (string.Equals(mode, "BottomStrip", StringComparison.OrdinalIgnoreCase))
            {
                tab.ClearValue(Control.BackgroundProperty);
                tab.ClearValue(Control.ForegroundProperty);
                tab.BorderBrush = brush;
                tab.BorderThickness = new Thickness(0, 0, 0, Math.Max(1, thickness));
            }
            else
            {
                tab.Background = brush;
                // Dark text on light colours, white text on dark ones (perceived luminance).
                double luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
                tab.Foreground = luminance > 0.6 ? Brushes.Black : Brushes.White;
                tab.ClearValue(Control.BorderBrushProperty);
                tab.ClearValue(Control.BorderThicknessProperty);
            }
        }

        private static void Restore(Control tab)
        {
            tab.ClearValue(Control.BackgroundProperty);
            tab.ClearValue(Control.ForegroundProperty);
            tab.ClearValue(Control.BorderBrushProperty);
            tab.ClearValue(Control.BorderThicknessProperty);
        }

        private static Color FromHsl(double h, double s, double l)
        {
            double c = (1 - Math.Abs(2 * l - 1)) * s;
            double x = c * (1 - Math.Abs(h / 60 % 2 - 1));
            double m = l - c / 2;
            (double r, double g, double b) = h switch
            {
                < 60 => (c, x, 0d),
                < 120 => (x, c, 0d),
                < 180 => (0d, c, x),
                < 240 => (0d, x, c),
                < 300 => (x, 0d, c),
                _ => (c, 0d, x)
            };
            return Color.FromRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
        }
    }
}
