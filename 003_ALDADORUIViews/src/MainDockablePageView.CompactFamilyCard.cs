/*
 * Builds one compact catalog card per family as a tree of WPF elements created in code, with
 * colours taken from theme resources. The thumbnail loads asynchronously through the shared image
 * cache and is swapped for a vector fallback on failure. Clicking the thumbnail or title, or a
 * locked item's buttons, changes the shared _expandedAssetCode field and calls
 * RenderFilteredCatalog, so the whole catalog is rebuilt rather than this card being edited in
 * place. The badge and bottom actions depend on three inputs: single purchase, IsProOnly and Pro
 * eligibility. The breadcrumb helper turns category and subcategory into the small heading text.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;
using ALDADOR.UI.Services;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        /// <summary>
        /// Decides badge and actions in a fixed order: a purchased item always shows COMPRADA and
        /// an Insert button; otherwise a Pro-only item shows PRO (with a lock if not eligible) and
        /// a free item shows GRÁTIS. The purchase and subscribe buttons appear only when the item
        /// is Pro-only, not eligible and not bought.
        /// </summary>
        private Border CreateCompactFamilyCard(BimFamily family, bool isEligibleForPro)
        {
            // Tag carries the asset code, which is the only link from the returned element back to
            // its family.
            var border = new Border
            {
                Tag = family.AssetCode,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(4),
                Padding = new Thickness(12)
            };
            // SetResourceReference makes a dynamic lookup, so when the theme dictionary replaces
            // CardBrush, cards that already exist repaint without being rebuilt.
            border.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            var panel = new StackPanel();

            // Thumbnail row with favorite button overlay
            var thumbGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };

            // Thumbnail (square 120x120, centered)
            var thumbBorder = new Border
            {
                Height = 120,
                Width = 120,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = isEligibleForPro ? "Clique para inserir no projeto" : "Clique para ver detalhes e opções"
            };
            thumbBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            thumbBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            // Load the thumbnail image; fall back to the vector thumbnail if loading fails.
            if (!string.IsNullOrEmpty(family.ThumbnailUrl))
            {
                // The image is attached before loading starts, so the success callback only has to
                // set Source; until then the box shows just its background.
                var img = new Image
                {
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(4)
                };
                // High-quality scaling matters because thumbnails are shrunk into the roughly
                // 110-pixel area left inside the 120 box after the 4-pixel margin and 1-pixel
                // border on each side.
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                RenderOptions.SetEdgeMode(img, EdgeMode.Aliased);
                thumbBorder.Child = img;
                // The callbacks capture img and thumbBorder; on failure the whole child is
                // replaced, so the empty Image is dropped in favour of the same fallback used when
                // there is no URL.
                ALDADOR.UI.Services.ImageCacheService.Instance.LoadImageAsync(
                    family.ThumbnailUrl,
                    onSuccess: (bitmap) => img.Source = bitmap,
                    onFailure: () => thumbBorder.Child = CreateVectorThumbnailFallback(family.Category, 46));
            }
            else
            {
                thumbBorder.Child = CreateVectorThumbnailFallback(family.Category, 46);
            }

            thumbBorder.MouseDown += (s, e) =>
            {
                // Toggles the expansion: with "A" expanded, clicking B sets "B"; clicking B again
                // sets null. Because there is one field, at most one card is expanded at a time.
                _expandedAssetCode = _expandedAssetCode == family.AssetCode ? null : family.AssetCode;
                // Rebuilds every card, so this card and its handlers are discarded and recreated
                // from the new state.
                RenderFilteredCatalog();
            };

            // The grid has no rows or columns, so the thumbnail, favourite button and badge share
            // one cell and overlap, with later children drawn on top and their alignment choosing
            // the corner.
            thumbGrid.Children.Add(thumbBorder);

            // Favorite button (top-right corner)
            var favoriteBtn = CreateFavoriteButton(family.AssetCode);
            favoriteBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            favoriteBtn.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            favoriteBtn.Margin = new Thickness(0, 6, 6, 0);
            thumbGrid.Children.Add(favoriteBtn);

            // Price/Status badge (top-left corner) with glassmorphism
            var statusBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(6, 6, 0, 0),
                BorderThickness = new Thickness(1)
            };

            var badgeText = new TextBlock { FontSize = 9, FontWeight = FontWeights.Bold };

            // Checked before IsProOnly so that an owned Pro item shows COMPRADA, and checked again
            // below to skip the locked buttons.
            bool boughtSingle = PurchasesService.Instance.IsPurchased(family.AssetCode);
            if (boughtSingle)
            {
                // The badge brushes are fixed colours, not theme resources, so they look the same
                // in every theme; the background is identical in all three branches, and only the
                // border and text colours vary.
                statusBadge.Background = new SolidColorBrush(Color.FromArgb(200, 26, 32, 44)); // Premium dark glass
                statusBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(180, 225, 29, 72));
                badgeText.Text = "COMPRADA";
                badgeText.Foreground = new SolidColorBrush(Color.FromRgb(244, 63, 94));
            }
            else
            {
                if (family.IsProOnly)
                {
                    statusBadge.Background = new SolidColorBrush(Color.FromArgb(200, 26, 32, 44)); // Premium dark glass
                    statusBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(160, 245, 158, 11));
                    // The lock glyph appears only when the user cannot insert the item.
                    badgeText.Text = isEligibleForPro ? "PRO" : "🔒 PRO";
                    badgeText.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                }
                else
                {
                    statusBadge.Background = new SolidColorBrush(Color.FromArgb(200, 26, 32, 44)); // Premium dark glass
                    statusBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(160, 16, 185, 129));
                    badgeText.Text = "GRÁTIS";
                    badgeText.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                }
            }

            statusBadge.Child = badgeText;
            thumbGrid.Children.Add(statusBadge);

            panel.Children.Add(thumbGrid);

            // Reuses the formatter below, which returns an empty string when the category is
            // blank.
            string breadcrumb = FormatCategoryBreadcrumb(family.Category, family.Subcategory);
            // The tooltip repeats the text because NoWrap with ellipsis trimming can cut long
            // paths short.
            var categoryText = new TextBlock
            {
                Text = breadcrumb,
                ToolTip = breadcrumb,
                FontSize = 9.2,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(0, 0, 0, 4)
            };
            categoryText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            panel.Children.Add(categoryText);

            // Title
            var nameText = new TextBlock
            {
                Text = family.Name,
                FontWeight = FontWeights.Bold,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 30,
                Margin = new Thickness(0, 0, 0, string.IsNullOrWhiteSpace(family.Manufacturer) ? 6 : 2),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            nameText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            // Same toggle as the thumbnail click, so either area expands or collapses the card.
            nameText.MouseDown += (s, e) =>
            {
                _expandedAssetCode = _expandedAssetCode == family.AssetCode ? null : family.AssetCode;
                RenderFilteredCatalog();
            };
            panel.Children.Add(nameText);

            // Fabricante
            if (!string.IsNullOrWhiteSpace(family.Manufacturer))
            {
                // Added only for non-blank manufacturers; the title's bottom margin shrinks from 6
                // to 2 in that case, so the gap before the stats row stays 6 either way.
                var mfrText = new TextBlock
                {
                    Text = family.Manufacturer,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                mfrText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                panel.Children.Add(mfrText);
            }

            // Ratings & Downloads
            var statsPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };

            // Stars
            var starText = new TextBlock
            {
                Text = "★",
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                Margin = new Thickness(0, 0, 2, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            statsPanel.Children.Add(starText);

            // With no ratings it shows "Novo" instead of a misleading 0.0; otherwise it uses one
            // decimal in the current culture, so 4.27 becomes "4,3" under pt-BR.
            var ratingAvg = new TextBlock
            {
                Text = family.RatingCount > 0 ? $"{family.RatingAvg:0.0}" : "Novo",
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            ratingAvg.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            statsPanel.Children.Add(ratingAvg);

            var separatorText = new TextBlock
            {
                Text = "·",
                FontSize = 11,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            separatorText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            statsPanel.Children.Add(separatorText);

            // The raw count goes into both the label and the tooltip, with no abbreviation for
            // large numbers.
            var downloadsText = new TextBlock
            {
                Text = $"📥 {family.DownloadsCount} usos",
                ToolTip = $"{family.DownloadsCount} inserções em projetos no Revit",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            downloadsText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            statsPanel.Children.Add(downloadsText);

            panel.Children.Add(statsPanel);

            // Botões inline
            if (family.IsProOnly && !isEligibleForPro && !boughtSingle)
            {
                // Reached only for Pro-only items that are neither eligible nor bought; these
                // buttons just open the expanded card, and the purchase itself happens elsewhere.
                var buttonsWrap = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

                // A zero or negative price leaves only the subscribe button; N2 follows the
                // current culture, so 49.9 shows as "49,90" under pt-BR.
                if (family.UnitPrice > 0)
                {
                    // FindResource throws if CardPillButtonStyle is not found up the resource
                    // tree, so that style must be available to this page.
                    var payBtn = new Button
                    {
                        Style = (Style)FindResource("CardPillButtonStyle"),
                        Content = $"💳 R$ {family.UnitPrice:N2}",
                        Margin = new Thickness(0, 0, 6, 4),
                        ToolTip = "Clique para expandir e ver detalhes da compra avulsa"
                    };
                    payBtn.Click += (s, e) =>
                    {
                        // Assigned rather than toggled, so repeated clicks keep this card open
                        // instead of collapsing it.
                        _expandedAssetCode = family.AssetCode;
                        RenderFilteredCatalog();
                    };
                    buttonsWrap.Children.Add(payBtn);
                }

                var subBtn = new Button
                {
                    Style = (Style)FindResource("CardPillButtonStyle"),
                    Content = "🔒 Assinar Pro",
                    Margin = new Thickness(0, 0, 0, 4),
                    ToolTip = "Clique para expandir e assinar o plano Pro"
                };
                subBtn.Click += (s, e) =>
                {
                    _expandedAssetCode = family.AssetCode;
                    RenderFilteredCatalog();
                };
                buttonsWrap.Children.Add(subBtn);
                panel.Children.Add(buttonsWrap);
            }
            else
            {
                // Free items, purchased items and Pro items for eligible users all get this
                // button; for a non-Pro item, eligibility plays no part.
                var actionBtn = new Button
                {
                    Style = (Style)FindResource("CardPillButtonStyle"),
                    Content = "Inserir →",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                };
                // The async lambda is an event handler, so the click returns at once while the
                // insert runs; the button itself is passed along with the family.
                actionBtn.Click += async (s, e) =>
                {
                    await HandleInsertFamilyAsync(family, actionBtn);
                };
                panel.Children.Add(actionBtn);
            }

            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Upper-cases and trims the category and only trims the subcategory, so "  estrutura " and
        /// " vigas " become "ESTRUTURA · vigas". A blank category yields an empty string even when
        /// a subcategory is present.
        /// </summary>
        private string FormatCategoryBreadcrumb(string category, string subcategory)
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                return string.Empty;
            }

            string root = category.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(subcategory))
            {
                return root;
            }

            return root + " · " + subcategory.Trim();
        }
    }
}
