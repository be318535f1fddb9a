/*
 * Keeps the side panel's footer in step with the work-time tracker and wires the per-card controls
 * for favorites, ratings and texture details. RefreshFooterNexClock reads the tracker's config and
 * current session each time it is called and rewrites the footer texts. The small nested handler
 * classes each capture the controls and model of one card when that card is built, and their
 * methods are hooked to its mouse events. They call back into the page through its filter fields
 * and render methods, so a toggle or a closed detail panel can rebuild the visible grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ALDADOR.Core;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;
using ALDADOR.UI.Utils;
using ALDADOR.UI.Views;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        /// <summary>
        /// Rebuilds the whole footer from the config and current session on every call, so it can
        /// be called repeatedly; each control is null-checked, so a missing element is skipped
        /// without affecting the others.
        /// </summary>
        private void RefreshFooterNexClock()
        {
            try
            {
                // One config snapshot feeds the enabled flag, the paused flag and the totals, so
                // all three come from the same object.
                NexClockConfig config = NexClockService.Instance.CurrentConfig;
                bool isEnabled = config.IsEnabled;

                if (FooterNexClockContainer != null)
                {
                    FooterNexClockContainer.Visibility = isEnabled ? Visibility.Visible : Visibility.Collapsed;
                }

                if (isEnabled)
                {
                    // Title and button are only touched while tracking is enabled; when it is
                    // disabled they keep their last text, but the time fields below are still
                    // refreshed.
                    bool isPaused = config.IsPaused;

                    // Atualizar título
                    if (TextFooterNexClockTitle != null)
                    {
                        TextFooterNexClockTitle.Text = isPaused ? "NexClock Pausado" : "NexClock Ativo";
                        // The paused colour is a fixed brush, while the active colour follows the
                        // theme resource; the Black fallback only covers a resource that is not a
                        // Brush.
                        TextFooterNexClockTitle.Foreground = isPaused
                            ? new SolidColorBrush(Color.FromRgb(245, 158, 11))
                            : (FindResource("TextPrimaryBrush") as Brush ?? System.Windows.Media.Brushes.Black);
                    }

                    // Atualizar botão de pausa
                    if (BtnFooterPauseResume != null)
                    {
                        BtnFooterPauseResume.Content = isPaused ? "▶ Retomar" : "⏸ Pausar";
                        BtnFooterPauseResume.ToolTip = isPaused
                            ? "Retomar contagem de tempo de uso no Revit"
                            : "Pausar contagem para almoço, intervalos ou reuniões fora do Revit";
                        // SetResourceReference keeps the button linked to the named style, so a
                        // later change to that resource also restyles the button.
                        BtnFooterPauseResume.SetResourceReference(FrameworkElement.StyleProperty, isPaused ? "CardPillSolidButtonStyle" : "CardPillButtonStyle");
                    }
                }

                // Tempos da Sessão Atual
                var currentSession = NexClockTracker.Instance.CurrentWorkSession;
                // With no running session both counters show zero instead of failing, e.g. null
                // session gives FormatSeconds(0) twice.
                long activeSec = currentSession?.ActiveSeconds ?? 0;
                long idleSec = currentSession?.IdleSeconds ?? 0;

                if (TextFooterSessionActive != null)
                {
                    TextFooterSessionActive.Text = NexClockSession.FormatSeconds(activeSec);
                }
                if (TextFooterSessionIdle != null)
                {
                    TextFooterSessionIdle.Text = NexClockSession.FormatSeconds(idleSec);
                }

                // Tempos Acumulados
                long totalActive = config.TotalActiveSeconds;
                long totalIdle = config.TotalIdleSeconds;
                // The overall duration is simply active plus idle, e.g. 3600 active and 600 idle
                // seconds give 4200 seconds before formatting.
                long overallDuration = totalActive + totalIdle;

                if (TextFooterTotalDuration != null)
                {
                    TextFooterTotalDuration.Text = NexClockSession.FormatSeconds(overallDuration);
                }
                if (TextFooterTotalActive != null)
                {
                    TextFooterTotalActive.Text = NexClockSession.FormatSeconds(totalActive);
                }
                if (TextFooterTotalIdle != null)
                {
                    TextFooterTotalIdle.Text = NexClockSession.FormatSeconds(totalIdle);
                }
            }
            catch { }
        }

        /// <summary>
        /// One instance per family card holds that card's heart shape, its border and asset code,
        /// so the click handler knows which asset to toggle and which visuals to repaint.
        /// </summary>
        private sealed class FavoriteHeartHandler
        {
            public System.Windows.Shapes.Path heartPath;
            public Border favBorder;
            public string assetCode;
            public MainDockablePageView page;

            /// <summary>
            /// The filled state clears the stroke and the outline state sets a white stroke with
            /// its own thickness, so either state can be applied over the other.
            /// </summary>
            internal void ApplyFavoriteState(bool isFav)
            {
                if (isFav)
                {
                    heartPath.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red 500
                    heartPath.Stroke = null;
                    favBorder.ToolTip = "Remover dos Favoritos";
                    return;
                }

                heartPath.Fill = System.Windows.Media.Brushes.Transparent;
                heartPath.Stroke = System.Windows.Media.Brushes.White;
                heartPath.StrokeThickness = 1.6;
                favBorder.ToolTip = "Adicionar aos Favoritos";
            }

            internal async void FavoriteBtn_Click(object sender, MouseButtonEventArgs e)
            {
                // Marking the routed event handled keeps ancestor elements such as the card itself
                // from also reacting to this click.
                e.Handled = true;

                // The heart is painted from the state the service returns, not by flipping the
                // current look, so the icon shows the service's result.
                bool isFav = await ALDADOR.Core.Services.FavoritesService.Instance.ToggleFavoriteAsync(assetCode);

                // The catalog is rebuilt only when the selected filter is Favoritas, compared
                // case-insensitively, so a toggle in any other view leaves the grid as it is.
                ApplyFavoriteState(isFav);

                // Atualizar o grid de filtros caso esteja na aba de Favoritos
                if (page._selectedFilter.Equals("Favoritas", StringComparison.OrdinalIgnoreCase))
                {
                    page.RenderFilteredCatalog();
                }
            }
        }

        /// <summary>
        /// Same pattern as the family heart, but it is keyed by material id and works with the
        /// texture grid and its category selection.
        /// </summary>
        private sealed class MaterialFavoriteHeartHandler
        {
            public System.Windows.Shapes.Path heartPath;
            public Border favBorder;
            public string materialId;
            public MainDockablePageView page;

            internal void ApplyFavoriteState(bool isFav)
            {
                if (isFav)
                {
                    heartPath.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    heartPath.Stroke = null;
                    favBorder.ToolTip = "Remover dos Favoritos";
                    return;
                }

                heartPath.Fill = System.Windows.Media.Brushes.Transparent;
                heartPath.Stroke = System.Windows.Media.Brushes.White;
                heartPath.StrokeThickness = 1.6;
                favBorder.ToolTip = "Adicionar aos Favoritos";
            }

            internal async void TextureFavoriteBtn_Click(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;

                bool isFav = await ALDADOR.Core.Services.FavoritesService.Instance.ToggleMaterialFavoriteAsync(materialId);

                ApplyFavoriteState(isFav);

                // Only the Favoritos texture category triggers a grid rebuild after a toggle; the
                // match ignores case.
                if (page._selectedTextureCategory.Equals("Favoritos", StringComparison.OrdinalIgnoreCase))
                {
                    page.RenderTexturesGrid();
                }
            }
        }

        /// <summary>
        /// Shared by all star handlers of one family card: the star blocks, the one-vote flag, the
        /// status line and the average label they all update.
        /// </summary>
        private sealed class FamilyRatingState
        {
            public List<TextBlock> starBlocks;
            public bool canVote;
            public TextBlock ratingStatusText;
            public ALDADOR.Core.Models.BimFamily family;
            public TextBlock avgText;

            /// <summary>
            /// Stars are coloured by position, e.g. HighlightStars(3) on five blocks lights indices
            /// 0 to 2 and dims 3 and 4; 0 dims all of them.
            /// </summary>
            internal void HighlightStars(int starsToHighlight)
            {
                for (int i = 0; i < starBlocks.Count; i++)
                {
                    if (i < starsToHighlight)
                    {
                        starBlocks[i].Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                    }
                    else
                    {
                        starBlocks[i].Foreground = new SolidColorBrush(Color.FromArgb(120, 156, 163, 175));
                    }
                }
            }

            /// <summary>
            /// While voting is still open, leaving the stars clears every highlight; after a vote
            /// it does nothing, so the chosen stars stay lit.
            /// </summary>
            internal void Stars_MouseLeave(object sender, MouseEventArgs e)
            {
                if (canVote)
                {
                    HighlightStars(0);
                }
            }
        }

        /// <summary>
        /// One per star, holding that star's value and the shared rating state, so hover and click
        /// know which value they stand for.
        /// </summary>
        private sealed class FamilyStarHandler
        {
            public int starVal;
            public FamilyRatingState rating;

            internal void Star_MouseEnter(object sender, MouseEventArgs e)
            {
                if (rating.canVote)
                {
                    rating.HighlightStars(starVal);
                }
            }

            internal async void Star_Click(object sender, MouseButtonEventArgs e)
            {
                if (!rating.canVote) return;

                // The flag is cleared before the await, so further clicks during the request
                // return at once and hover no longer changes the stars.
                rating.canVote = false;
                rating.ratingStatusText.Text = "Enviando avaliação única...";
                rating.ratingStatusText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

                // The four-part tuple from the service decides the outcome; on success the model's
                // average and count are overwritten with the returned values.
                var (success, newAvg, newCount, errorMessage) = await ALDADOR.Core.Services.FamilyUsageService.Instance.SubmitRatingAsync(rating.family.AssetCode, starVal);
                if (success)
                {
                    rating.family.RatingAvg = newAvg;
                    rating.family.RatingCount = newCount;
                    // The average is shown with one decimal in the current culture, e.g. 4.16 with
                    // 1 vote becomes "★ 4.2 (1 avaliação)", and any other count uses the plural.
                    rating.avgText.Text = $"★ {newAvg:0.0} ({newCount} {(newCount == 1 ? "avaliação" : "avaliações")})";
                    rating.HighlightStars(starVal);
                    // Each star switches to the arrow cursor and gets a tooltip stating the
                    // recorded vote.
                    foreach (var star in rating.starBlocks)
                    {
                        star.Cursor = Cursors.Arrow;
                        star.ToolTip = $"Sua avaliação: {starVal}/5 estrelas (voto único registrado)";
                    }
                    rating.ratingStatusText.Text = $"✓ Obrigado! Sua nota: {starVal}/5 estrelas (Voto registrado)";
                    rating.ratingStatusText.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                    rating.ratingStatusText.FontWeight = FontWeights.Bold;
                }
                else
                {
                    // On failure the service's message is shown in the status line, and the flag
                    // is set back to true, so hover works again and the user can retry.
                    rating.canVote = true;
                    rating.ratingStatusText.Text = errorMessage;
                    rating.ratingStatusText.Foreground = new SolidColorBrush(Color.FromRgb(244, 63, 94));
                }
            }
        }

        /// <summary>
        /// Like the family rating state, but it also remembers which rating to show when the
        /// pointer leaves.
        /// </summary>
        private sealed class TextureRatingState
        {
            public List<TextBlock> starBlocks;
            public bool canVote;
            /// <summary>
            /// This is the rating that Stars_MouseLeave restores; a successful vote sets it to the
            /// submitted value.
            /// </summary>
            public int displayRating;
            public TextBlock ratingStatusText;
            public ALDADOR.Core.Models.BimTexture texture;
            public TextBlock avgText;

            internal void HighlightStars(int starsToHighlight)
            {
                for (int i = 0; i < starBlocks.Count; i++)
                {
                    if (i < starsToHighlight)
                    {
                        starBlocks[i].Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                    }
                    else
                    {
                        starBlocks[i].Foreground = new SolidColorBrush(Color.FromArgb(120, 156, 163, 175));
                    }
                }
            }

            /// <summary>
            /// Restores displayRating instead of clearing, e.g. if displayRating is 4, hovering the
            /// second star and leaving lights four stars again.
            /// </summary>
            internal void Stars_MouseLeave(object sender, MouseEventArgs e)
            {
                if (canVote)
                {
                    HighlightStars(displayRating);
                }
            }
        }

        private sealed class TextureStarHandler
        {
            public int starVal;
            public TextureRatingState rating;

            internal void Star_MouseEnter(object sender, MouseEventArgs e)
            {
                if (rating.canVote)
                {
                    rating.HighlightStars(starVal);
                }
            }

            /// <summary>
            /// Follows the same sequence as the family star click, submitting against the texture
            /// id through the texture usage service.
            /// </summary>
            internal async void Star_Click(object sender, MouseButtonEventArgs e)
            {
                if (!rating.canVote) return;

                rating.canVote = false;
                rating.ratingStatusText.Text = "Enviando avaliação única...";
                rating.ratingStatusText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

                var (success, newAvg, newCount, errorMessage) = await ALDADOR.Core.Services.TextureUsageService.Instance.SubmitTextureRatingAsync(rating.texture.Id, starVal);
                if (success)
                {
                    rating.texture.RatingAvg = newAvg;
                    rating.texture.RatingCount = newCount;
                    rating.avgText.Text = $"★ {newAvg:0.0} ({newCount} {(newCount == 1 ? "avaliação" : "avaliações")})";
                    // The submitted value is stored before highlighting, so the stars keep showing
                    // it after the pointer leaves.
                    rating.displayRating = starVal;
                    rating.HighlightStars(starVal);
                    foreach (var star in rating.starBlocks)
                    {
                        star.Cursor = Cursors.Arrow;
                        star.ToolTip = $"Sua avaliação: {starVal}/5 estrelas (voto único registrado)";
                    }
                    rating.ratingStatusText.Text = $"✓ Obrigado! Sua nota: {starVal}/5 estrelas (Voto registrado)";
                    rating.ratingStatusText.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                    rating.ratingStatusText.FontWeight = FontWeights.Bold;
                }
                else
                {
                    // On failure the flag is set back to true, so hover works again and the user
                    // can click once more to retry.
                    rating.canVote = true;
                    rating.ratingStatusText.Text = errorMessage;
                    rating.ratingStatusText.Foreground = new SolidColorBrush(Color.FromRgb(244, 63, 94));
                }
            }
        }

        /// <summary>
        /// Holds one texture's expanded detail panel: its badge row, its access flag and the apply
        /// button.
        /// </summary>
        private sealed class TextureDetailHandler
        {
            public MainDockablePageView page;
            public WrapPanel mapBadgesPanel;
            public bool hasAccess;
            public ALDADOR.Core.Models.BimTexture texture;
            public Button btnApply;

            /// <summary>
            /// Clearing the expanded id before re-rendering means the rebuilt grid no longer holds
            /// this texture as the expanded one.
            /// </summary>
            internal void CloseDetail_Click(object sender, MouseButtonEventArgs e)
            {
                page._expandedTextureId = null;
                page.RenderTexturesGrid();
            }

            /// <summary>
            /// Each call appends one badge to the panel, so badges appear in call order; the same
            /// colour string gives the background, the border and the text at different opacities.
            /// </summary>
            internal void AddMapBadge(string label, string hexColor)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(0, 0, 6, 4)
                };

                // ColorConverter throws on a string it cannot parse, which ends the method before
                // anything is added to the panel.
                var background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor));
                background.Opacity = 0.15;
                badge.Background = background;

                var borderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor));
                borderBrush.Opacity = 0.4;
                badge.BorderBrush = borderBrush;
                badge.BorderThickness = new Thickness(1);

                badge.Child = new TextBlock
                {
                    Text = label,
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor))
                };

                mapBadgesPanel.Children.Add(badge);
            }

            /// <summary>
            /// Without access, the click only opens the checkout dialog and never applies the
            /// texture.
            /// </summary>
            internal async void ApplyBtn_Click(object sender, RoutedEventArgs e)
            {
                if (!hasAccess)
                {
                    // ShowDialog is modal and blocks here until the checkout window is closed; the
                    // method then returns.
                    new CheckoutWindow("BIM Pro", 19.90m).ShowDialog();
                    return;
                }

                // With access, the page handles the apply step and is also given the button
                // itself.
                await page.OnApplyTextureClicked(texture, btnApply);
            }
        }
    }
}
