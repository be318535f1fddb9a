/*
 * Builds one catalogue card for a texture entirely in code, as a Border holding a vertical stack
 * of thumbnail, badges, text rows and an action button. Clicking the thumbnail or the name flips
 * the page-level _expandedTextureId, records a view only when a card opens, and then rebuilds the
 * whole grid through RenderTexturesGrid, so the card keeps no expanded state of its own. Whether
 * the user has access comes from the texture's tier together with isEligibleForPro, and that
 * single value picks both the badge text and what the button does. The thumbnail loads
 * asynchronously through ImageCacheService and falls back to a vector placeholder when no URL is
 * set or loading fails.
 */
using ALDADOR.Core.Services;
using ALDADOR.UI.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ALDADOR.Core.Models;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        /// <summary>
        /// Returns a detached card that the caller places in the grid. Nothing on the card updates
        /// itself later: access, badge and text are fixed when it is built, so a change in
        /// eligibility or data needs a fresh render.
        /// </summary>
        private Border CreateTextureCard(BimTexture texture, bool isEligibleForPro)
        {
            var border = new Border
            {
                Tag = texture.Id,
                Width = 165,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(4),
                Padding = new Thickness(10)
            };

            // SetResourceReference works like a dynamic resource, so the card picks up a new brush
            // when the theme dictionary changes, which a brush assigned directly would not do.
            border.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            StackPanel panel = new StackPanel();

            // Image wrapper with favorite button inside
            Grid imageGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };

            Border thumbBorder = new Border
            {
                Height = 115,
                Width = 145,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Clique para ver mapas PBR e especificações completas"
            };
            thumbBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            thumbBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            // Acts as a toggle with one card expanded at a time. For example, with A expanded,
            // clicking A sets null and records nothing, while clicking B switches to B and records
            // a view for B. The view call is fire-and-forget, so the grid re-renders without
            // waiting for it and its failures are not observed here.
            thumbBorder.MouseDown += (s, e) =>
            {
                _expandedTextureId = _expandedTextureId == texture.Id ? null : texture.Id;
                if (_expandedTextureId != null)
                {
                    _ = Core.Services.TextureUsageService.Instance.RecordTextureViewAsync(texture.Id);
                }
                RenderTexturesGrid();
            };

            // The dedicated thumbnail is preferred and the albedo map is the fallback. When both
            // are null or empty, the vector placeholder is used instead.
            string thumbUrl = !string.IsNullOrEmpty(texture.ThumbnailUrl) ? texture.ThumbnailUrl : texture.AlbedoUrl;
            if (!string.IsNullOrEmpty(thumbUrl))
            {
                var img = new Image 
                { 
                    Stretch = System.Windows.Media.Stretch.UniformToFill,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // HighQuality scaling keeps large texture maps smooth when UniformToFill shrinks
                // them into the small frame.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                thumbBorder.Child = img;
                
                // The Image is attached before loading starts so the card lays out at once. On
                // success only its Source is set, while on error the whole child is swapped for
                // the placeholder.
                ImageCacheService.Instance.LoadImageAsync(thumbUrl,
                    onSuccess: bitmap => img.Source = bitmap,
                    onFailure: () => thumbBorder.Child = CreateTextureVectorFallback());
            }
            else
            {
                thumbBorder.Child = CreateTextureVectorFallback();
            }

            // Children of a single-cell Grid stack in the order they are added, so the tier tag
            // and the favourite button added next are drawn over the thumbnail.
            imageGrid.Children.Add(thumbBorder);

            // Premium/Free Tier Tag (top-left corner of image)
            bool isFree = string.Equals(texture.PlanTier, "Free", StringComparison.OrdinalIgnoreCase);
            // isFree uses a case-insensitive match on "Free". Any other tier, including null,
            // counts as paid.
            Border tierTag = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(4, 4, 0, 0),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                BorderThickness = new Thickness(1)
            };

            tierTag.Background = isFree 
                ? new SolidColorBrush(Color.FromArgb(200, 26, 32, 44)) 
                : new SolidColorBrush(Color.FromArgb(200, 26, 32, 44));

            // The border colour is the only visual difference between tiers in the tag's frame:
            // green for free and amber for paid.
            tierTag.BorderBrush = isFree 
                ? new SolidColorBrush(Color.FromArgb(160, 16, 185, 129)) 
                : new SolidColorBrush(Color.FromArgb(160, 245, 158, 11));

            // There are three outcomes: a free item shows GRÁTIS, a paid item the user is eligible
            // for shows PRO, and a paid item the user is not eligible for shows the padlocked PRO.
            tierTag.Child = new TextBlock
            {
                Text = isFree ? "GRÁTIS" : (isEligibleForPro ? "PRO" : "🔒 PRO"),
                FontSize = 8.5,
                FontWeight = FontWeights.Bold,
                Foreground = isFree 
                    ? new SolidColorBrush(Color.FromRgb(16, 185, 129)) 
                    : new SolidColorBrush(Color.FromRgb(245, 158, 11))
            };
            imageGrid.Children.Add(tierTag);

            // Favorite button (top-right corner of image)
            Border favBtn = CreateMaterialFavoriteButton(texture.Id);
            // The button's own alignment and margin pin it to the top-right corner inside the
            // shared image cell.
            favBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            favBtn.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            favBtn.Margin = new Thickness(0, 4, 4, 0);
            imageGrid.Children.Add(favBtn);

            panel.Children.Add(imageGrid);

            // Category Label
            var catLabel = new TextBlock
            {
                Text = (texture.Category ?? "Geral").ToUpperInvariant(),
                FontSize = 9.2,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 2)
            };
            // A null category shows as "Geral", while an empty string stays empty. The text is
            // uppercased with invariant rules so it does not change with culture.
            catLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            panel.Children.Add(catLabel);

            // Name
            var nameLabel = new TextBlock
            {
                Text = texture.Name,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 2)
            };
            nameLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            // This handler repeats the thumbnail's toggle exactly, so any change to expand
            // behaviour must be made in both places.
            nameLabel.MouseDown += (s, e) =>
            {
                _expandedTextureId = _expandedTextureId == texture.Id ? null : texture.Id;
                if (_expandedTextureId != null)
                {
                    _ = Core.Services.TextureUsageService.Instance.RecordTextureViewAsync(texture.Id);
                }
                RenderTexturesGrid();
            };
            panel.Children.Add(nameLabel);

            // Manufacturer
            if (!string.IsNullOrWhiteSpace(texture.Manufacturer))
            {
                // The row is added only when the manufacturer is not blank, so card heights can
                // differ within the grid.
                var mfrLabel = new TextBlock
                {
                    Text = "🏷️ " + texture.Manufacturer,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 0, 2)
                };
                mfrLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                panel.Children.Add(mfrLabel);
            }

            // Stats Row: Rating & Downloads
            var statsRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };

            var starIcon = new TextBlock
            {
                Text = "★",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                Margin = new Thickness(0, 0, 2, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            statsRow.Children.Add(starIcon);

            // When there are no ratings the text reads "Novo"; otherwise the average is rounded to
            // one decimal, so 4.26 becomes "4.3". The format follows the current culture, so the
            // separator may be a comma.
            var ratingText = new TextBlock
            {
                Text = texture.RatingCount > 0 ? $"{texture.RatingAvg:0.0}" : "Novo",
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            ratingText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            statsRow.Children.Add(ratingText);

            var dotIcon = new TextBlock
            {
                Text = "·",
                FontSize = 10,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            dotIcon.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            statsRow.Children.Add(dotIcon);

            // The raw count is shown without grouping or abbreviation.
            var downloadsText = new TextBlock
            {
                Text = $"📥 {texture.DownloadsCount} usos",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            downloadsText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            statsRow.Children.Add(downloadsText);

            panel.Children.Add(statsRow);

            // Technical Meta (Area / Scale)
            string techMeta = texture.RealScaleX > 0 && texture.RealScaleY > 0
                ? $"📏 {texture.RealScaleX:0.0#}m × {texture.RealScaleY:0.0#}m"
                : $"📏 1.0m × 1.0m";
            // Both scales must be positive to be shown. For example, 0.6 and 1.25 give "0.6m ×
            // 1.25m", and 2 shows as "2.0m". If either scale is zero or negative, the fixed 1.0m ×
            // 1.0m text appears instead.
            var techLabel = new TextBlock
            {
                Text = techMeta,
                FontSize = 10.5,
                Margin = new Thickness(0, 0, 0, 8)
            };
            techLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            panel.Children.Add(techLabel);

            // Apply mapping button with conditional access check and checkout intercept
            bool hasAccess = isFree || isEligibleForPro;
            // FindResource throws if CardPillButtonStyle cannot be found through the page's
            // resource lookup. The label is fixed by hasAccess at build time.
            var btnApply = new Button
            {
                Content = hasAccess ? "🖌️ Aplicar na Face" : "🔒 Assinar Pro",
                Style = (Style)FindResource("CardPillButtonStyle"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                FontSize = 11,
                Padding = new Thickness(8, 5, 8, 5)
            };

            // The handler is an async void lambda. Without access it opens a modal checkout for
            // the "BIM Pro" plan at 19.90 and blocks until that window closes; the card is not
            // rebuilt afterwards here. With access it awaits OnApplyTextureClicked, passing the
            // texture together with this button.
            btnApply.Click += async (s, e) =>
            {
                if (!hasAccess)
                {
                    var checkout = new CheckoutWindow("BIM Pro", 19.90M);
                    checkout.ShowDialog();
                }
                else
                {
                    await OnApplyTextureClicked(texture, btnApply);
                }
            };
            panel.Children.Add(btnApply);

            // The finished stack becomes the card's single child before the card is returned.
            border.Child = panel;
            return border;
        }
    }
}
