/*
 * Connects the tab-colouring settings page to the shared configuration in
 * ChromaTabsService.Instance.CurrentConfig. LoadChromaTabsUI copies that config into the controls
 * and builds the two lists. After that, each event handler writes its change straight into the
 * same config object and then calls ChromaTabsManager.Instance.ApplyColors so the open tabs
 * repaint. The automatic section lists one swatch per open view reported by RevitBridge, keyed by
 * view details and ColorSeed. The filter section builds one card per ChromaTabsRule, and each
 * card's inline controls change that rule object directly. Turning one section on turns the other
 * off, and both thickness sliders write the single StripThickness field.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;
using ALDADOR.UI.Utils;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        /// <summary>
        /// Fills every control from the current config and then builds both lists. If there is no
        /// config yet it returns and leaves the controls as they are.
        /// </summary>
        private void LoadChromaTabsUI()
        {
            var config = ChromaTabsService.Instance.CurrentConfig;
            if (config == null) return;

            // USR
            if (ChkStandardActive != null) ChkStandardActive.IsChecked = config.IsStandardActive;
            // A disabled section stays visible but is greyed to half opacity, the same rule the
            // two active-change handlers apply.
            if (StandardControlsContainer != null)
            {
                StandardControlsContainer.IsEnabled = config.IsStandardActive;
                StandardControlsContainer.Opacity = config.IsStandardActive ? 1.0 : 0.5;
            }

            // Only the exact string "BottomStrip" selects the strip style; any other value,
            // including null, falls back to full fill and hides the thickness panel.
            if (config.StandardStyleMode == "BottomStrip")
            {
                if (RdoStandardBottomStrip != null) RdoStandardBottomStrip.IsChecked = true;
                if (PanelStandardStripThickness != null) PanelStandardStripThickness.Visibility = Visibility.Visible;
            }
            else
            {
                if (RdoStandardFullFill != null) RdoStandardFullFill.IsChecked = true;
                if (PanelStandardStripThickness != null) PanelStandardStripThickness.Visibility = Visibility.Collapsed;
            }

            // A stored thickness of zero or below is shown as the default 4. The label then reads
            // the slider back rather than the config, so it shows any value the slider coerced
            // into its range, truncated to whole pixels (4.7 shows as "4 px").
            if (SliderStandardStripThickness != null) SliderStandardStripThickness.Value = config.StripThickness > 0 ? config.StripThickness : 4;
            if (TxtStandardStripThicknessVal != null) TxtStandardStripThicknessVal.Text = $"{(int)(SliderStandardStripThickness?.Value ?? 4)} px";

            // UPR
            if (ChkAdvancedActive != null) ChkAdvancedActive.IsChecked = config.IsAdvancedActive;
            if (AdvancedRulesContainer != null)
            {
                AdvancedRulesContainer.IsEnabled = config.IsAdvancedActive;
                AdvancedRulesContainer.Opacity = config.IsAdvancedActive ? 1.0 : 0.5;
            }
            // The filter section has its own slider but reads the same StripThickness, so both
            // sliders start at one value.
            if (SliderAdvancedStripThickness != null) SliderAdvancedStripThickness.Value = config.StripThickness > 0 ? config.StripThickness : 4;
            if (TxtAdvancedStripThicknessVal != null) TxtAdvancedStripThicknessVal.Text = $"{(int)(SliderAdvancedStripThickness?.Value ?? 4)} px";
            // Both lists are rebuilt from scratch on every load; RenderAdvancedRules also seeds
            // sample rules when the rule list is empty.
            RenderStandardCategories();
            RenderAdvancedRules();
        }

        // --- SECÇÃO ESTÁNDAR (USR) ---

        private void OnStandardActiveChanged(object sender, RoutedEventArgs e)
        {
            // Handlers ignore events while _isViewLoaded is false, so control values set before
            // the page is marked loaded neither write back into the config nor trigger a repaint.
            if (!_isViewLoaded || ChkStandardActive == null) return;
            bool active = ChkStandardActive.IsChecked == true;
            var config = ChromaTabsService.Instance.CurrentConfig;
            config.IsStandardActive = active;

            if (StandardControlsContainer != null)
            {
                StandardControlsContainer.IsEnabled = active;
                StandardControlsContainer.Opacity = active ? 1.0 : 0.5;
            }

            // Exclusividade Mútua: Desligar UPR automaticamente
            if (active && ChkAdvancedActive != null && ChkAdvancedActive.IsChecked == true)
            {
                // Only switching on forces the other section off; switching this section off
                // leaves the filter section as it is. The checkbox, config flag and container are
                // all reset so the controls and config agree.
                ChkAdvancedActive.IsChecked = false;
                config.IsAdvancedActive = false;
                if (AdvancedRulesContainer != null)
                {
                    AdvancedRulesContainer.IsEnabled = false;
                    AdvancedRulesContainer.Opacity = 0.5;
                }
            }

            // Repainting runs on every change, whether the section was switched on or off.
            ChromaTabsManager.Instance.ApplyColors();
        }

        private void OnStandardStyleChanged(object sender, RoutedEventArgs e)
        {
            // The mode is derived from the strip button alone, so the result is the same whichever
            // radio button raised the event.
            if (!_isViewLoaded || RdoStandardBottomStrip == null || RdoStandardFullFill == null) return;
            var config = ChromaTabsService.Instance.CurrentConfig;
            bool isStrip = RdoStandardBottomStrip.IsChecked == true;
            config.StandardStyleMode = isStrip ? "BottomStrip" : "FullFill";

            if (PanelStandardStripThickness != null)
            {
                PanelStandardStripThickness.Visibility = isStrip ? Visibility.Visible : Visibility.Collapsed;
            }

            ChromaTabsManager.Instance.ApplyColors();
        }

        private void OnStandardStripThicknessValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isViewLoaded || TxtStandardStripThicknessVal == null) return;
            TxtStandardStripThicknessVal.Text = $"{(int)e.NewValue} px";

            var config = ChromaTabsService.Instance.CurrentConfig;
            // The value is truncated to an int before it is stored, so the label and config agree;
            // the filter section's slider writes this same field.
            config.StripThickness = (int)e.NewValue;
            ChromaTabsManager.Instance.ApplyColors();
        }


        private void OnShuffleStandardColorsClicked(object sender, RoutedEventArgs e)
        {
            // Random.Next(100, 99999) yields a seed from 100 to 99998. The list is re-rendered
            // before repainting so the swatches are recomputed with the new seed.
            var config = ChromaTabsService.Instance.CurrentConfig;
            // Gerar nova semente para reembaralhar as cores das vistas
            config.ColorSeed = new Random().Next(100, 99999);
            RenderStandardCategories();
            ChromaTabsManager.Instance.ApplyColors();
        }

        /// <summary>
        /// Builds one swatch row per open view, colouring each with GenerateColorFromKey from the
        /// view's key and config.ColorSeed.
        /// </summary>
        private void RenderStandardCategories()
        {
            if (StandardCategoriesContainer == null) return;
            StandardCategoriesContainer.Children.Clear();

            var config = ChromaTabsService.Instance.CurrentConfig;

            // Buscar vistas reais do Revit conectado
            var viewsInfo = RevitBridge.Current?.GetOpenViewsInfo() ?? new List<RevitViewInfo>();

            // With no bridge or no open views, a fixed list of sample titles is coloured instead,
            // and each title itself serves as the key.
            if (viewsInfo.Count == 0)
            {
                // Mock Preview para testes fora do Revit
                var previewCategories = new[] { "Planta de Piso: Nível 1", "Planta de Piso: Nível 2", "Vista 3D: {3D}", "Corte Transversal: Corte 1", "Elevação: Sul", "Família: Janela Dupla (.rfa)" };
                foreach (var cat in previewCategories)
                {
                    Color swatchColor = ChromaTabsManager.GenerateColorFromKey(cat, config.ColorSeed);
                    var item = CreateCategoryItemRow(cat, swatchColor);
                    StandardCategoriesContainer.Children.Add(item);
                }
                return;
            }

            foreach (var vw in viewsInfo)
            {
                // The display title adds the document name in brackets when there is one, e.g.
                // "Nível 1 (Projeto A)", and family views get an extra suffix.
                string formattedTitle = !string.IsNullOrWhiteSpace(vw.DocumentTitle)
                    ? $"{vw.ViewName} ({vw.DocumentTitle})"
                    : vw.ViewName;

                if (vw.IsFamily)
                    formattedTitle += " [Família .rfa]";

                // The colour key is built apart from the display title, so views with the same
                // name in different documents or with different ids get different keys, e.g.
                // "K_12_Nível 1_T". Without a DocumentKey, the display title is used as the key.
                string discriminatorKey = !string.IsNullOrWhiteSpace(vw.DocumentKey)
                    ? $"{vw.DocumentKey}_{vw.ViewId}_{vw.ViewName}_{vw.Title}"
                    : formattedTitle;

                Color swatchColor = ChromaTabsManager.GenerateColorFromKey(discriminatorKey, config.ColorSeed);
                var item = CreateCategoryItemRow(formattedTitle, swatchColor);
                StandardCategoriesContainer.Children.Add(item);
            }
        }

        /// <summary>
        /// Returns a two-column row: a fixed 18-pixel rounded swatch, and a title that fills the
        /// rest and trims with an ellipsis. FindResource throws if TextPrimaryBrush is not found.
        /// The brush is looked up once, so a later theme change reaches these rows only when they
        /// are rebuilt.
        /// </summary>
        private UIElement CreateCategoryItemRow(string title, Color color)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var swatch = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(color),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var tb = new TextBlock
            {
                Text = title,
                FontSize = 11.5,
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid.SetColumn(swatch, 0);
            Grid.SetColumn(tb, 1);

            grid.Children.Add(swatch);
            grid.Children.Add(tb);
            return grid;
        }

        // --- SECÇÃO CUSTOMIZADA (UPR) ---

        private void OnAdvancedActiveChanged(object sender, RoutedEventArgs e)
        {
            // Same guard as the automatic section: events raised before the page is marked loaded
            // change nothing.
            if (!_isViewLoaded || ChkAdvancedActive == null) return;
            bool active = ChkAdvancedActive.IsChecked == true;
            var config = ChromaTabsService.Instance.CurrentConfig;
            config.IsAdvancedActive = active;

            if (AdvancedRulesContainer != null)
            {
                AdvancedRulesContainer.IsEnabled = active;
                AdvancedRulesContainer.Opacity = active ? 1.0 : 0.5;
            }

            // Exclusividade Mútua: Desligar USR automaticamente
            if (active && ChkStandardActive != null && ChkStandardActive.IsChecked == true)
            {
                // Mirror of the automatic handler: switching the filter section on clears the
                // automatic section's checkbox, flag and container.
                ChkStandardActive.IsChecked = false;
                config.IsStandardActive = false;
                if (StandardControlsContainer != null)
                {
                    StandardControlsContainer.IsEnabled = false;
                    StandardControlsContainer.Opacity = 0.5;
                }
            }

            ChromaTabsManager.Instance.ApplyColors();
        }

        private void OnAdvancedStripThicknessValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isViewLoaded || TxtAdvancedStripThicknessVal == null) return;
            TxtAdvancedStripThicknessVal.Text = $"{(int)e.NewValue} px";

            // Writes the shared StripThickness, the same field the automatic slider writes. Rules
            // already in the list keep the StripThickness they were created with.
            ChromaTabsService.Instance.CurrentConfig.StripThickness = (int)e.NewValue;
            ChromaTabsManager.Instance.ApplyColors();
        }

        private void OnAddRuleClicked(object sender, RoutedEventArgs e)
        {
            var config = ChromaTabsService.Instance.CurrentConfig;
            // A new rule starts with placeholder text and a fixed colour in full-fill mode,
            // copying the current shared thickness. It is appended, so it appears last after the
            // rebuild.
            var newRule = new ChromaTabsRule
            {
                FilterText = "FILTRO",
                ColorHex = "#00BFA5",
                StyleMode = "FullFill",
                StripThickness = config.StripThickness,
                IsEnabled = true
            };
            config.AdvancedRules.Add(newRule);
            RenderAdvancedRules();
            ChromaTabsManager.Instance.ApplyColors();
        }

        /// <summary>
        /// Rebuilds every rule card from config.AdvancedRules. Clearing first is what lets add,
        /// remove and colour changes simply call this method again.
        /// </summary>
        private void RenderAdvancedRules()
        {
            if (RulesListPanel == null) return;
            RulesListPanel.Children.Clear();

            var config = ChromaTabsService.Instance.CurrentConfig;
            // An empty or null list is replaced in the config itself with two sample rules. As a
            // result, deleting the last rule brings these two back on the next render.
            if (config.AdvancedRules == null || config.AdvancedRules.Count == 0)
            {
                config.AdvancedRules = new List<ChromaTabsRule>
                {
                    new ChromaTabsRule { FilterText = "CONSTRUIR", ColorHex = "#FF7A00", StyleMode = "FullFill" },
                    new ChromaTabsRule { FilterText = "REFORMA", ColorHex = "#007ACC", StyleMode = "FullFill" }
                };
            }

            foreach (var rule in config.AdvancedRules)
            {
                var ruleRow = CreateRuleRow(rule);
                RulesListPanel.Children.Add(ruleRow);
            }
        }


        /// <summary>
        /// Builds one card whose inline controls write straight into the captured rule, the same
        /// instance held in config.AdvancedRules. Each control then refreshes the card's own
        /// preview and repaints the tabs; only removal rebuilds the whole list.
        /// </summary>
        private UIElement CreateRuleRow(ChromaTabsRule rule)
        {
            var card = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("CardBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };

            // Column 0 stretches for the filter text, and columns 1 to 4 size to the swatch, style
            // button, preview and remove button. UpdateRuleMiniPreview relies on the preview being
            // in column 3.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Input do Filtro
            var filterBorder = new Border
            {
                Height = 28,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 8, 0)
            };
            // SetResourceReference keeps these brushes following theme changes, unlike the
            // one-time FindResource lookups used for the card.
            filterBorder.SetResourceReference(Border.BackgroundProperty, "SearchBackgroundBrush");
            filterBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            var txtFilter = new TextBox
            {
                Text = rule.FilterText,
                FontSize = 11.5,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0)
            };
            txtFilter.SetResourceReference(TextBox.ForegroundProperty, "TextPrimaryBrush");
            txtFilter.SetResourceReference(TextBox.CaretBrushProperty, "TextPrimaryBrush");
            // Every keystroke updates the rule, replaces the preview and repaints the tabs, with
            // no delay.
            txtFilter.TextChanged += (s, e) =>
            {
                rule.FilterText = txtFilter.Text;
                UpdateRuleMiniPreview(rule, card);
                ChromaTabsManager.Instance.ApplyColors();
            };
            filterBorder.Child = txtFilter;

            // Color Swatch Picker inline via API nativa do Revit
            Color parsedRuleColor = ChromaTabsManager.ParseHexColor(rule.ColorHex);
            // The swatch brush is built once from the stored hex, which is why colour changes
            // elsewhere require the cards to be rebuilt.
            var colorSwatch = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(parsedRuleColor),
                BorderBrush = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Clique para escolher a cor (Seletor nativo Revit)"
            };
            // Marking the tunnelling preview event handled stops the matching bubbling mouse-down
            // from reaching ordinary handlers. A null or blank result, from a missing bridge or an
            // empty dialog answer, leaves the rule, swatch and tabs unchanged.
            colorSwatch.PreviewMouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                var selectedHex = Core.Services.RevitBridge.Current?.ShowColorDialog(rule.ColorHex);
                if (!string.IsNullOrWhiteSpace(selectedHex))
                {
                    rule.ColorHex = selectedHex;
                    colorSwatch.Background = new SolidColorBrush(ChromaTabsManager.ParseHexColor(selectedHex));
                    UpdateRuleMiniPreview(rule, card);
                    ChromaTabsManager.Instance.ApplyColors();
                }
            };

            // Botão Alternador de Estilo (Inline Toggle Button)
            var btnStyleToggle = new Button
            {
                Content = rule.StyleMode == "BottomStrip" ? "Fita" : "Cheia",
                Style = (System.Windows.Style)FindResource("CardPillButtonStyle"),
                FontSize = 10.0,
                Padding = new Thickness(8, 3, 8, 3),
                Height = 26,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Alternar entre Preenchimento Completo e Fitinha na Base"
            };
            btnStyleToggle.Click += (s, e) =>
            {
                // Any value other than "BottomStrip" becomes "BottomStrip", and "BottomStrip"
                // becomes "FullFill". The "Fita"/"Cheia" label is then recomputed from the new
                // mode.
                rule.StyleMode = rule.StyleMode == "BottomStrip" ? "FullFill" : "BottomStrip";
                btnStyleToggle.Content = rule.StyleMode == "BottomStrip" ? "Fita" : "Cheia";
                UpdateRuleMiniPreview(rule, card);
                ChromaTabsManager.Instance.ApplyColors();
            };

            // MINI VISUAL DA ABA EM TEMPO REAL (Badge Premium de Preview)
            var miniPreview = CreateMiniTabPreview(rule);
            // The tag marks this element so UpdateRuleMiniPreview can find and replace it later;
            // that method sets the margin and column in the same way.
            miniPreview.Tag = "MiniPreviewTab";
            miniPreview.Margin = new Thickness(0, 0, 8, 0);

            // Remover
            var btnRemove = new Button
            {
                Content = "✕",
                Style = (System.Windows.Style)FindResource("CardPillButtonStyle"),
                FontSize = 10,
                Padding = new Thickness(6, 2, 6, 2),
                Height = 24,
                ToolTip = "Excluir filtro"
            };
            btnRemove.Click += (s, e) =>
            {
                // Removes this rule object from the shared list and then rebuilds every card. If
                // it was the last rule, the render seeds the two sample rules again.
                ChromaTabsService.Instance.CurrentConfig.AdvancedRules.Remove(rule);
                RenderAdvancedRules();
                ChromaTabsManager.Instance.ApplyColors();
            };

            Grid.SetColumn(filterBorder, 0);
            Grid.SetColumn(colorSwatch, 1);
            Grid.SetColumn(btnStyleToggle, 2);
            Grid.SetColumn(miniPreview, 3);
            Grid.SetColumn(btnRemove, 4);

            grid.Children.Add(filterBorder);
            grid.Children.Add(colorSwatch);
            grid.Children.Add(btnStyleToggle);
            grid.Children.Add(miniPreview);
            grid.Children.Add(btnRemove);
            card.Child = grid;
            return card;
        }


        /// <summary>
        /// Draws a small tab mock-up. Strip mode gives a neutral tab with a 3-pixel coloured bottom
        /// border, and full fill gives a tab filled with the rule colour and a white outline. Blank
        /// filter text is shown as "Vista", and the mode comparison here ignores case.
        /// </summary>
        private FrameworkElement CreateMiniTabPreview(ChromaTabsRule rule)
        {
            var color = ChromaTabsManager.ParseHexColor(rule.ColorHex);
            bool isBottomStrip = rule.StyleMode.Equals("BottomStrip", StringComparison.OrdinalIgnoreCase);

            var previewBorder = new Border
            {
                Width = 85,
                Height = 26,
                CornerRadius = new CornerRadius(4, 4, 0, 0),
                Padding = new Thickness(4, 2, 4, 2)
            };

            var txt = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(rule.FilterText) ? "Vista" : rule.FilterText,
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            // Strip mode picks neutral background and text colours from the theme, because the
            // rule colour appears only in the border.
            bool isDark = ThemeService.Instance.IsCurrentThemeDark;

            if (isBottomStrip)
            {
                previewBorder.Background = isDark
                    ? new SolidColorBrush(Color.FromRgb(45, 45, 48))
                    : new SolidColorBrush(Color.FromRgb(225, 225, 225));
                previewBorder.BorderBrush = new SolidColorBrush(color);
                previewBorder.BorderThickness = new Thickness(0, 0, 0, 3);
                txt.Foreground = isDark
                    ? System.Windows.Media.Brushes.White
                    : new SolidColorBrush(Color.FromRgb(34, 34, 34));
            }
            else
            {
                previewBorder.Background = new SolidColorBrush(color);
                previewBorder.BorderBrush = System.Windows.Media.Brushes.White;
                previewBorder.BorderThickness = new Thickness(1);
                // Weighted brightness chooses readable text. For #FF7A00, 76.2 + 71.6 + 0 = 147.9,
                // which is above 140, so the text is dark. For #007ACC, 0 + 71.6 + 23.3 = 94.9, so
                // the text is white.
                double luminance = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
                txt.Foreground = luminance > 140 ? new SolidColorBrush(Color.FromRgb(24, 24, 24)) : System.Windows.Media.Brushes.White;
            }

            previewBorder.Child = txt;
            return previewBorder;
        }


        /// <summary>
        /// Replaces the tagged preview at the same index, so the order of the grid's children stays
        /// fixed. Nothing happens if the card has no grid or no tagged element, and only the first
        /// match is replaced.
        /// </summary>
        private void UpdateRuleMiniPreview(ChromaTabsRule rule, Border card)
        {
            if (card?.Child is Grid grid)
            {
                for (int i = 0; i < grid.Children.Count; i++)
                {
                    if (grid.Children[i] is FrameworkElement el && el.Tag?.ToString() == "MiniPreviewTab")
                    {
                        grid.Children.RemoveAt(i);
                        var newPreview = CreateMiniTabPreview(rule);
                        newPreview.Tag = "MiniPreviewTab";
                        newPreview.Margin = new Thickness(0, 0, 8, 0);
                        Grid.SetColumn(newPreview, 3);
                        grid.Children.Insert(i, newPreview);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the popup palette with 18 preset swatches, clearing first so repeated calls don't
        /// duplicate them. Each click handler captures its own hex, since a foreach variable is
        /// fresh per iteration.
        /// </summary>
        private void InitColorPickerPalette()
        {
            if (PaletteColorsPanel == null) return;
            PaletteColorsPanel.Children.Clear();

            string[] presetColors = new[]
            {
                "#FF7A00", "#FF5252", "#E040FB", "#7C4DFF", "#536DFE", "#448AFF",
                "#00BCD4", "#00BFA5", "#00C853", "#64DD17", "#AEEA00", "#FFD600",
                "#FFAB00", "#FF6D00", "#DD2C00", "#3E2723", "#263238", "#1E1E1E"
            };

            foreach (var hex in presetColors)
            {
                var col = ChromaTabsManager.ParseHexColor(hex);
                var swatch = new Border
                {
                    Width = 24,
                    Height = 24,
                    CornerRadius = new CornerRadius(5),
                    Background = new SolidColorBrush(col),
                    BorderBrush = System.Windows.Media.Brushes.White,
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(3),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = hex
                };
                swatch.MouseDown += (s, e) => ApplyColorToCurrentRule(hex);
                PaletteColorsPanel.Children.Add(swatch);
            }
        }

        private void OnApplyCustomHexClicked(object sender, RoutedEventArgs e)
        {
            // Surrounding spaces are trimmed; the text is otherwise passed on as typed.
            string hex = TxtCustomHex.Text.Trim();
            ApplyColorToCurrentRule(hex);
        }

        /// <summary>
        /// Does nothing unless _ruleSelectingColor holds a rule. Otherwise it sets that rule's hex,
        /// closes the popup and rebuilds all cards, because each card's swatch and preview brushes
        /// are created once from the hex.
        /// </summary>
        private void ApplyColorToCurrentRule(string hex)
        {
            if (_ruleSelectingColor != null)
            {
                _ruleSelectingColor.ColorHex = hex;
                ColorPickerPopup.IsOpen = false;
                RenderAdvancedRules();
                ChromaTabsManager.Instance.ApplyColors();
            }
        }

        /// <summary>
        /// Opens the page's Tutorials tab through SwitchTab.
        /// </summary>
        private void OnChromaTutorialClicked(object sender, RoutedEventArgs e)
        {
            SwitchTab("Tutorials");
        }
    }
}
