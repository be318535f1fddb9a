/*
 * Builds the pieces of a docked page that show how much a component or a material has been used,
 * together with its star rating. Each rating card reads usage and any stored vote from the
 * matching usage service when it is built, and decides then whether voting is open. Its five star
 * glyphs, one shared status label and the average label are linked through closures, so hover and
 * click handlers repaint and relabel the same objects. Inserting a component either places a copy
 * already present in the project, or goes through login, authorisation, download, identity
 * building and bridge load in that order. The catalogue load fetches materials with the current
 * search filter, replaces _cachedTextures and then redraws chips and grid, always hiding the
 * progress bar at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ALDADOR.Core.Models;
using ALDADOR.Core.Security;
using ALDADOR.Core.Services;
using ALDADOR.UI.Services;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : System.Windows.Controls.Page
    {
        /// <summary>
        /// Builds a new card on every call, and nothing in it is bound to the family. Counts and
        /// ratings shown are a snapshot taken now; only the vote click handler later rewrites the
        /// average label and the status text.
        /// </summary>
        private UIElement CreateExpandedRatingAndUsageBox(BimFamily family) // Método construtor do componente visual da caixa Rating and Usage exibida ao selecionar uma família
        {
            // Outer card whose background and border brushes come from theme resources set just
            // below.
            var containerBorder = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(8),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(12, 10, 12, 10),
                Margin = new System.Windows.Thickness(0, 0, 0, 12)
            };
            // Resource references instead of fixed brushes, so the card follows a theme change
            // made after it was built; the same holds for every SetResourceReference below.
            containerBorder.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "SurfaceBrush");     // Fundo
            containerBorder.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderBrush");     // Borda

            var stackPanel = new System.Windows.Controls.StackPanel();

            // Row: Insertions and Rating Average
            var rowGrid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            // The star-sized column gives the insertion count all remaining width, while the Auto
            // column sizes to the average text and keeps it at the right edge.
            rowGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            // DownloadsCount is read once here, so a later increment is not shown until the card
            // is rebuilt.
            var leftText = new System.Windows.Controls.TextBlock
            {
                Text = "📥 " + family.DownloadsCount + " inserções em projetos no Revit",
                FontSize = 11.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            leftText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimaryBrush");
            System.Windows.Controls.Grid.SetColumn(leftText, 0);
            rowGrid.Children.Add(leftText);

            // With zero ratings no number is printed, so an average of 0 never appears as "0.0".
            // One rating uses the singular noun, e.g. RatingCount 1 and RatingAvg 4 give "★ 4.0 (1
            // avaliação)".
            var avgText = new System.Windows.Controls.TextBlock
            {
                Text = family.RatingCount > 0 ? $"★ {family.RatingAvg:0.0} ({family.RatingCount} {(family.RatingCount == 1 ? "avaliação" : "avaliações")})" : "★ Sem avaliações ainda",
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B)), // Ambar
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Column 1 is the Auto column defined above.
            System.Windows.Controls.Grid.SetColumn(avgText, 1);
            rowGrid.Children.Add(avgText);

            stackPanel.Children.Add(rowGrid);

            // Row: Stars (5-star selection, only active if used)
            var starsRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            
            // Verifica pelo serviço de uso se a família já foi inserida no projeto
            bool isUsed = FamilyUsageService.Instance.IsFamilyUsed(family.AssetCode);
            
            // Zero means no stored vote for this asset code, and any positive value is treated as
            // the user's one vote.
            int userRating = FamilyUsageService.Instance.GetUserRating(family.AssetCode);
            // Voting opens only after the component has been used and before any vote is stored.
            // The value decides at build time whether the star handlers are attached at all.
            bool canVote = isUsed && userRating == 0;

            // Se já votou pelo serviço local, usa o valor persistido. Caso contrário, exibe a média arredondada
            int displayRating = userRating > 0 ? userRating : (int)Math.Round(family.RatingAvg);
            // Clamps to 0–5 so an out-of-range average cannot fill too many stars. Math.Round
            // rounds halves to even by default: an average of 3.6 shows 4 stars, 2.5 shows 2 and
            // 3.5 shows 4.
            displayRating = Math.Max(0, Math.Min(5, displayRating));

            // Filled as the loop runs; the handlers fire only after all five stars are added, so
            // they always see the full list.
            var starBlocks = new List<System.Windows.Controls.TextBlock>();

            // One label holds the initial state, and the click handler later rewrites it while the
            // vote is sent and after the result.
            var ratingStatusText = new System.Windows.Controls.TextBlock
            {
                FontSize = 10.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(10, 0, 0, 0)
            };

            // A stored vote is checked first, so an item that was both used and voted shows the
            // confirmed rating, not the invitation to rate.
            if (userRating > 0)
            {
                ratingStatusText.Text = $"✓ Sua avaliação: {userRating}/5 estrelas (Voto registrado)";
                ratingStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81));
                ratingStatusText.FontWeight = System.Windows.FontWeights.SemiBold;
            }
            else if (isUsed)
            {
                // Used but not yet rated: this is the only state in which the star handlers are
                // attached.
                ratingStatusText.Text = "Avalie este componente (1º uso detectado):";
                ratingStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondaryBrush");
            }
            else
            {
                // Never used: the stars only show the average.
                ratingStatusText.Text = "(Disponível após o 1º uso no projeto)";
                ratingStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMutedBrush");
            }

            // Stars carry the values 1 to 5, the same value the click sends as the rating.
            for (int i = 1; i <= 5; i++)
            {
                // Copies the counter because the lambdas capture variables, not values. Capturing
                // i directly would leave every handler seeing 6 once the loop ends.
                int starValue = i;
                var star = new System.Windows.Controls.TextBlock
                {
                    Text = "★",
                    FontSize = 20,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Margin = new System.Windows.Thickness(0, 0, 4, 0),
                    Cursor = canVote ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                    ToolTip = canVote ? $"Avaliar com {starValue} estrelas (voto único)" :
                              userRating > 0 ? $"Sua avaliação: {userRating}/5 estrelas (voto registrado)" : "Insira esta família no projeto Revit para liberar a avaliação"
                };

                // Star i is filled when i ≤ displayRating, e.g. displayRating 3 fills stars 1–3
                // and grays stars 4–5.
                if (i <= displayRating)
                {
                    star.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B)); // Amarelo/Ouro (Laranja Âmbar) para estrelas
                }
                else
                {
                    star.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF)); // Cinza translúcido (Gray)
                }

                // With voting closed no handlers are attached, so the row only displays and mouse
                // clicks continue to bubble to parent elements.
                if (canVote)
                {
                    // Hover preview fills every star up to this one, e.g. hovering the fourth star
                    // fills indexes 0–3 and grays index 4.
                    star.MouseEnter += (s, e) =>
                    {
                        if (!canVote) return;
                        for (int j = 0; j < starBlocks.Count; j++)
                        {
                            if (j < starValue)
                            {
                                starBlocks[j].Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
                            }
                            else
                            {
                                starBlocks[j].Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF));
                            }
                        }
                    };

                    // Repaints from the stored vote, or from displayRating when none is stored,
                    // so leaving the row brings back the rounded average.
                    star.MouseLeave += (s, e) =>
                    {
                        if (!canVote) return;
                        // Restore user rating colors if they already voted
                        int restoreRating = FamilyUsageService.Instance.GetUserRating(family.AssetCode);
                        if (restoreRating == 0) restoreRating = displayRating;
                        for (int j = 0; j < starBlocks.Count; j++)
                        {
                            if (j < restoreRating)
                            {
                                starBlocks[j].Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
                            }
                            else
                            {
                                starBlocks[j].Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF));
                            }
                        }
                    };

                    // Click flow: paint the chosen rating, show a pending message, send the vote,
                    // then show either the confirmation or an error with reverted stars.
                    star.MouseDown += async (s, e) =>
                    {
                        // Marks the event handled so elements above the star in the visual tree do
                        // not react to the same click.
                        e.Handled = true;
                        // One vote only: a click while a vote is pending or after it succeeded
                        // sends nothing.
                        if (!canVote) return;
                        
                        // Visual immediate update
                        for (int j = 0; j < starBlocks.Count; j++)
                        {
                            starBlocks[j].Foreground = j < starValue
                                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B))
                                : new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF));
                        }

                        // The pending text is set before the await, so it is visible while the
                        // vote call runs.
                        ratingStatusText.Text = "Registrando voto na nuvem...";
                        ratingStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMutedBrush");
                        ratingStatusText.FontWeight = System.Windows.FontWeights.Normal;

                        // canVote is a local captured by every star's closures, so this write is
                        // seen by all five handlers and by the reset on the error path.
                        canVote = false;
                        // The boolean result alone picks the branch below: true confirms the vote
                        // and false shows the error.
                        var (voted, newAvg, newCount, _) = await FamilyUsageService.Instance.SubmitRatingAsync(family.AssetCode, starValue);

                        if (voted)
                        {
                            family.RatingAvg = newAvg;
                            family.RatingCount = newCount;
                            // Update labels
                            if (avgText != null)
                            {
                                // Rebuilds the average from the family object after the call, so
                                // it shows whatever RatingAvg and RatingCount the object holds
                                // once SubmitRatingAsync returns. This format has no
                                // zero-count branch.
                                avgText.Text = $"★ {family.RatingAvg:0.0} ({family.RatingCount} {(family.RatingCount == 1 ? "avaliação" : "avaliações")})";
                            }

                            // Shows starValue, the clicked value, rather than re-reading the
                            // stored vote.
                            ratingStatusText.Text = $"✓ Sua avaliação: {starValue}/5 estrelas (Voto registrado)";
                            ratingStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81)); // Verde esmeralda
                            ratingStatusText.FontWeight = System.Windows.FontWeights.SemiBold;
                        }
                        else
                        {
                            ratingStatusText.Text = "Erro ao registrar o voto na nuvem. Verifique sua conexão.";
                            // Uses DangerBrush from the page's resources when it exists and is a
                            // SolidColorBrush; otherwise it uses IndianRed.
                            ratingStatusText.Foreground = TryFindResource("DangerBrush") as SolidColorBrush ?? System.Windows.Media.Brushes.IndianRed;
                            
                            // Revert visual feedback
                            int resetRating = FamilyUsageService.Instance.GetUserRating(family.AssetCode);
                            // Repaints from whatever vote is stored after the failure; with 0
                            // stored, from displayRating, as on hover-out.
                            if (resetRating == 0) resetRating = displayRating;
                            for (int j = 0; j < starBlocks.Count; j++)
                            {
                                starBlocks[j].Foreground = j < resetRating
                                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B))
                                    : new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF));
                            }

                            // Revert label after 3s
                            _ = System.Threading.Tasks.Task.Delay(3000).ContinueWith(t =>
                            {
                                // The continuation runs on a thread-pool thread, so the label
                                // changes are sent back through the page's Dispatcher.
                                Dispatcher.Invoke(() =>
                                {
                                    if (ratingStatusText is TextBlock tb)
                                    {
                                        tb.Text = "Avalie este componente (1º uso detectado):";
                                        tb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondaryBrush");
                                        tb.FontWeight = System.Windows.FontWeights.SemiBold;
                                        // Sets the shared flag to true again when no vote is
                                        // stored.
                                        canVote = FamilyUsageService.Instance.GetUserRating(family.AssetCode) == 0;
                                    }
                                });
                            });
                        }
                    };
                }

                // The list and the panel get the same star objects in the same order, so index j
                // in the handlers is the j-th star on screen.
                starBlocks.Add(star);
                starsRow.Children.Add(star);
            }

            // The status label is added after the stars, so it sits to their right in the
            // horizontal panel.
            starsRow.Children.Add(ratingStatusText);
            stackPanel.Children.Add(starsRow);

            containerBorder.Child = stackPanel;
            return containerBorder;
        }

        /// <summary>
        /// Same card as the family version, keyed by texture.Id and TextureUsageService. It differs
        /// in its bottom margin.
        /// </summary>
        private UIElement CreateExpandedTextureRatingAndUsageBox(BimTexture texture)
        {
            var containerBorder = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(8),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(12, 10, 12, 10),
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            };
            // Theme resource references here work as in the family card.
            containerBorder.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "SurfaceBrush");
            containerBorder.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderBrush");

            var stackPanel = new System.Windows.Controls.StackPanel();

            // Row: Insertions and Rating Average
            var rowGrid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            rowGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var leftText = new System.Windows.Controls.TextBlock
            {
                Text = "📥 " + texture.DownloadsCount + " inserções em projetos no Revit",
                FontSize = 11.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            leftText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimaryBrush");
            System.Windows.Controls.Grid.SetColumn(leftText, 0);
            rowGrid.Children.Add(leftText);

            // Uses the same zero-count and singular-noun rules as the family card.
            var avgText = new System.Windows.Controls.TextBlock
            {
                Text = texture.RatingCount > 0 ? $"★ {texture.RatingAvg:0.0} ({texture.RatingCount} {(texture.RatingCount == 1 ? "avaliação" : "avaliações")})" : "★ Sem avaliações ainda",
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(avgText, 1);
            rowGrid.Children.Add(avgText);

            stackPanel.Children.Add(rowGrid);

            // Row: Stars (5-star selection, only active if used)
            var starsRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            
            // Verifica pelo serviço de uso se a textura já foi aplicada no modelo
            bool isUsed = TextureUsageService.Instance.IsTextureUsed(texture.Id);
            
            // Stored vote for this texture id, where 0 means none. Together with usage it decides
            // canVote on the next line.
            int userRating = TextureUsageService.Instance.GetUserRating(texture.Id);
            bool canVote = isUsed && userRating == 0;
            // Uses the stored vote if there is one, otherwise the rounded average, clamped to 0–5
            // on the next line; e.g. RatingAvg 4.4 shows 4 stars.
            int displayRating = userRating > 0 ? userRating : (int)Math.Round(texture.RatingAvg);
            displayRating = Math.Max(0, Math.Min(5, displayRating));

            var starBlocks = new List<System.Windows.Controls.TextBlock>();

            var ratingStatusText = new System.Windows.Controls.TextBlock
            {
                FontSize = 10.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(10, 0, 0, 0)
            };

            // A stored vote takes precedence over the usage check.
            if (userRating > 0)
            {
                ratingStatusText.Text = $"✓ Sua avaliação: {userRating}/5 estrelas (Voto registrado)";
                ratingStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81));
                ratingStatusText.FontWeight = System.Windows.FontWeights.SemiBold;
            }
            else if (isUsed)
            {
                ratingStatusText.Text = "Avalie este material (1º uso detectado):";
                ratingStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondaryBrush");
            }
            else
            {
                ratingStatusText.Text = "(Disponível após o 1º uso no projeto)";
                ratingStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMutedBrush");
            }

            for (int i = 1; i <= 5; i++)
            {
                // Per-iteration copy for the closures, as in the family card.
                int starValue = i;
                var star = new System.Windows.Controls.TextBlock
                {
                    Text = "★",
                    FontSize = 20,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Margin = new System.Windows.Thickness(0, 0, 4, 0),
                    Cursor = canVote ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                    ToolTip = canVote ? $"Avaliar com {starValue} estrelas (voto único)" :
                              userRating > 0 ? $"Sua avaliação: {userRating}/5 estrelas (voto registrado)" : "Aplique este material em uma face no Revit para liberar a avaliação"
                };

                // Fill rule: star i is gold when i ≤ displayRating, e.g. 4 fills stars 1–4.
                if (i <= displayRating)
                {
                    star.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
                }
                else
                {
                    star.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF));
                }

                // Handlers are attached only when voting was open at build time.
                if (canVote)
                {
                    // Hover preview fills every star up to the hovered one.
                    star.MouseEnter += (s, e) =>
                    {
                        if (!canVote) return;
                        for (int j = 0; j < starBlocks.Count; j++)
                        {
                            if (j < starValue)
                            {
                                starBlocks[j].Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
                            }
                            else
                            {
                                starBlocks[j].Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF));
                            }
                        }
                    };

                    // Falls back to displayRating when nothing is stored, so leaving the row
                    // brings back the rounded average instead of clearing the stars; e.g. an
                    // average of 3.7 with no vote repaints 4 filled stars.
                    star.MouseLeave += (s, e) =>
                    {
                        if (!canVote) return;
                        int restoreRating = TextureUsageService.Instance.GetUserRating(texture.Id);
                        for (int j = 0; j < starBlocks.Count; j++)
                        {
                            if (restoreRating > 0)
                            {
                                if (j < restoreRating)
                                {
                                    starBlocks[j].Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
                                }
                                else
                                {
                                    starBlocks[j].Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF));
                                }
                            }
                            else
                            {
                                if (j < displayRating)
                                {
                                    starBlocks[j].Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
                                }
                                else
                                {
                                    starBlocks[j].Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF));
                                }
                            }
                        }
                    };

                    // Same click flow as the family card, but it calls SubmitTextureRatingAsync.
                    star.MouseDown += async (s, e) =>
                    {
                        // Stops the click from reaching parent elements.
                        e.Handled = true;
                        // One vote only, as in the family card.
                        if (!canVote) return;
                        
                        for (int j = 0; j < starBlocks.Count; j++)
                        {
                            starBlocks[j].Foreground = j < starValue
                                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B))
                                : new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF));
                        }

                        // Pending text is shown before the await.
                        ratingStatusText.Text = "Registrando voto na nuvem...";
                        ratingStatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMutedBrush");
                        ratingStatusText.FontWeight = System.Windows.FontWeights.Normal;

                        // Write to the captured local shared by all five stars' handlers.
                        canVote = false;
                        // The boolean result picks the confirmation or the error branch.
                        var (voted, newAvg, newCount, _) = await TextureUsageService.Instance.SubmitTextureRatingAsync(texture.Id, starValue);

                        if (voted)
                        {
                            texture.RatingAvg = newAvg;
                            texture.RatingCount = newCount;
                            if (avgText != null)
                            {
                                // Re-reads RatingAvg and RatingCount from the texture object after
                                // the call returns.
                                avgText.Text = $"★ {texture.RatingAvg:0.0} ({texture.RatingCount} {(texture.RatingCount == 1 ? "avaliação" : "avaliações")})";
                            }

                            ratingStatusText.Text = $"✓ Sua avaliação: {starValue}/5 estrelas (Voto registrado)";
                            ratingStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81));
                            ratingStatusText.FontWeight = System.Windows.FontWeights.SemiBold;
                        }
                        else
                        {
                            ratingStatusText.Text = "Erro ao registrar o voto na nuvem. Verifique sua conexão.";
                            // DangerBrush when present as a SolidColorBrush, otherwise IndianRed.
                            ratingStatusText.Foreground = TryFindResource("DangerBrush") as SolidColorBrush ?? System.Windows.Media.Brushes.IndianRed;
                            
                            // Reverts to the stored vote if one exists, otherwise to the
                            // displayRating computed at build time, which matches the hover-out
                            // rule.
                            int resetRating = TextureUsageService.Instance.GetUserRating(texture.Id);
                            for (int j = 0; j < starBlocks.Count; j++)
                            {
                                if (resetRating > 0)
                                {
                                    starBlocks[j].Foreground = j < resetRating
                                        ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B))
                                        : new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF));
                                }
                                else
                                {
                                    starBlocks[j].Foreground = j < displayRating
                                        ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B))
                                        : new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, 0x9C, 0xA3, 0xAF));
                                }
                            }

                            // After 3000 ms the label is reset to the invitation text; this runs
                            // off the UI thread, hence the Dispatcher call below.
                            _ = System.Threading.Tasks.Task.Delay(3000).ContinueWith(t =>
                            {
                                // Marshals the reset onto the page's UI thread.
                                Dispatcher.Invoke(() =>
                                {
                                    if (ratingStatusText is TextBlock tb)
                                    {
                                        tb.Text = "Avalie este material (1º uso detectado):";
                                        tb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondaryBrush");
                                        tb.FontWeight = System.Windows.FontWeights.SemiBold;
                                        // Sets the shared flag to true when no vote is stored for
                                        // this texture.
                                        canVote = TextureUsageService.Instance.GetUserRating(texture.Id) == 0;
                                    }
                                });
                            });
                        }
                    };
                }

                // List order matches on-screen order, which the index-based handlers rely on.
                starBlocks.Add(star);
                starsRow.Children.Add(star);
            }

            starsRow.Children.Add(ratingStatusText);
            stackPanel.Children.Add(starsRow);

            containerBorder.Child = stackPanel;
            return containerBorder;
        }

        /// <summary>
        /// Builds one label/value spec row: the label sits in a fixed column 140 device-independent
        /// units wide, and the value takes the rest.
        /// </summary>
        private Grid CreateSpecRow(string label, string value) // Método auxiliar para sub-rows de especificação técnica da família e material
        {
            var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(140) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var labelText = new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontSize = 10.5,
                FontWeight = System.Windows.FontWeights.SemiBold
            };
            labelText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondaryBrush");
            System.Windows.Controls.Grid.SetColumn(labelText, 0);
            grid.Children.Add(labelText);

            // The value trims with an ellipsis when it is wider than its column; TextBlock does
            // not wrap by default, so long values stay on one line.
            var valueText = new System.Windows.Controls.TextBlock
            {
                Text = value,
                FontSize = 10.5,
                FontWeight = System.Windows.FontWeights.Normal,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            valueText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimaryBrush");
            System.Windows.Controls.Grid.SetColumn(valueText, 1);
            grid.Children.Add(valueText);

            return grid;
        }

        /// <summary>
        /// Picks a vector icon by a case-insensitive substring match on the category. The tests run
        /// in order and the first match wins; a null or unmatched category gets the last geometry.
        /// </summary>
        private UIElement CreateVectorThumbnailFallback(string category, double size = 46) // Método de renderização vetorial limpa livre de Emojis para miniaturas profissionais
        {
            // Uniform stretch scales the path into a size×size box while keeping its aspect ratio;
            // size defaults to 46.
            var path = new System.Windows.Shapes.Path
            {
                Width = size,
                Height = size,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Fill is a resource reference, so the icon follows theme changes.
            path.SetResourceReference(System.Windows.Shapes.Path.FillProperty, "TextMutedBrush");

            // Matches a substring, not the whole value: "iluminação externa" matches "Ilumin"
            // ignoring case. A category containing both "Ilumin" and "Porta" takes this branch
            // because it is tested first.
            if (category != null && category.IndexOf("Ilumin", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Geometry.Parse builds a new geometry object on every call.
                path.Data = Geometry.Parse("M12,2A7,7 0 0,0 5,9C5,11.38 6.19,13.47 8,14.74V17A1,1 0 0,0 9,18H15A1,1 0 0,0 16,17V14.74C17.81,13.47 19,11.38 19,9A7,7 0 0,0 12,2M9,21A1,1 0 0,0 10,22H14A1,1 0 0,0 15,21V20H9V21Z");
            }
            else if (category != null && (category.IndexOf("Porta", StringComparison.OrdinalIgnoreCase) >= 0 || category.IndexOf("Janela", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // Reached when the category contains "Porta" or "Janela" in any case.
                path.Data = Geometry.Parse("M19,2H5A2,2 0 0,0 3,4V20A2,2 0 0,0 5,22H19A2,2 0 0,0 21,20V4A2,2 0 0,0 19,2M11,4V11H5V4H11M5,13H11V20H5V13M19,20H13V13H19V20M19,11H13V4H19V11Z");
            }
            else
            {
                // Default geometry for a null category or any other value.
                path.Data = Geometry.Parse("M20,10V7A2,2 0 0,0 18,5H6A2,2 0 0,0 4,7V10A2,2 0 0,0 2,12V17H3.33L4,20H6L5.33,17H18.67L18,20H20L20.67,17H22V12A2,2 0 0,0 20,10M6,7H18V10H6V7M20,15H4V12H20V15Z");
            }

            return path;
        }

        // Tratando clique/toque em inserção de Família
        private async Task HandleInsertFamilyAsync(BimFamily family, System.Windows.Controls.Button button)
        {
            // Content is captured before any change so every exit can restore it; a null Content
            // falls back to "Inserir →".
            var originalText = button.Content?.ToString() ?? "Inserir →";

            // VERIFICAÇÃO: Se a família já está carregada no Revit, insira diretamente sem downloads
            if (RevitBridge.Current != null && RevitBridge.Current.IsFamilyLoaded(family.Name, family.AssetCode))
            {
                // Fast path when the project already holds this family: no login check, no
                // authorisation and no download. The button stays locked while the family is
                // placed.
                button.IsEnabled = false;
                button.Content = "Posicionando...";
                try
                {
                    // This path has no catch. If placement throws, the usage mark and counter are
                    // skipped and the exception reaches the caller after finally restores the
                    // button.
                    await RevitBridge.Current.PlaceExistingFamilyAsync(family.Name, family.AssetCode);
                    // Marks usage only after placement returns, which opens voting in the rating
                    // card the next time that card is built.
                    FamilyUsageService.Instance.MarkFamilyAsUsed(family.AssetCode);
                    // Increments the in-memory counter only; a card that is already built keeps
                    // its old count.
                    family.DownloadsCount++;
                    AudioService.PlayNotificationChime(SoundNotificationCategory.PluginConnected);
                }
                finally
                {
                    button.Content = originalText;
                    button.IsEnabled = true;
                }
                // The return stops the download path below from running after a direct placement.
                return;
            }

            // Login is required only for the download path.
            if (!UserService.Instance.IsLoggedIn)
            {
                System.Windows.MessageBox.Show("Você precisa estar conectado à sua conta ALDADOR para baixar famílias.", "ALDADOR - Autenticação", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // The button stays disabled for the whole authorise, download and load sequence, so a
            // second click cannot start a parallel insert.
            button.IsEnabled = false;
            button.Content = "Autorizando...";

            try
            {
                // Version sent with the request comes from the bridge, or is 2023 when no bridge
                // is active.
                int revitYear = RevitBridge.Current?.RevitVersion ?? 2023;
                
                // 1. Solicitar autorização e distribuição assinada da família
                var distResp = await FamilyDistributionService.Instance.RequestDistributionAsync(
                    family.AssetCode, 
                    revitYear, 
                    "1.0.0"
                );

                // When authorisation fails, the user sees the service's ErrorMessage, or a generic
                // text when it is null.
                if (!distResp.Success)
                {
                    System.Windows.MessageBox.Show(distResp.ErrorMessage ?? "Erro ao autorizar download da família.", "ALDADOR - Autorização", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    button.Content = originalText;
                    button.IsEnabled = true;
                    return;
                }

                // 2. Baixar o arquivo master .rfa da nuvem
                button.Content = "Baixando...";
                string decryptedRfaPath;
                try
                {
                    // Download uses the master file URL and distribution id from the authorisation
                    // response. Its failure is caught separately so the dialog names the download
                    // step rather than the generic error below.
                    decryptedRfaPath = await FamilyDistributionService.Instance.DownloadMasterFileAsync(
                        distResp.MasterFileUrl, 
                        distResp.DistributionId,
                        family.Name,
                        null
                    );
                }
                catch (Exception downloadEx)
                {
                    // Shows the exception message plus a storage hint and returns; finally still
                    // runs afterwards.
                    System.Windows.MessageBox.Show($"Falha ao baixar o arquivo .RFA: {downloadEx.Message}\n\nCertifique-se de que o arquivo master foi carregado no bucket de armazenamento 'families' do Supabase.", "ALDADOR - Download", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    button.Content = originalText;
                    button.IsEnabled = true;
                    return;
                }

                // 3. Carregar no Revit via Bridge
                button.Content = "Carregando...";

                // Identity handed to the bridge. Every field is copied from the authorisation
                // response except DerivedHash, which is computed locally from the asset code and
                // distribution id.
                var identity = new AssetIdentity
                {
                    AssetCode = distResp.AssetCode,
                    AssetVersion = distResp.AssetVersion,
                    DistributionId = distResp.DistributionId,
                    IssuedAtUtc = distResp.IssuedAt,
                    MasterFingerprint = distResp.MasterFingerprint,
                    Signature = distResp.Signature,
                    DerivedHash = ForensicSignatureVerifier.ComputeDerivedHash(distResp.AssetCode, distResp.DistributionId)
                };

                // Bridge is read again after the download. When it is null, the downloaded file is
                // not loaded and only a message is shown.
                if (RevitBridge.Current != null)
                {
                    // Local file path, identity and family name go to the bridge together.
                    bool success = await RevitBridge.Current.LoadAndPlaceFamilyAsync(decryptedRfaPath, identity, family.Name);
                    // A false result shows nothing and leaves usage and the counter unchanged.
                    if (success)
                    {
                        // Same bookkeeping as the fast path, followed by a notification entry.
                        FamilyUsageService.Instance.MarkFamilyAsUsed(family.AssetCode);
                        family.DownloadsCount++;
                        AudioService.PlayNotificationChime(SoundNotificationCategory.PluginConnected);

                        // The notification is added only after a successful load.
                        NotificationService.Instance.AddNotification(new NotificationItem
                        {
                            Title = "Família Carregada no Projeto",
                            Message = $"{family.Name} foi inserida com sucesso com identidade forense registrada.",
                            Category = NotificationCategory.System
                        });
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("A ponte do Revit não está ativa. Abra o ALDADOR dentro do Autodesk Revit para carregar a família diretamente no projeto.", "ALDADOR", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any other exception from authorisation, identity building or loading ends up
                // here as an error dialog.
                System.Windows.MessageBox.Show($"Erro durante a inserção: {ex.Message}", "ALDADOR - Erro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit, including the early returns inside the try.
                button.Content = originalText;
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the progress bar, fetches materials with _currentSearchFilter, replaces the cache
        /// and redraws. Exceptions from this sequence are caught and not passed to the caller.
        /// </summary>
        public async Task LoadTexturesCatalogAsync() // Carrega as texturas do catálogo de forma assíncrona
        {
            // 1. EXIBIR BARRA DE PROGRESSO ENQUANTO CARREGA DADOS REMOTOS
            if (TexturesLoadingProgress != null)
            {
                // Null-guarded so a missing control reference does not stop the load.
                TexturesLoadingProgress.Visibility = Visibility.Visible;
            }

            try
            {
                // 2. CHAMADA ASSÍNCRONA AO SERVIÇO DE TEXTURAS
                var fetchedTextures = await TextureService.Instance.GetTexturesAsync(null, _currentSearchFilter);
                // A null result is stored as an empty list. If the fetch throws, this assignment
                // and the redraw below are skipped, so the previous _cachedTextures stays.
                _cachedTextures = fetchedTextures ?? new List<BimTexture>();

                // 3. Atualizar categorias dinâmicas da lista e renderizar o grid com os dados obtidos
                UpdateDynamicTextureCategoryChips();
                // Runs only after the cache has been replaced above.
                RenderTexturesGrid();
            }
            catch (Exception)
            {
            }
            finally
            {
                // 4. OCULTAR BARRA DE PROGRESSO APÓS CONCLUIR
                if (TexturesLoadingProgress != null)
                {
                    // Hidden in finally so the bar does not stay visible after a failed fetch.
                    TexturesLoadingProgress.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
