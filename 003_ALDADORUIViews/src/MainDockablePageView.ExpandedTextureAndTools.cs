/*
 * Builds the expanded texture card and runs the texture-apply and tab-colour settings flows for
 * this page. The card is assembled in code from the texture's fields, and its Apply button drives
 * OnApplyTextureClicked: download the map bundle, hand it to the Revit bridge, record the use,
 * then re-render the grid if the same card is still open. The featured-tool card is refreshed from
 * its service and filled with fallback text for missing fields. ChromaTabs mode takes over the
 * page by swapping the header, nav bar and views. It always opens on the Standard sub-tab, and
 * saving copies the controls into the shared config before syncing it and applying the colours.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;
using ALDADOR.UI.Services;

namespace ALDADOR.UI.Views;

public partial class MainDockablePageView : Page
{
    /// <summary>
    /// Holds the map badge panel of the card built most recently; each card build replaces it with
    /// a new panel before the AddBadge calls and then adds it to that card's stack.
    /// </summary>
    private WrapPanel? _mapBadgesPanel;

    /// <summary>
    /// Builds one expanded card in a fixed order: header, preview, name, optional manufacturer and
    /// description, map badges, rating box, specs, Apply button. Pro access changes the plan badge
    /// text, the Apply button caption and its click, which opens the checkout without access.
    /// </summary>
    private Border CreateExpandedTextureCard(BimTexture texture, bool isEligibleForPro)
    {
        // Cartão em Grade (largura fixa de 345px)
        var card = new Border
        {
            Tag = texture.Id,
            Width = 345,
            BorderThickness = new Thickness(1.8),
            CornerRadius = new CornerRadius(14),
            Margin = new Thickness(4),
            Padding = new Thickness(14)
        };
        // SetResourceReference keeps the card tied to the resource key, so it follows a later swap
        // of the theme dictionary instead of keeping the brush it first found.
        card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");

        var stack = new StackPanel();

        // Linha do Cabeçalho
        var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        // Column 0 takes the remaining width for the category and badges, and column 1 sizes to
        // the favourite and close buttons. Any extra width therefore goes to the left side.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Categoria e Badges (WrapPanel para QUEBRAR LINHAS CONFORME O CONTÚDO DO USUÁRIO)
        var badgesWrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // A null Category shows as GERAL and a real one is upper-cased, so "piso" reads "TEXTURA ·
        // PISO".
        var categoryText = new TextBlock
        {
            Text = $"TEXTURA · {(texture.Category ?? "GERAL").ToUpper()}",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 2)
        };
        categoryText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        badgesWrap.Children.Add(categoryText);

        // Badge de Plano (Gratuito ou Pro)
        bool isFree = string.Equals(texture.PlanTier, "Free", StringComparison.OrdinalIgnoreCase);
        // isFree matches PlanTier case-insensitively, so "free" and "FREE" both count. Any other
        // value, including null, gets the amber badge, which reads PRO with access and "🔒 PRO"
        // without it. Both colours use alpha 40 for the fill and 80 for the border over the
        // full-strength text colour.
        var planBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 6, 2),
            Background = isFree ? new SolidColorBrush(Color.FromArgb(40, 16, 185, 129)) : new SolidColorBrush(Color.FromArgb(40, 234, 179, 8)),
            BorderBrush = isFree ? new SolidColorBrush(Color.FromArgb(80, 16, 185, 129)) : new SolidColorBrush(Color.FromArgb(80, 234, 179, 8)),
            Child = new TextBlock
            {
                Text = isFree ? "GRÁTIS" : (isEligibleForPro ? "PRO" : "🔒 PRO"),
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = isFree ? new SolidColorBrush(Color.FromRgb(16, 185, 129)) : new SolidColorBrush(Color.FromRgb(245, 158, 11))
            }
        };
        badgesWrap.Children.Add(planBadge);
        headerGrid.Children.Add(badgesWrap);

        // Lado Direito do Cabeçalho: Favorito + Fechar
        var headerRightPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Botão de coração (Favorito)
        var favButton = CreateMaterialFavoriteButton(texture.Id);
        favButton.Margin = new Thickness(0, 0, 8, 0);
        headerRightPanel.Children.Add(favButton);

        // Botão Fechar (Fechar os detalhes e voltar para a grade)
        var closeButton = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8, 4, 8, 4),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        closeButton.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        closeButton.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        var closeText = new TextBlock
        {
            Text = "✕ Fechar",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        };
        closeText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        closeButton.Child = closeText;

        // Closing clears the expanded id and rebuilds the grid. In ChromaTabs mode it also
        // re-enters that mode, which shows the ChromaTabs view again, resets it to the Standard
        // sub-tab and reloads its UI.
        closeButton.MouseDown += (s, e) =>
        {
            _expandedTextureId = null;
            RenderTexturesGrid();
            if (_isChromaTabsMode)
            {
                // Voltar para o modo ChromaTabs se estivermos lá
                _isChromaTabsMode = false;
                EnterChromaTabsMode();
            }
        };

        headerRightPanel.Children.Add(closeButton);
        Grid.SetColumn(headerRightPanel, 1);
        headerGrid.Children.Add(headerRightPanel);
        stack.Children.Add(headerGrid);

        // --- Miniatura/Pré-visualização em Grade ---
        var previewBorder = new Border
        {
            Height = 180,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 2, 0, 10),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        };
        previewBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        previewBorder.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        // The thumbnail wins when present and the albedo map is the fallback. When both are empty,
        // no Image is created and the preview stays an empty surface-coloured box.
        var thumbUrl = !string.IsNullOrEmpty(texture.ThumbnailUrl) ? texture.ThumbnailUrl : texture.AlbedoUrl;
        if (!string.IsNullOrEmpty(thumbUrl))
        {
            var image = new Image
            {
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            previewBorder.Child = image;

            // The Image is placed in the tree first with no source. The cache callback fills it in
            // later, and the discarded task lets the card return without waiting for the download.
            _ = ImageCacheService.Instance.LoadImageAsync(thumbUrl, bitmap =>
            {
                image.Source = bitmap;
            });
        }

        stack.Children.Add(previewBorder);

        // Título do Material
        var nameBlock = new TextBlock
        {
            Text = texture.Name,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 2)
        };
        nameBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        stack.Children.Add(nameBlock);

        // Fabricante
        if (!string.IsNullOrWhiteSpace(texture.Manufacturer))
        {
            var manufacturerBlock = new TextBlock
            {
                Text = $"🏷️ Fabricante: {texture.Manufacturer}",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            manufacturerBlock.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            stack.Children.Add(manufacturerBlock);
        }

        // Descrição expandida
        if (!string.IsNullOrWhiteSpace(texture.Description))
        {
            var descBlock = new TextBlock
            {
                Text = texture.Description,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
                LineHeight = 16
            };
            descBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            stack.Children.Add(descBlock);
        }

        // --- Indicadores de Mapas PBR ---
        _mapBadgesPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The albedo badge is always shown. The other badges appear only when their map URL or
        // data is present.
        AddBadge("ALBEDO", "#10B981");

        // A bump amount alone is enough, so a texture with BumpAmount 0.3 and no bump map still
        // gets the BUMP badge.
        if (!string.IsNullOrEmpty(texture.BumpUrl) || texture.BumpAmount > 0)
        {
            AddBadge("BUMP", "#818CF8");
        }
        if (!string.IsNullOrEmpty(texture.RoughnessUrl))
        {
            AddBadge("ROUGHNESS", "#EAB308");
        }
        if (!string.IsNullOrEmpty(texture.NormalUrl))
        {
            AddBadge("NORMAL", "#EC4899");
        }
        if (!string.IsNullOrEmpty(texture.DisplacementUrl))
        {
            AddBadge("DISPLACEMENT", "#A855F7");
        }
        // Either an in-memory Metadata object or a metadata file URL makes the JSON PBR badge
        // appear.
        if (texture.Metadata != null || !string.IsNullOrEmpty(texture.MetadataFileUrl))
        {
            AddBadge("JSON PBR", "#38BDF8");
        }
        stack.Children.Add(_mapBadgesPanel);

        // --- Rating & Usage Tracker ---
        stack.Children.Add(CreateExpandedTextureRatingAndUsageBox(texture));

        // --- Caixa de Especificações ---
        var specsBox = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 10),
            BorderThickness = new Thickness(1)
        };
        specsBox.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        specsBox.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        var specsStack = new StackPanel();
        // Both scales must be positive or the size falls back to "1.0m × 1.0m". With the "0.0#"
        // format, 2.5 and 1 give "2.5m × 1.0m" and 1.234 gives "1.23m". The decimal separator
        // follows the current culture.
        var physicalSize = texture.RealScaleX > 0 && texture.RealScaleY > 0
            ? $"{texture.RealScaleX:0.0#}m × {texture.RealScaleY:0.0#}m"
            : "1.0m × 1.0m";

        specsStack.Children.Add(CreateSpecRow("Dimensões Reais", physicalSize));
        specsStack.Children.Add(CreateSpecRow("Relevo (Bump)", $"{texture.BumpAmount:0.00}"));
        specsStack.Children.Add(CreateSpecRow("Brilho (Glossiness)", $"{texture.Glossiness:0.00}"));
        specsStack.Children.Add(CreateSpecRow("Cor de Viewport", $"RGB({texture.ColorR}, {texture.ColorG}, {texture.ColorB})"));
        
        if (!string.IsNullOrWhiteSpace(texture.Manufacturer))
        {
            specsStack.Children.Add(CreateSpecRow("Fabricante", texture.Manufacturer));
        }
        
        specsStack.Children.Add(CreateSpecRow("Inserções no Revit", $"{texture.DownloadsCount} usos"));
        // The average is shown only when RatingCount is above zero. 12 ratings averaging 4.56 read
        // "★ 4.6 (12 avaliações)", and a count of 0 shows the empty text whatever RatingAvg holds.
        specsStack.Children.Add(CreateSpecRow("Avaliação", texture.RatingCount > 0 ? $"★ {texture.RatingAvg:0.0} ({texture.RatingCount} avaliações)" : "Sem avaliações ainda"));
        
        specsBox.Child = specsStack;
        stack.Children.Add(specsBox);

        // --- Botão de Aplicação na Face ---
        var hasAccess = isFree || isEligibleForPro;
        // FindResource throws if CardPillButtonStyle cannot be found from this page, so that style
        // key must stay defined.
        var btnApply = new Button
        {
            Content = hasAccess ? "🖌️ Aplicar na Face do Revit" : "🔒 Assinar Pro para Liberar",
            Style = (Style)FindResource("CardPillButtonStyle"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(10, 8, 10, 8),
            Height = 38
        };
        // Without access the click opens the "BIM Pro" checkout, as on the compact card; with
        // access the lambda awaits the apply flow, which manages the button's busy and success
        // states.
        btnApply.Click += async (s, ev) =>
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
        stack.Children.Add(btnApply);

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Returns a surface-coloured box holding a 32×32 vector icon. Geometry.Parse reads the path
    /// mini-language, and the brushes are fetched once, so they do not follow a later theme change.
    /// </summary>
    private UIElement CreateTextureVectorFallback()
    {
        var border = new Border
        {
            Background = (Brush)FindResource("SurfaceBrush")
        };

        // Ícone vetorial narrativo (representando painel e textura)
        var iconPath = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M3,3H21V21H3V3M5,5V19H19V5H5M7,7H17V9H7V7M7,11H17V13H7V11M7,15H17V17H7V15Z"),
            Fill = (Brush)FindResource("TextMutedBrush"),
            Width = 32,
            Height = 32,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        border.Child = iconPath;
        return border;
    }

    /// <summary>
    /// Steps run strictly in order: download the bundle, check the bridge, then apply to a face. On
    /// every exit path the finally block puts back the "🖌️ Aplicar na Face" caption and re-enables
    /// the button, so the success text lasts only for the 1.2 s delay.
    /// </summary>
    private async Task OnApplyTextureClicked(BimTexture texture, Button btnApply)
    {
        try
        {
            // Disabling the button first stops a second click from starting another download while
            // this one is awaited.
            btnApply.IsEnabled = false;
            btnApply.Content = "⏳ Baixando PBR...";

            // 1. Baixar Bundle PBR
            var bundle = await TextureService.Instance.DownloadTextureBundleAsync(texture, null);
            
            // Both a success flag and a local albedo path are required. A bundle that reports
            // success without an albedo file is treated as a failed download.
            if (!bundle.Success || string.IsNullOrEmpty(bundle.AlbedoLocalPath))
            {
                MessageBox.Show("Não foi possível transferir os arquivos de textura.", "ALDADOR Texturas", MessageBoxButton.OK, MessageBoxImage.Warning);
                btnApply.Content = "🖌️ Aplicar na Face";
                btnApply.IsEnabled = true;
                return;
            }

            // 2. Chamar a ponte do Revit para seleção de face
            btnApply.Content = "🎯 Clique na Face...";
            // The bridge is checked after the download, so without Revit the files are still
            // fetched before the message appears.
            var bridge = RevitBridge.Current;
            if (bridge == null)
            {
                MessageBox.Show("A ponte do Revit não está ativa. Abra o ALDADOR dentro do Autodesk Revit.", "ALDADOR", MessageBoxButton.OK, MessageBoxImage.Information);
                btnApply.Content = "🖌️ Aplicar na Face";
                btnApply.IsEnabled = true;
                return;
            }

            // The bridge call covers the face pick in Revit, shown by the "Clique na Face"
            // caption. On a false result nothing is shown, and the finally block restores the
            // button.
            bool success = await bridge.ApplyTextureToFaceAsync(texture, bundle);
            if (success)
            {
                AudioService.PlayNotificationChime(SoundNotificationCategory.MaterialUpdated);
                btnApply.Content = "✅ Aplicado!";

                // Tracker de Uso/Downloads Analytics
                TextureUsageService.Instance.MarkTextureAsUsed(texture.Id);

                // Incrementar localmente para refletir instantaneamente
                texture.DownloadsCount++;

                // Aguarda 1.2s antes de restaurar o botão
                await Task.Delay(1200);
                // After the delay the grid is rebuilt only if this texture's card is still the
                // open one. If the user closed it or opened another, the locally incremented
                // DownloadsCount waits for the next render.
                if (_expandedTextureId == texture.Id)
                {
                    RenderTexturesGrid(); // Re-renderiza para atualizar o contador de usos na ficha
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao aplicar a textura: " + ex.Message, "ALDADOR Texturas", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btnApply.Content = "🖌️ Aplicar na Face";
            btnApply.IsEnabled = true;
        }
    }

    /// <summary>
    /// Any failure is swallowed, leaving the card with whatever text it already had.
    /// </summary>
    private async Task LoadFeaturedToolCardAsync()
    {
        try
        {
            var featuredCard = await FeaturedToolCardService.Instance.RefreshCardAsync();
            UpdateFeaturedToolCardUI(featuredCard);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each control is null-checked and each missing field falls back to fixed text, so a partial
    /// card still fills every slot. A null Description clears the text.
    /// </summary>
    private void UpdateFeaturedToolCardUI(FeaturedToolCard card)
    {
        if (card == null) return;
        
        if (TxtFeaturedToolBadge != null)
            TxtFeaturedToolBadge.Text = card.Badge ?? "DESTAQUE";
            
        if (TxtFeaturedToolSubtitle != null)
            TxtFeaturedToolSubtitle.Text = card.Subtitle ?? "Leitor de Template";
            
        if (TxtFeaturedToolTitle != null)
            TxtFeaturedToolTitle.Text = card.Title ?? "Personalização de Abas por Nome";
            
        if (TxtFeaturedToolDesc != null)
            TxtFeaturedToolDesc.Text = card.Description ?? "";
            
        if (BtnFeaturedToolAction != null)
            BtnFeaturedToolAction.Content = card.ButtonText ?? "Configurar Cores do Template →";
    }

    /// <summary>
    /// Both branches open ChromaTabs mode, so TargetTool does not change the outcome.
    /// </summary>
    private void OnFeaturedToolActionClicked(object sender, RoutedEventArgs e)
    {
        var featuredCard = FeaturedToolCardService.Instance.CurrentCard;
        if (featuredCard.TargetTool != null && featuredCard.TargetTool.Equals("ChromaTabs", StringComparison.OrdinalIgnoreCase))
        {
            EnterChromaTabsMode();
        }
        else
        {
            // Fallback: abre o ChromaTabs para qualquer outra ferramenta
            EnterChromaTabsMode();
        }
    }

    private void OnOpenChromaTabsClicked(object sender, RoutedEventArgs e)
    {
        EnterChromaTabsMode();
    }

    /// <summary>
    /// Sets the mode flag first, then collapses the search box, main nav and all five content views
    /// before showing the ChromaTabs view. The Standard sub-tab is chosen before LoadChromaTabsUI
    /// runs.
    /// </summary>
    private void EnterChromaTabsMode()
    {
        _isChromaTabsMode = true;

        if (SearchBoxContainer != null) SearchBoxContainer.Visibility = Visibility.Collapsed;
        if (HeaderChromaTabsTitle != null) HeaderChromaTabsTitle.Visibility = Visibility.Visible;

        if (NavBar != null) NavBar.Visibility = Visibility.Collapsed;
        if (ChromaTabsNavBar != null) ChromaTabsNavBar.Visibility = Visibility.Visible;
        
        if (ViewHome != null) ViewHome.Visibility = Visibility.Collapsed;
        if (ViewFamilies != null) ViewFamilies.Visibility = Visibility.Collapsed;
        if (ViewTextures != null) ViewTextures.Visibility = Visibility.Collapsed;
        if (ViewTools != null) ViewTools.Visibility = Visibility.Collapsed;
        if (ViewTutorials != null) ViewTutorials.Visibility = Visibility.Collapsed;
        
        if (ViewChromaTabs != null) ViewChromaTabs.Visibility = Visibility.Visible;

        SwitchChromaSubTab("Standard");
        LoadChromaTabsUI();
    }

    /// <summary>
    /// Only the header, nav and ChromaTabs view are restored. The five content views stay
    /// collapsed, so a caller must select a tab afterwards, as OnChromaExitClicked does.
    /// </summary>
    private void ExitChromaTabsMode()
    {
        _isChromaTabsMode = false;

        if (SearchBoxContainer != null) SearchBoxContainer.Visibility = Visibility.Visible;
        if (HeaderChromaTabsTitle != null) HeaderChromaTabsTitle.Visibility = Visibility.Collapsed;

        if (NavBar != null) NavBar.Visibility = Visibility.Visible;
        if (ChromaTabsNavBar != null) ChromaTabsNavBar.Visibility = Visibility.Collapsed;

        if (ViewChromaTabs != null) ViewChromaTabs.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Exit must come before SwitchTab so the tab switch runs with the mode flag already false and
    /// the main nav visible.
    /// </summary>
    private void OnChromaExitClicked(object sender, RoutedEventArgs e)
    {
        ExitChromaTabsMode();
        SwitchTab("Tools");
    }

    /// <summary>
    /// The button is disabled and relabelled while saving. The finally block always re-enables it,
    /// and a failure only restores the Save caption.
    /// </summary>
    private async void OnChromaSaveClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            if (BtnChromaSave != null)
            {
                BtnChromaSave.IsEnabled = false;
                BtnChromaSave.Content = "Salvando...";
            }

            // CurrentConfig is edited in place, so the service's shared config already holds the
            // new values even if the save that follows throws.
            var config = ChromaTabsService.Instance.CurrentConfig;
            // An indeterminate checkbox (IsChecked null) is saved as false.
            config.IsStandardActive = ChkStandardActive.IsChecked ?? false;
            config.IsAdvancedActive = ChkAdvancedActive.IsChecked ?? false;
            // Any state other than the bottom-strip radio being checked, including null, saves as
            // FullFill.
            config.StandardStyleMode = RdoStandardBottomStrip.IsChecked == true ? "BottomStrip" : "FullFill";
            // The cast truncates the slider value, so 3.7 is saved as 3.
            config.StripThickness = (int)SliderStandardStripThickness.Value;

            // Colours are applied only after the save and sync finish, and a save failure skips
            // applying them.
            await ChromaTabsService.Instance.SaveAndSyncConfigAsync(config);

            // Aplicar as cores no Revit
            ALDADOR.UI.Utils.ChromaTabsManager.Instance.ApplyColors();

            if (BtnChromaSave != null)
            {
                BtnChromaSave.Content = "✅ Salvo!";
                // The confirmation stays for 1.4 s. The button stays disabled during this wait
                // because the finally block has not run yet.
                await Task.Delay(1400);
                BtnChromaSave.Content = "💾 Salvar";
            }
        }
        catch
        {
            if (BtnChromaSave != null) BtnChromaSave.Content = "💾 Salvar";
        }
        finally
        {
            if (BtnChromaSave != null) BtnChromaSave.IsEnabled = true;
        }
    }

    private void OnChromaStandardTabClicked(object sender, MouseButtonEventArgs e)
    {
        SwitchChromaSubTab("Standard");
    }

    private void OnChromaAdvancedTabClicked(object sender, MouseButtonEventArgs e)
    {
        SwitchChromaSubTab("Advanced");
    }

    /// <summary>
    /// Records the active sub-tab, then highlights its label and underline and shows its panel. Any
    /// string other than the exact "Standard" is treated as Advanced.
    /// </summary>
    private void SwitchChromaSubTab(string subTab)
    {
        _activeChromaSubTab = subTab;

        // Brushes are looked up once per call and assigned directly, so these labels follow a
        // theme change only at the next sub-tab switch.
        var accentBrush = (Brush)FindResource("AccentBrush");
        var secondaryBrush = (Brush)FindResource("TextSecondaryBrush");

        // The comparison is ordinal and case-sensitive, so "standard" would open the Advanced
        // panel.
        if (subTab == "Standard")
        {
            if (TextChromaStandard != null)
            {
                TextChromaStandard.Foreground = accentBrush;
                TextChromaStandard.FontWeight = FontWeights.Bold;
            }
            if (LineChromaStandard != null)
            {
                LineChromaStandard.Background = accentBrush;
            }

            if (TextChromaAdvanced != null)
            {
                TextChromaAdvanced.Foreground = secondaryBrush;
                TextChromaAdvanced.FontWeight = FontWeights.SemiBold;
            }
            if (LineChromaAdvanced != null)
            {
                LineChromaAdvanced.Background = System.Windows.Media.Brushes.Transparent;
            }

            if (ChromaStandardPanel != null) ChromaStandardPanel.Visibility = Visibility.Visible;
            if (ChromaAdvancedPanel != null) ChromaAdvancedPanel.Visibility = Visibility.Collapsed;
        }
        else // Advanced
        {
            if (TextChromaAdvanced != null)
            {
                TextChromaAdvanced.Foreground = accentBrush;
                TextChromaAdvanced.FontWeight = FontWeights.Bold;
            }
            if (LineChromaAdvanced != null)
            {
                LineChromaAdvanced.Background = accentBrush;
            }

            if (TextChromaStandard != null)
            {
                TextChromaStandard.Foreground = secondaryBrush;
                TextChromaStandard.FontWeight = FontWeights.SemiBold;
            }
            if (LineChromaStandard != null)
            {
                LineChromaStandard.Background = System.Windows.Media.Brushes.Transparent;
            }

            if (ChromaStandardPanel != null) ChromaStandardPanel.Visibility = Visibility.Collapsed;
            if (ChromaAdvancedPanel != null) ChromaAdvancedPanel.Visibility = Visibility.Visible;
        }
    }
}
