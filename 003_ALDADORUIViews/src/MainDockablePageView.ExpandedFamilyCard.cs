/*
 * Builds the expanded detail card for one catalogue family as a WPF element tree, created entirely
 * in code. It reads one BimFamily, the caller's Pro eligibility flag and the purchase state from
 * PurchasesService. It stacks, top to bottom: a header with badges and favourite/close controls, a
 * large preview, title and maker, the rating/usage box, the description, a spec table, and one
 * action area. The purchase state decides both the plan badge and which action buttons appear. The
 * only state shared with the rest of the page is _expandedAssetCode, which the close control
 * clears before asking the page to re-render the catalogue.
 */
using ALDADOR.Core.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ALDADOR.Core.Models;

using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using ALDADOR.UI.Services;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        /// <summary>
        /// Holds the asset code of the card currently shown expanded, with null meaning none. The
        /// close handler below sets it back to null before calling RenderFilteredCatalog, so that
        /// call sees the cleared value.
        /// </summary>
        private string _expandedAssetCode = null; // Código do ativo exibido no card expandido

        /// <summary>
        /// Returns a fully built, self-contained card; isEligibleForPro only changes the lock glyph
        /// on the PRO badge and whether the upsell buttons replace the insert button.
        /// </summary>
        private Border CreateExpandedFamilyCard(BimFamily family, bool isEligibleForPro)
        {
            // Tag carries the asset code, so code that walks the visual tree can tell which family
            // a card belongs to without keeping a separate map.
            var card = new Border
            {
                Tag = family.AssetCode,
                BorderThickness = new Thickness(1.8),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(4),
                Padding = new Thickness(16)
            };
            // SetResourceReference binds to the resource dynamically, so the card follows a theme
            // swap without being rebuilt; a direct SetValue would freeze the brush found at build
            // time.
            card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");

            var expandPanel = new StackPanel();

            // 1. Cabeçalho do expand: Breadcrumb + Fechar
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // The star column gives the badges all leftover width, and the Auto column keeps the
            // favourite and close controls at their natural size on the right.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A WrapPanel lets badges flow onto a second line when the card is narrow; the 4px
            // bottom margin on each badge spaces the wrapped rows.
            var expandLeft = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var catBreadcrumb = new TextBlock
            {
                Text = FormatCategoryBreadcrumb(family.Category, family.Subcategory),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 4)
            };
            catBreadcrumb.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            expandLeft.Children.Add(catBreadcrumb);

            // Badge Plano
            var planBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 6, 4)
            };
            var planBadgeTxt = new TextBlock { FontSize = 9.5, FontWeight = FontWeights.Bold };
            
            // Checked once and reused at the action area, so the badge and the buttons always
            // agree on purchase state.
            bool alreadyPurchasedExpanded = PurchasesService.Instance.IsPurchased(family.AssetCode);
            // Precedence is purchased, then Pro, then free. A Pro family that was bought shows
            // COMPRADA, not PRO, and a free family never shows the lock.
            if (alreadyPurchasedExpanded)
            {
                // Each badge uses one RGB triple at two alpha levels: 40 of 255 for a faint fill
                // and a higher alpha for the outline.
                planBadge.Background = new SolidColorBrush(Color.FromArgb(40, 225, 29, 72));
                planBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(120, 225, 29, 72));
                planBadgeTxt.Text = "COMPRADA";
                planBadgeTxt.Foreground = new SolidColorBrush(Color.FromRgb(244, 63, 94)); // Rose
            }
            else if (family.IsProOnly)
            {
                planBadge.Background = new SolidColorBrush(Color.FromArgb(40, 234, 179, 8));
                planBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(80, 234, 179, 8));
                // The lock glyph appears only when the user is not eligible; eligible users see
                // plain "PRO".
                planBadgeTxt.Text = isEligibleForPro ? "PRO" : "🔒 PRO";
                planBadgeTxt.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            }
            else
            {
                planBadge.Background = new SolidColorBrush(Color.FromArgb(40, 16, 185, 129));
                planBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(80, 16, 185, 129));
                planBadgeTxt.Text = "GRÁTIS";
                planBadgeTxt.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            }
            planBadge.Child = planBadgeTxt;
            expandLeft.Children.Add(planBadge);

            // Revit badge
            var revitBadge = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 4) };
            revitBadge.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            revitBadge.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            // RevitVersionMin is shown as a floor: a value N renders as "Revit N+".
            var revitBadgeTxt = new TextBlock { Text = $"Revit {family.RevitVersionMin}+", FontSize = 9.5, FontWeight = FontWeights.SemiBold };
            revitBadgeTxt.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            revitBadge.Child = revitBadgeTxt;
            expandLeft.Children.Add(revitBadge);

            // Size badge
            var sizeBadge = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 4) };
            sizeBadge.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            sizeBadge.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            // FormattedSize comes ready-made from the model and is shown as is, here and again in
            // the spec table.
            var sizeBadgeTxt = new TextBlock { Text = family.FormattedSize, FontSize = 9.5, FontWeight = FontWeights.SemiBold };
            sizeBadgeTxt.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            sizeBadge.Child = sizeBadgeTxt;
            expandLeft.Children.Add(sizeBadge);

            Grid.SetColumn(expandLeft, 0);
            headerGrid.Children.Add(expandLeft);

            var expandRight = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            // Favorite heart clonada
            var heartBtnExp = CreateFavoriteButton(family.AssetCode);
            heartBtnExp.Margin = new Thickness(0, 0, 8, 0);
            expandRight.Children.Add(heartBtnExp);

            // Botão fechar
            var closeButton = new Border { CornerRadius = new CornerRadius(14), Padding = new Thickness(8, 4, 8, 4), Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
            closeButton.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            closeButton.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            var closeButtonText = new TextBlock { Text = "✕ Fechar", FontSize = 11, FontWeight = FontWeights.SemiBold };
            closeButtonText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            closeButton.Child = closeButtonText;
            // A Border has no Click event, so MouseDown is used; any mouse button, not just the
            // left one, closes the card.
            closeButton.MouseDown += (s, e) =>
            {
                // Must be cleared before the re-render, because RenderFilteredCatalog runs
                // immediately after it on this same handler.
                _expandedAssetCode = null;
                RenderFilteredCatalog();
            };
            expandRight.Children.Add(closeButton);
            Grid.SetColumn(expandRight, 1);
            headerGrid.Children.Add(expandRight);

            expandPanel.Children.Add(headerGrid);

            // 2. Thumb Big (320px)
            var bigThumbBorder = new Border
            {
                Height = 320, // Aumentado para preenchimento quase total do card pai
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 2, 0, 12),
                BorderThickness = new Thickness(1),
                ClipToBounds = true
            };
            // ClipToBounds on the Border keeps the image inside the panel; CornerRadius alone does
            // not clip children.
            bigThumbBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            bigThumbBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            // With no URL the vector fallback is used at once, and no load is started.
            if (!string.IsNullOrEmpty(family.ThumbnailUrl))
            {
                // The Image is attached empty before the load starts, so the layout is final and
                // the bitmap only fills it in when it arrives.
                var img = new System.Windows.Controls.Image
                {
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4)
                };
                // HighQuality scaling softens the Uniform downscale of large previews, and Aliased
                // edge mode keeps the image edges sharp.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                System.Windows.Media.RenderOptions.SetEdgeMode(img, System.Windows.Media.EdgeMode.Aliased);
                bigThumbBorder.Child = img;

                // On success only the Source changes. On failure the whole child is swapped for
                // the vector placeholder, so a broken image never stays in the panel.
                ImageCacheService.Instance.LoadImageAsync(family.ThumbnailUrl,
                    onSuccess: (bitmap) => { img.Source = bitmap; },
                    onFailure: () => { bigThumbBorder.Child = CreateVectorThumbnailFallback(family.Category, 80); }
                );
            }
            else
            {
                // The fallback size 80 matches the one used in the failure callback, so both paths
                // look the same.
                bigThumbBorder.Child = CreateVectorThumbnailFallback(family.Category, 80);
            }
            expandPanel.Children.Add(bigThumbBorder);

            // 3. Título e Fabricante
            var expTitle = new TextBlock
            {
                Text = family.Name,
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, string.IsNullOrWhiteSpace(family.Manufacturer) ? 6 : 2)
            };
            expTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            expandPanel.Children.Add(expTitle);

            // A whitespace-only maker counts as absent, both here and in the spec table.
            if (!string.IsNullOrWhiteSpace(family.Manufacturer))
            {
                var expMan = new TextBlock
                {
                    Text = "Fabricante: " + family.Manufacturer,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                expMan.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                expandPanel.Children.Add(expMan);
            }

            // 4. Rating e Usage details bloco expandido (VISUAL PREMIUM ANALÍTICO)
            _ = FamilyUsageService.Instance.RecordAssetViewAsync(family.AssetCode);
            expandPanel.Children.Add(CreateExpandedRatingAndUsageBox(family));

            // 5. Descrição detalhada completa
            var expDesc = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(family.Description) ? "Família paramétrica oficial ALDADOR de alta qualidade, desenvolvida e certificada conforme as boas práticas BIM para aceleração direta no Autodesk Revit." : family.Description,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            expDesc.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            expandPanel.Children.Add(expDesc);

            // 6. Grid de Especificações Técnicas
            var specsBox = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 14) };
            specsBox.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            specsBox.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            var specsStack = new StackPanel();
            specsStack.Children.Add(CreateSpecRow("Código do Ativo", family.AssetCode));
            // The maker row uses IsNullOrWhiteSpace, while the subcategory row uses IsNullOrEmpty,
            // so a subcategory of only spaces still gets a row.
            if (!string.IsNullOrWhiteSpace(family.Manufacturer)) specsStack.Children.Add(CreateSpecRow("Fabricante", family.Manufacturer));
            specsStack.Children.Add(CreateSpecRow("Categoria BIM", family.Category));
            if (!string.IsNullOrEmpty(family.Subcategory)) specsStack.Children.Add(CreateSpecRow("Subcategoria", family.Subcategory));
            specsStack.Children.Add(CreateSpecRow("Compatibilidade", $"Autodesk Revit {family.RevitVersionMin} ou superior"));
            specsStack.Children.Add(CreateSpecRow("Tamanho do Arquivo", family.FormattedSize));
            specsStack.Children.Add(CreateSpecRow("Inserções no Revit", $"{family.DownloadsCount} inserções"));
            // The count picks the wording. At 0 the row reads "Sem avaliações ainda"; at 1 the
            // noun is singular. For example, an average of 4.26 with 3 ratings shows "★ 4.3 (3
            // avaliações)", with a culture-dependent decimal separator.
            specsStack.Children.Add(CreateSpecRow("Avaliação", family.RatingCount > 0 ? $"★ {family.RatingAvg:0.0} ({family.RatingCount} {(family.RatingCount == 1 ? "avaliação" : "avaliações")})" : "Sem avaliações ainda"));

            specsBox.Child = specsStack;
            expandPanel.Children.Add(specsBox);

            // 7. Botões de ação final
            if (family.IsProOnly && !isEligibleForPro && !alreadyPurchasedExpanded)
            {
                var upsellPanel = new StackPanel();

                // A price of zero or less hides the one-off purchase button, leaving only the
                // subscription offer.
                if (family.UnitPrice > 0)
                {
                    var btnSinglePurchase = new Button
                    {
                        Height = 40,
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Margin = new Thickness(0, 0, 0, 8)
                    };
                    // The custom template holds only a Border and a TextBlock with no
                    // ContentPresenter, so the label lives in the template, not in Button.Content.
                    // The default hover and pressed visuals are gone with the default template.
                    var templSinglePurchase = new ControlTemplate(typeof(Button));
                    var borderFactorySinglePurchase = new FrameworkElementFactory(typeof(Border));
                    borderFactorySinglePurchase.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                    borderFactorySinglePurchase.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
                    var txtFactorySinglePurchase = new FrameworkElementFactory(typeof(TextBlock));
                    // N2 gives two decimals using the current culture. For example, 49.9 shows as
                    // 49.90 with that culture's separator.
                    txtFactorySinglePurchase.SetValue(TextBlock.TextProperty, $"💳 Comprar Família por R$ {family.UnitPrice:N2} (Acesso Imediato)");
                    txtFactorySinglePurchase.SetValue(TextBlock.ForegroundProperty, Brushes.White);
                    txtFactorySinglePurchase.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                    txtFactorySinglePurchase.SetValue(TextBlock.FontSizeProperty, 12.0);
                    txtFactorySinglePurchase.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                    txtFactorySinglePurchase.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
                    borderFactorySinglePurchase.AppendChild(txtFactorySinglePurchase);
                    templSinglePurchase.VisualTree = borderFactorySinglePurchase;
                    btnSinglePurchase.Template = templSinglePurchase;
                    
                    btnSinglePurchase.Click += (s, e) =>
                    {
                        // The family is passed along with its name and price. ShowDialog blocks
                        // this handler until the checkout window closes.
                        var checkoutWin = new CheckoutWindow(family.Name, family.UnitPrice, family);
                        checkoutWin.ShowDialog();
                    };
                    upsellPanel.Children.Add(btnSinglePurchase);
                }

                var btnSubscribePro = new Button
                {
                    Height = 36,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0, 0, 0, 6)
                };

                var templateSubscribePro = new ControlTemplate(typeof(Button));
                var borderFactorySubscribePro = new FrameworkElementFactory(typeof(Border));
                // This button uses the light accent fill with an accent outline and accent text,
                // which sets it apart from the filled purchase button above it.
                borderFactorySubscribePro.SetResourceReference(Border.BackgroundProperty, "AccentLightBrush");
                borderFactorySubscribePro.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                borderFactorySubscribePro.SetValue(Border.BorderThicknessProperty, new Thickness(1.2));
                borderFactorySubscribePro.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
                var txtFactorySubscribePro = new FrameworkElementFactory(typeof(TextBlock));
                txtFactorySubscribePro.SetValue(TextBlock.TextProperty, "⭐ Assinar Plano Pro (Acesso Ilimitado a Todo o Catálogo)");
                txtFactorySubscribePro.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                txtFactorySubscribePro.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                txtFactorySubscribePro.SetValue(TextBlock.FontSizeProperty, 11.5);
                txtFactorySubscribePro.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                txtFactorySubscribePro.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
                borderFactorySubscribePro.AppendChild(txtFactorySubscribePro);
                templateSubscribePro.VisualTree = borderFactorySubscribePro;

                btnSubscribePro.Template = templateSubscribePro;
                btnSubscribePro.Click += (s, e) => 
                {
                    // ShowOrActivate is called on every click, so repeated clicks go through that
                    // method each time and do not construct a window here.
                    SubscriptionPlansWindow.ShowOrActivate();
                };
                upsellPanel.Children.Add(btnSubscribePro);
                expandPanel.Children.Add(upsellPanel);
            }
            else
            {
                // Reached for free families, Pro families when the user is eligible, and families
                // already bought.
                var btnInsert = new Button
                {
                    Height = 40,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0, 0, 0, 6)
                };

                var template = new ControlTemplate(typeof(Button));
                var borderFactory = new FrameworkElementFactory(typeof(Border));
                borderFactory.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
                var txtFactory = new FrameworkElementFactory(typeof(TextBlock));
                txtFactory.SetValue(TextBlock.TextProperty, "Inserir no Projeto →");
                txtFactory.SetValue(TextBlock.ForegroundProperty, Brushes.White);
                txtFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                txtFactory.SetValue(TextBlock.FontSizeProperty, 12.5);
                txtFactory.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                txtFactory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
                borderFactory.AppendChild(txtFactory);
                template.VisualTree = borderFactory;

                btnInsert.Template = template;
                // The async lambda awaits the insert routine. The button itself is passed along,
                // so that routine has access to the control that started the insert.
                btnInsert.Click += async (s, e) => await HandleInsertFamilyAsync(family, btnInsert);
                expandPanel.Children.Add(btnInsert);
            }

            // The card is complete only at this point. All children are attached to expandPanel
            // before it becomes the Border's single child.
            card.Child = expandPanel;
            return card;
        }
    }
}
