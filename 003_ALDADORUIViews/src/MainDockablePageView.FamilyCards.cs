/*
 * Draws the family grid and joins the per-card helpers the other partial files call. The grid is
 * rebuilt from a list: the expanded card for _expandedAssetCode, the compact card for every other
 * family, or an empty-state notice, and AdjustCardSizes then spreads the cards over as many
 * columns as the width allows (the expanded card takes a whole row). The heart buttons of family
 * and texture cards are wired through FavoriteHeartHandler / MaterialFavoriteHeartHandler. The
 * category filter popup lists the catalog's categories and sub-categories as toggles over
 * _selectedCategories, shows the count on the filter button and re-renders the catalog.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        /// <summary>
        /// Smallest width of a compact card including its 4 px margin on each side.
        /// </summary>
        private const double MinFamilyCardWidth = 170;

        private const string HeartGeometry = "M12,21.35L10.55,20.03C5.4,15.36 2,12.27 2,8.5C2,5.41 4.42,3 7.5,3C9.24,3 10.91,3.81 12,5.08C13.09,3.81 14.76,3 16.5,3C19.58,3 22,5.41 22,8.5C22,12.27 18.6,15.36 13.45,20.03L12,21.35Z";

        private void RenderDynamicFamilyCards(List<BimFamily> families)
        {
            if (FamiliesGridContainer == null) return;
            // Returns silently when the grid element is missing, so nothing is cleared or added.
            FamiliesGridContainer.Children.Clear();

            // A null list and an empty list both end here, and the notice quotes the search text
            // only when _currentSearchFilter has non-blank content.
            if (families == null || families.Count == 0)
            {
                var empty = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(_currentSearchFilter)
                        ? "Nenhuma família encontrada para este filtro."
                        : "Nenhuma família encontrada para \"" + _currentSearchFilter + "\".",
                    FontSize = 12,
                    Margin = new Thickness(16, 40, 16, 16),
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                // A resource reference rather than a fixed brush, so the text colour follows later
                // changes to the TextSecondaryBrush resource.
                empty.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                FamiliesGridContainer.Children.Add(empty);
                // Returning here skips AdjustCardSizes, which would leave the notice alone anyway
                // because it sizes only Border children.
                return;
            }

            // Read once per render and handed to every card; with no current user it counts as
            // false.
            bool isEligibleForPro = UserService.Instance.CurrentUser?.IsEligibleForPro ?? false;
            foreach (var family in families)
            {
                FamiliesGridContainer.Children.Add(CreateDynamicFamilyCard(family, isEligibleForPro));
            }

            // ActualWidth stays 0 until layout has run, so on a first render the cards keep their
            // own widths until AdjustCardSizes is called with a real width.
            if (FamiliesGridContainer.ActualWidth > 50)
            {
                AdjustCardSizes(FamiliesGridContainer.ActualWidth);
            }
        }

        private FrameworkElement CreateDynamicFamilyCard(BimFamily family, bool isEligibleForPro)
        {
            // A family without an AssetCode never matches, even when _expandedAssetCode is also
            // null, so it always gets the compact card; every family whose code equals
            // _expandedAssetCode is expanded.
            return family.AssetCode != null && family.AssetCode == _expandedAssetCode
                ? CreateExpandedFamilyCard(family, isEligibleForPro)
                : CreateCompactFamilyCard(family, isEligibleForPro);
        }

        /// <summary>
        /// For example 600 px gives three columns of 200 px (192 px cards plus margins).
        /// </summary>
        private void AdjustCardSizes(double availableWidth)
        {
            if (FamiliesGridContainer == null || availableWidth <= 0) return;

            // Traced: 600 / 170 = 3.52 gives 3 columns, and Floor(599 / 3) = 199 px per cell, so a
            // card with 4 px margins on each side is 191 px wide; any width under 170 still yields
            // one column through Math.Max.
            int columns = Math.Max(1, (int)(availableWidth / MinFamilyCardWidth));
            // One pixel is kept back so rounding never pushes the last card onto the next row.
            double cellWidth = Math.Floor((availableWidth - 1) / columns);

            foreach (var child in FamiliesGridContainer.Children)
            {
                // Only Border children are resized; any other element in the grid keeps its size.
                if (child is not Border card) continue;
                double margins = card.Margin.Left + card.Margin.Right;
                // The card's Tag must hold its asset code as a string for the expanded card to be
                // recognised here.
                bool isExpanded = _expandedAssetCode != null && card.Tag as string == _expandedAssetCode;
                // The expanded card takes the whole width less the reserved pixel; Math.Max keeps
                // the width from going negative when the margins exceed the cell, since WPF
                // rejects a negative Width.
                card.Width = Math.Max(0, (isExpanded ? Math.Floor(availableWidth - 1) : cellWidth) - margins);
            }
        }

        private Border CreateFavoriteButton(string assetCode)
        {
            // The handler keeps references to the border, the heart and the asset code, and stays
            // alive through the MouseDown subscription made below.
            var (favBorder, heartPath) = CreateHeartButton();
            var handler = new FavoriteHeartHandler { heartPath = heartPath, favBorder = favBorder, assetCode = assetCode, page = this };
            // The current favourite state is drawn before the click handler is attached, so the
            // heart is right from the first paint.
            handler.ApplyFavoriteState(FavoritesService.Instance.IsFavorite(assetCode));
            favBorder.MouseDown += handler.FavoriteBtn_Click;
            return favBorder;
        }

        private Border CreateMaterialFavoriteButton(string textureId)
        {
            var (favBorder, heartPath) = CreateHeartButton();
            // Same wiring as the family button, but keyed by texture id and checked against the
            // material favourites.
            var handler = new MaterialFavoriteHeartHandler { heartPath = heartPath, favBorder = favBorder, materialId = textureId, page = this };
            handler.ApplyFavoriteState(FavoritesService.Instance.IsMaterialFavorite(textureId));
            favBorder.MouseDown += handler.TextureFavoriteBtn_Click;
            return favBorder;
        }

        /// <summary>
        /// A round, half-dark button so the white outline of the heart shows on any picture.
        /// </summary>
        private static (Border, System.Windows.Shapes.Path) CreateHeartButton()
        {
            // Each call parses the path data into a new Geometry, and Stretch.Uniform scales it
            // into the 14 × 14 box without distortion.
            var heartPath = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(HeartGeometry),
                Stretch = Stretch.Uniform,
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A 28 px square with corner radius 14 renders as a circle; alpha 0x66 is about 40 %
            // opaque black.
            var favBorder = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)),
                Cursor = Cursors.Hand,
                Child = heartPath
            };
            return (favBorder, heartPath);
        }

        private void AddBadge(string label, string hexColor)
        {
            // A new TextureDetailHandler is made for each badge and only borrows _mapBadgesPanel,
            // so that panel must already be set.
            new TextureDetailHandler { page = this, mapBadgesPanel = _mapBadgesPanel }.AddMapBadge(label, hexColor);
        }

        // --- Category filter popup ---

        private async void BtnFilterPopup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the click handled so the MouseDown does not bubble on to parent elements.
            e.Handled = true;
            // A second click on the filter button closes the open popup instead of reloading it.
            if (PopupAdvancedFilters.IsOpen)
            {
                PopupAdvancedFilters.IsOpen = false;
                return;
            }

            PopupAdvancedFilters.PlacementTarget = BtnFilterPopup;
            // In Custom mode WPF asks the popup's CustomPopupPlacementCallback for candidate
            // positions.
            PopupAdvancedFilters.Placement = PlacementMode.Custom;
            PanelPopupCategoryList.Children.Clear();
            // The loading note is visible while the categories are fetched below.
            PanelPopupCategoryList.Children.Add(CreatePopupNote("Carregando categorias..."));
            UpdateCategoryFilterSummary();
            PopupAdvancedFilters.IsOpen = true;

            // Awaited from a UI event, so the code after this line continues on the UI thread and
            // can touch the panels.
            var rows = await FamilyDistributionService.Instance.GetDistinctCategoriesAsync();
            // Category → its sub-categories, both in alphabetical order and without repeats.
            var tree = rows
                .GroupBy(r => r.category, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => (Category: g.Key, Subcategories: g
                    .Select(r => r.subcategory)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()))
                .ToList();

            // Removes the loading note before the real list or the empty notice goes in.
            PanelPopupCategoryList.Children.Clear();
            if (tree.Count == 0)
            {
                PanelPopupCategoryList.Children.Add(CreatePopupNote("Nenhuma categoria disponível."));
                return;
            }

            // Categories and sub-categories feed one name set with no marker of level, so a
            // sub-category spelled like a category toggles the same entry.
            foreach (var (category, subcategories) in tree)
            {
                PanelPopupCategoryList.Children.Add(CreateCategoryToggle(category, 0, FontWeights.SemiBold));
                foreach (var sub in subcategories)
                {
                    PanelPopupCategoryList.Children.Add(CreateCategoryToggle(sub, 18, FontWeights.Normal));
                }
            }
        }

        private void BtnCloseFilterPopup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PopupAdvancedFilters.IsOpen = false;
        }

        private void BtnClearCategoryFilters_Click(object sender, RoutedEventArgs e)
        {
            // The set is cleared first, so the Unchecked events raised below find nothing to
            // remove and the catalog re-renders only once, at the end.
            _selectedCategories.Clear();
            foreach (var toggle in PanelPopupCategoryList.Children.OfType<CheckBox>())
            {
                toggle.IsChecked = false;
            }
            UpdateCategoryFilterSummary();
            RenderFilteredCatalog();
        }

        /// <summary>
        /// Below the filter button, left-aligned; WPF takes the first placement that fits on the
        /// screen, so the popup flips above and/or to the left near the screen edges.
        /// </summary>
        private CustomPopupPlacement[] PlaceFilterPopup(Size popupSize, Size targetSize, Point offset)
        {
            const double gap = 4;
            // Traced: a 30 px high target gives below = 34; a 200 px high popup gives above =
            // -204; a 100 px wide target and a 260 px wide popup give right = -160, lining up the
            // right edges.
            double below = targetSize.Height + gap + offset.Y;
            double above = -popupSize.Height - gap + offset.Y;
            double left = offset.X;
            double right = targetSize.Width - popupSize.Width + offset.X;
            return new[]
            {
                new CustomPopupPlacement(new Point(left, below), PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(right, below), PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(left, above), PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(right, above), PopupPrimaryAxis.Horizontal)
            };
        }

        private CheckBox CreateCategoryToggle(string name, double indent, FontWeight weight)
        {
            var toggle = new CheckBox
            {
                Content = name,
                IsChecked = _selectedCategories.Contains(name),
                FontSize = 12,
                FontWeight = weight,
                Margin = new Thickness(indent, 3, 0, 3),
                Cursor = Cursors.Hand
            };
            toggle.SetResourceReference(CheckBox.ForegroundProperty, "TextPrimaryBrush");
            toggle.Checked += (s, e) => ToggleCategoryFilter(name, true);
            toggle.Unchecked += (s, e) => ToggleCategoryFilter(name, false);
            return toggle;
        }

        private void ToggleCategoryFilter(string name, bool selected)
        {
            // Add and Remove report whether the set really changed; an unchanged call returns
            // early without rendering.
            bool changed = selected ? _selectedCategories.Add(name) : _selectedCategories.Remove(name);
            if (!changed) return;
            UpdateCategoryFilterSummary();
            RenderFilteredCatalog();
        }

        private TextBlock CreatePopupNote(string text)
        {
            var note = new TextBlock { Text = text, FontSize = 11.5, Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap };
            note.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            return note;
        }

        /// <summary>
        /// Count badge on the filter button, its label colour and the summary line in the popup.
        /// </summary>
        private void UpdateCategoryFilterSummary()
        {
            // Every named element is null-checked, so this can run before all parts of the page
            // exist.
            int count = _selectedCategories.Count;
            if (BadgeActiveFiltersCount != null)
                BadgeActiveFiltersCount.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (TxtActiveFiltersCount != null)
                TxtActiveFiltersCount.Text = count.ToString();
            TxtFilterPopup?.SetResourceReference(TextBlock.ForegroundProperty, count > 0 ? "AccentBrush" : "TextSecondaryBrush");
            if (TxtFiltersSummaryNotice != null)
            {
                // Traced: with Portas and Janelas selected, the line reads 2 filtros ativos:
                // Janelas, Portas.
                TxtFiltersSummaryNotice.Text = count == 0
                    ? "Nenhum filtro de categoria ativo."
                    : $"{count} {(count == 1 ? "filtro ativo" : "filtros ativos")}: {string.Join(", ", _selectedCategories.OrderBy(c => c))}";
            }
        }
    }
}
