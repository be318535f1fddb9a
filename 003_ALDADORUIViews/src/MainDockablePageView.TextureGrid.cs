using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ALDADOR.Core.Models;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        /// <summary>
        /// Every chip's Tag is the value the shared click handler stores as the selection, so each
        /// Tag must match a string that RenderTexturesGrid compares against. The four resources are
        /// looked up once per rebuild, and FindResource throws if a key is missing.
        /// </summary>
        private void UpdateDynamicTextureCategoryChips()
        {
            if (TextureCategoriesContainer == null) return;
            // Old chips are discarded together with their handlers, so each rebuild attaches the
            // handler exactly once to each new chip.
            TextureCategoriesContainer.Children.Clear();

            var activeChipStyle = (Style)FindResource("FilterChipActiveStyle");
            var inactiveChipStyle = (Style)FindResource("FilterChipInactiveStyle");
            var accentBrush = (Brush)FindResource("AccentBrush");
            var secondaryBrush = (Brush)FindResource("TextSecondaryBrush");

            // 1. "Todos" chip
            bool isTodos = string.Equals(_selectedTextureCategory, "Todos", StringComparison.OrdinalIgnoreCase);
            // The chip's look is decided once here from isTodos; later selections restyle it in
            // the click handler rather than through a rebuild.
            var todosChip = new Border
            {
                Tag = "Todos",
                Style = isTodos ? activeChipStyle : inactiveChipStyle,
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "Todos",
                    Foreground = isTodos ? accentBrush : secondaryBrush,
                    FontWeight = isTodos ? FontWeights.Bold : FontWeights.SemiBold,
                    FontSize = 11.5
                }
            };
            // All chips share one handler, which tells them apart only by Tag.
            todosChip.MouseDown += TextureCategoryChip_MouseDown;
            TextureCategoriesContainer.Children.Add(todosChip);

            // 2. "Favoritos" chip with heart icon
            bool isFavoritos = string.Equals(_selectedTextureCategory, "Favoritos", StringComparison.OrdinalIgnoreCase);
            // This is the only fixed chip whose child is a StackPanel holding a Path and a
            // TextBlock, which is why the click handler needs a separate StackPanel branch to
            // restyle it.
            var favoritosChip = new Border
            {
                Tag = "Favoritos",
                Style = isFavoritos ? activeChipStyle : inactiveChipStyle,
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new System.Windows.Shapes.Path
                        {
                            Data = Geometry.Parse(HeartGeometry),
                            Width = 11, Height = 11,
                            Stretch = Stretch.Uniform,
                            Fill = isFavoritos ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)) : secondaryBrush,
                            Margin = new Thickness(0, 0, 4, 0),
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = "Favoritos",
                            Foreground = isFavoritos ? accentBrush : secondaryBrush,
                            FontWeight = isFavoritos ? FontWeights.Bold : FontWeights.SemiBold,
                            FontSize = 11.5,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                }
            };
            favoritosChip.MouseDown += TextureCategoryChip_MouseDown;
            TextureCategoriesContainer.Children.Add(favoritosChip);

            // 3. "⚡ PRO" chip
            bool isPro = string.Equals(_selectedTextureCategory, "PRO", StringComparison.OrdinalIgnoreCase);
            // The Tag is "PRO" while the visible text carries the symbol; selection uses the Tag,
            // and RenderTexturesGrid accepts both spellings.
            var proChip = new Border
            {
                Tag = "PRO",
                Style = isPro ? activeChipStyle : inactiveChipStyle,
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "⚡ PRO",
                    Foreground = isPro ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)) : secondaryBrush,
                    FontWeight = isPro ? FontWeights.Bold : FontWeights.SemiBold,
                    FontSize = 11.5
                }
            };
            proChip.MouseDown += TextureCategoryChip_MouseDown;
            TextureCategoriesContainer.Children.Add(proChip);

            // 4. "GRÁTIS" chip
            bool isFree = string.Equals(_selectedTextureCategory, "GRÁTIS", StringComparison.OrdinalIgnoreCase);
            // This Tag must match the "GRÁTIS" branch in RenderTexturesGrid, which also accepts
            // "FREE".
            var freeChip = new Border
            {
                Tag = "GRÁTIS",
                Style = isFree ? activeChipStyle : inactiveChipStyle,
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "GRÁTIS",
                    Foreground = isFree ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)) : secondaryBrush,
                    FontWeight = isFree ? FontWeights.Bold : FontWeights.SemiBold,
                    FontSize = 11.5
                }
            };
            freeChip.MouseDown += TextureCategoryChip_MouseDown;
            TextureCategoriesContainer.Children.Add(freeChip);

            // 5. Dynamic categories from cached textures
            var categories = _cachedTextures
                .Select(t => t.Category)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c)
                .ToList();

            if (!isTodos && !isFavoritos && !isPro && !isFree && !categories.Any(c => string.Equals(c, _selectedTextureCategory, StringComparison.OrdinalIgnoreCase)))
            {
                _selectedTextureCategory = "Todos";
                todosChip.Style = activeChipStyle;
                if (todosChip.Child is TextBlock tb)
                {
                    tb.Foreground = accentBrush;
                    tb.FontWeight = FontWeights.Bold;
                }
            }

            // Dynamic chips follow the fixed ones in sorted order. Because every Tag comparison
            // ignores case, a category named like a fixed tag is handled by the fixed branch in
            // RenderTexturesGrid.
            foreach (var category in categories)
            {
                bool isSelected = string.Equals(_selectedTextureCategory, category, StringComparison.OrdinalIgnoreCase);
                var chip = new Border
                {
                    Tag = category,
                    Style = isSelected ? activeChipStyle : inactiveChipStyle,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = category,
                        Foreground = isSelected ? accentBrush : secondaryBrush,
                        FontWeight = isSelected ? FontWeights.Bold : FontWeights.SemiBold,
                        FontSize = 11.5
                    }
                };
                chip.MouseDown += TextureCategoryChip_MouseDown;
                TextureCategoriesContainer.Children.Add(chip);
            }
        }

        private void TextureCategoryChip_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is Border chip)
            {
                _selectedTextureCategory = chip.Tag?.ToString() ?? "Todos";

                // Show/hide sub-filter chips
                if (TextureFavoritesSubFilterContainer != null)
                {
                    // The sub-filter row is visible only while Favoritos is selected and collapses
                    // for any other chip.
                    TextureFavoritesSubFilterContainer.Visibility = string.Equals(_selectedTextureCategory, "Favoritos", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
                }

                // Update chip UI styling values
                if (TextureCategoriesContainer != null)
                {
                    var activeStyle = (Style)FindResource("FilterChipActiveStyle");
                    var inactiveStyle = (Style)FindResource("FilterChipInactiveStyle");
                    var accent = (Brush)FindResource("AccentBrush");
                    var secondary = (Brush)FindResource("TextSecondaryBrush");

                    foreach (var child in TextureCategoriesContainer.Children)
                    {
                        if (child is Border chipBorder)
                        {
                            // Each chip's state depends only on whether its Tag equals the new
                            // selection, ignoring case, so every chip whose Tag matches becomes
                            // active.
                            bool isSel = string.Equals(chipBorder.Tag?.ToString(), _selectedTextureCategory, StringComparison.OrdinalIgnoreCase);
                            chipBorder.Style = isSel ? activeStyle : inactiveStyle;

                            if (chipBorder.Child is TextBlock tb)
                            {
                                tb.Foreground = isSel ? accent : secondary;
                                tb.FontWeight = isSel ? FontWeights.Bold : FontWeights.SemiBold;
                            }
                            else if (chipBorder.Child is StackPanel sp)
                            {
                                // This branch covers the Favoritos chip: the Path gets the fixed
                                // active fill and the TextBlock gets the accent brush and bold
                                // weight.
                                foreach (var item in sp.Children)
                                {
                                    if (item is System.Windows.Shapes.Path heartPath)
                                    {
                                        heartPath.Fill = isSel ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)) : secondary;
                                    }
                                    else if (item is TextBlock chipLabel)
                                    {
                                        chipLabel.Foreground = isSel ? accent : secondary;
                                        chipLabel.FontWeight = isSel ? FontWeights.Bold : FontWeights.SemiBold;
                                    }
                                }
                            }
                        }
                    }
                }

                // The grid is re-rendered only after the chips are restyled, so both reflect the
                // same selection.
                RenderTexturesGrid();
            }
        }

        /// <summary>
        /// A null Tag falls back to "FavAll". The comparisons below are ordinal and case-sensitive,
        /// so the sub-chip Tags must be spelled "FavAll", "FavFree" and "FavPro" exactly for a chip
        /// to highlight. Any other Tag leaves all three inactive, and RenderTexturesGrid then
        /// applies no free or paid narrowing to favorites.
        /// </summary>
        private void OnTextureFavSubFilterClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is Border chip)
            {
                _selectedTextureFavSubFilter = chip.Tag?.ToString() ?? "FavAll";

                var activeStyle = (Style)FindResource("FilterChipActiveStyle");
                var inactiveStyle = (Style)FindResource("FilterChipInactiveStyle");
                var accent = (Brush)FindResource("AccentBrush");
                var secondary = (Brush)FindResource("TextSecondaryBrush");

                // All
                if (SubChipFavAll != null && TxtSubChipFavAll != null)
                {
                    bool allActive = _selectedTextureFavSubFilter == "FavAll";
                    SubChipFavAll.Style = allActive ? activeStyle : inactiveStyle;
                    TxtSubChipFavAll.Foreground = allActive ? accent : secondary;
                    TxtSubChipFavAll.FontWeight = allActive ? FontWeights.Bold : FontWeights.SemiBold;
                }

                // Grátis
                if (SubChipFavFree != null && TxtSubChipFavFree != null)
                {
                    bool freeActive = _selectedTextureFavSubFilter == "FavFree";
                    SubChipFavFree.Style = freeActive ? activeStyle : inactiveStyle;
                    TxtSubChipFavFree.Foreground = freeActive ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)) : secondary;
                    TxtSubChipFavFree.FontWeight = freeActive ? FontWeights.Bold : FontWeights.SemiBold;
                }

                // PRO
                if (SubChipFavPro != null && TxtSubChipFavPro != null)
                {
                    bool proActive = _selectedTextureFavSubFilter == "FavPro";
                    SubChipFavPro.Style = proActive ? activeStyle : inactiveStyle;
                    TxtSubChipFavPro.Foreground = proActive ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)) : secondary;
                    TxtSubChipFavPro.FontWeight = proActive ? FontWeights.Bold : FontWeights.SemiBold;
                }

                // The re-render applies the new sub-filter at once. It only changes the result
                // while Favoritos is the selected category.
                RenderTexturesGrid();
            }
        }

        /// <summary>
        /// Clears the grid and rebuilds it from _cachedTextures filtered by the current selection.
        /// An empty result shows the notice and leaves the grid empty; otherwise one card is added
        /// per texture in cache order.
        /// </summary>
        private void RenderTexturesGrid()
        {
            if (TexturesGridContainer == null) return;
            TexturesGridContainer.Children.Clear();

            // The query is deferred: the filters below are chained and run only once, at ToList.
            var query = _cachedTextures.AsEnumerable();

            // Apply Chip category filter
            if (!string.IsNullOrWhiteSpace(_selectedTextureCategory) && !_selectedTextureCategory.Equals("Todos", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(_selectedTextureCategory, "Favoritos", StringComparison.OrdinalIgnoreCase))
                {
                    // The favorite check calls FavoritesService once per texture when the query is
                    // enumerated, not when this line runs.
                    query = query.Where(t => ALDADOR.Core.Services.FavoritesService.Instance.IsMaterialFavorite(t.Id));

                    if (string.Equals(_selectedTextureFavSubFilter, "FavFree", StringComparison.OrdinalIgnoreCase))
                    {
                        // A texture counts as free if IsFree is set or PlanTier equals "free" in
                        // any case, so IsFree false with PlanTier "FREE" still passes.
                        query = query.Where(t => t.IsFree || string.Equals(t.PlanTier, "free", StringComparison.OrdinalIgnoreCase));
                    }
                    else if (string.Equals(_selectedTextureFavSubFilter, "FavPro", StringComparison.OrdinalIgnoreCase))
                    {
                        query = query.Where(t => t.IsPro || string.Equals(t.PlanTier, "pro", StringComparison.OrdinalIgnoreCase));
                    }
                }
                else if (string.Equals(_selectedTextureCategory, "PRO", StringComparison.OrdinalIgnoreCase) || 
                         string.Equals(_selectedTextureCategory, "⚡ PRO", StringComparison.OrdinalIgnoreCase))
                {
                    // This uses the same paid test as the favorites sub-filter. A texture that
                    // passes both the paid and the free test appears under both chips.
                    query = query.Where(t => t.IsPro || string.Equals(t.PlanTier, "pro", StringComparison.OrdinalIgnoreCase));
                }
                else if (string.Equals(_selectedTextureCategory, "GRÁTIS", StringComparison.OrdinalIgnoreCase) || 
                         string.Equals(_selectedTextureCategory, "FREE", StringComparison.OrdinalIgnoreCase))
                {
                    query = query.Where(t => t.IsFree || string.Equals(t.PlanTier, "free", StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // Any other selection is treated as a category name and matched against
                    // Category ignoring case.
                    query = query.Where(t => string.Equals(t.Category, _selectedTextureCategory, StringComparison.OrdinalIgnoreCase));
                }
            }

            var filteredList = query.ToList();

            // The grid was cleared above, so returning here leaves it empty with only the notice
            // visible. The user lookup and card building are skipped.
            if (filteredList.Count == 0)
            {
                // Show empty state
                if (TexturesEmptyState != null)
                {
                    TexturesEmptyState.Visibility = Visibility.Visible;
                }
                return;
            }

            // Hide empty state
            if (TexturesEmptyState != null)
            {
                TexturesEmptyState.Visibility = Visibility.Collapsed;
            }

            // With no current user, isPro is false. The same flag is passed to every card in this
            // render.
            var isPro = ALDADOR.Core.Services.UserService.Instance.CurrentUser?.IsEligibleForPro ?? false;

            foreach (var texture in filteredList)
            {
                // Only the texture whose Id equals _expandedTextureId gets the expanded card. If
                // that texture is filtered out, no card is shown expanded.
                if (texture.Id == _expandedTextureId)
                {
                    var expandedCard = CreateExpandedTextureCard(texture, isPro);
                    TexturesGridContainer.Children.Add(expandedCard);
                }
                else
                {
                    var card = CreateTextureCard(texture, isPro);
                    TexturesGridContainer.Children.Add(card);
                }
            }
        }
    }
}
