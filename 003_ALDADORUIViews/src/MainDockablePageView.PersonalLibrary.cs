/*
 * Drives the personal cloud library part of the dockable page. It connects a Google Drive or
 * Dropbox account through a browser sign-in, runs a sync that builds thumbnails for each remote
 * family file, and shows the resulting catalog as category badges and family cards.
 * PersonalLibraryService.Instance holds the connection, catalog and category data, and its state
 * and status events reach handlers here that switch to the UI thread before touching controls. The
 * methods share _isPersonalLibraryMode, _selectedFilter, _selectedPersonalCategory and
 * _currentSearchFilter, and the personal catalog is drawn here only while _selectedFilter is
 * "PersonalLibrary". Two footer handlers toggle the pause state of NexClockService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ALDADOR.Core.Models.PersonalLibrary;
using ALDADOR.Core.Services.PersonalLibrary;
using ALDADOR.UI.Utils;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        /// <summary>
        /// Mouse-button handler on the footer clock area; it only delegates to EnterNexClockMode.
        /// </summary>
        private void OnFooterNexClockClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            EnterNexClockMode();
        }

        /// <summary>
        /// Toggles pause on the footer timer and refreshes the badge and live stats to match the
        /// new state.
        /// </summary>
        private void OnFooterPauseResumeClicked(object sender, RoutedEventArgs e)
        {
            var cfg = ALDADOR.Core.Services.NexClockService.Instance.CurrentConfig;
            // A disabled timer ignores the click, so the badge is never flipped for a timer that
            // is not running.
            if (!cfg.IsEnabled)
                return;

            // The next state is computed from the config read before SetPaused, e.g. IsPaused
            // false gives nextPaused true, and that same value is passed to the badge so it does
            // not depend on the service updating CurrentConfig.
            var nextPaused = !cfg.IsPaused;
            ALDADOR.Core.Services.NexClockService.Instance.SetPaused(nextPaused);
            UpdateNexClockStatusBadge(cfg.IsEnabled, nextPaused);
            UpdateFooterNexClockLiveStats();
        }

        private void UpdateFooterNexClockLiveStats()
        {
            // BeginInvoke queues RefreshFooterNexClock on the dispatcher instead of running
            // it inline, so it runs after the current handler has returned.
            Dispatcher.BeginInvoke(new Action(RefreshFooterNexClock));
        }


        /// <summary>
        /// Reacts to connection changes raised by the service, possibly from a background thread.
        /// </summary>
        private void OnPersonalLibraryStateChanged(object sender, EventArgs e)
        {
            // Controls may only be touched on the UI thread; off it, the else branch re-posts this
            // same call with the same arguments, so the body below always runs on the dispatcher
            // thread.
            if (Dispatcher.CheckAccess())
            {
                UpdatePersonalLibraryUI();
                
                // The catalog only needs redrawing when the personal filter is the one on screen.
                if (_selectedFilter == "PersonalLibrary")
                {
                    if (!PersonalLibraryService.Instance.IsConnected)
                    {
                        // If the account disconnected while its families were shown, the view
                        // falls back to the "Recentes" filter, restyling the chips and redrawing
                        // that catalog so no stale personal cards remain.
                        _selectedFilter = "Recentes";
                        UpdateFilterChipStyles();
                        RenderFilteredCatalog();
                    }
                    else
                    {
                        // Still connected: the category badges are rebuilt before the cards so the
                        // highlighted badge matches the category being rendered.
                        UpdatePersonalCategoriesSubmenu();
                        RenderPersonalLibraryCatalog();
                    }
                }
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => OnPersonalLibraryStateChanged(sender, e)));
            }
        }

        /// <summary>
        /// Shows a status string from the service in the inline sync feedback text, using the same
        /// UI-thread hop as the state handler.
        /// </summary>
        private void OnPersonalLibrarySyncStatusChanged(object sender, string status)
        {
            if (Dispatcher.CheckAccess())
            {
                if (TxtSyncStatusFeedback != null)
                {
                    TxtSyncStatusFeedback.Text = status;
                    TxtSyncStatusFeedback.Visibility = Visibility.Visible;
                }
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => OnPersonalLibrarySyncStatusChanged(sender, status)));
            }
        }

        /// <summary>
        /// Refreshes every connection-dependent control from the service's current state; each
        /// control is null-checked, so the method can run before all named elements exist.
        /// </summary>
        private void UpdatePersonalLibraryUI()
        {
            try
            {
                var service = PersonalLibraryService.Instance;
                bool isConnected = service.IsConnected;

                if (ChipPersonalLibrary != null)
                {
                    // The personal library filter chip is only offered while an account is
                    // connected.
                    ChipPersonalLibrary.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
                }

                if (PanelCloudDisconnected != null && PanelCloudConnected != null)
                {
                    PanelCloudDisconnected.Visibility = isConnected ? Visibility.Collapsed : Visibility.Visible;
                    PanelCloudConnected.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
                }

                if (isConnected)
                {
                    if (TxtConnectedCloudProvider != null)
                        TxtConnectedCloudProvider.Text = service.Config.ProviderDisplayName;
                    
                    if (TxtPersonalLibraryNavTitle != null)
                        TxtPersonalLibraryNavTitle.Text = "Biblioteca Pessoal (" + service.Config.ProviderDisplayName + ")";

                    // Only the Google Drive case sets an icon here; for other providers the image
                    // keeps whatever source it already has.
                    if (ImgConnectedCloudIcon != null && service.Provider == CloudProviderType.GoogleDrive)
                        ImgConnectedCloudIcon.Source = new BitmapImage(new Uri("pack://application:,,,/ALDADOR.UI;component/Assets/Icons/google_drive_logo.png"));

                    if (TxtConnectedCloudEmail != null)
                        TxtConnectedCloudEmail.Text = !string.IsNullOrWhiteSpace(service.AccountEmail) ? service.AccountEmail : "Conta Conectada";
                    
                    // The last sync time is converted to local time and shown as day/month/year,
                    // the literal 'às', then 24-hour hour:minute; no value means the account was
                    // never synced.
                    if (TxtConnectedLastSync != null)
                        TxtConnectedLastSync.Text = service.LastSyncedAt.HasValue 
                            ? service.LastSyncedAt.Value.ToLocalTime().ToString("dd/MM/yyyy 'às' HH:mm") 
                            : "Nunca sincronizado";

                    if (TxtConnectedItemsCount != null)
                    {
                        // A missing catalog or list counts as zero, so a catalog with 12 items in
                        // 3 categories reads "12 família(s) em 3 categoria(s)" and a null catalog
                        // reads "0 família(s) em 0 categoria(s)".
                        int count = service.Catalog?.Items?.Count ?? 0;
                        int catCount = service.Catalog?.Categories?.Count ?? 0;
                        TxtConnectedItemsCount.Text = $"{count} família(s) em {catCount} categoria(s)";
                    }
                }
                else
                {
                    // Disconnected: the title drops the provider name in parentheses.
                    if (TxtPersonalLibraryNavTitle != null)
                        TxtPersonalLibraryNavTitle.Text = "Biblioteca Pessoal";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Enters the full-page personal library view by hiding every other nav bar and view and
        /// showing only the library ones.
        /// </summary>
        private void OnOpenPersonalLibraryClicked(object sender, RoutedEventArgs e)
        {
            // The flag is set before the visibility switch and cleared again by
            // ExitPersonalLibraryMode.
            _isPersonalLibraryMode = true;

            // Alternar Barra Superior (TabBar) e Barra de Abas (NavBar) no cabeçalho
            if (NavBar != null) NavBar.Visibility = Visibility.Collapsed;
            if (NexClockNavBar != null) NexClockNavBar.Visibility = Visibility.Collapsed;
            if (ChromaTabsNavBar != null) ChromaTabsNavBar.Visibility = Visibility.Collapsed;
            if (PersonalLibraryNavBar != null) PersonalLibraryNavBar.Visibility = Visibility.Visible;

            // Alternar Paginação Principal
            if (ViewHome != null) ViewHome.Visibility = Visibility.Collapsed;
            if (ViewFamilies != null) ViewFamilies.Visibility = Visibility.Collapsed;
            if (ViewTextures != null) ViewTextures.Visibility = Visibility.Collapsed;
            if (ViewTools != null) ViewTools.Visibility = Visibility.Collapsed;
            if (ViewTutorials != null) ViewTutorials.Visibility = Visibility.Collapsed;
            if (ViewChromaTabs != null) ViewChromaTabs.Visibility = Visibility.Collapsed;
            if (ViewNexClock != null) ViewNexClock.Visibility = Visibility.Collapsed;
            if (ViewPersonalLibrary != null) ViewPersonalLibrary.Visibility = Visibility.Visible;

            // The connection panel is refreshed on entry so it never shows state from an earlier
            // visit.
            UpdatePersonalLibraryUI();
        }

        /// <summary>
        /// Leaves the library view and returns to the Tools tab.
        /// </summary>
        private void OnPersonalLibraryBackClicked(object sender, RoutedEventArgs e)
        {
            ExitPersonalLibraryMode();
            SwitchTab("Tools");
        }

        /// <summary>
        /// Restores only the main nav bar and hides the library view; the other views stay hidden,
        /// which is why callers follow this with SwitchTab to show one.
        /// </summary>
        private void ExitPersonalLibraryMode()
        {
            _isPersonalLibraryMode = false;

            if (PersonalLibraryNavBar != null) PersonalLibraryNavBar.Visibility = Visibility.Collapsed;
            if (NavBar != null) NavBar.Visibility = Visibility.Visible;
            
            if (ViewPersonalLibrary != null) ViewPersonalLibrary.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the help window as a modal dialog owned by the host process's main window.
        /// </summary>
        private void OnPersonalLibraryHelpClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                var helpWindow = new PersonalLibraryHelpWindow();
                
                // The process main window handle is a Win32 handle, so ownership is set through
                // WindowInteropHelper rather than the WPF Owner property; a zero handle means no
                // owner is set.
                var mainWindowHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (mainWindowHandle != IntPtr.Zero)
                {
                    var helper = new System.Windows.Interop.WindowInteropHelper(helpWindow);
                    helper.Owner = mainWindowHandle;
                }
                
                // ShowDialog blocks this handler until the help window closes.
                helpWindow.ShowDialog();
            }
            catch
            {
                // If anything above throws, a fresh help window is shown modelessly and without an
                // owner.
                var helpWindow = new PersonalLibraryHelpWindow();
                helpWindow.Show();
            }
        }

        /// <summary>
        /// Opens the tutorial video window with a fixed address, title and description; any failure
        /// is reported in an information box.
        /// </summary>
        private void OnWatchPersonalLibraryTutorialClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                const string tutorialUrl = "https://www.youtube.com/watch?v=Tm5z9Dni6_k";
                PersonalLibraryVideoWindow.ShowOrActivate(
                    tutorialUrl,
                    "TUTORIAL - Biblioteca Pessoal com Google Drive e Dropbox, conheça a nova ferramenta Aldador!",
                    "Aprenda a sincronizar Google Drive ou Dropbox no Revit.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível abrir o vídeo tutorial: " + ex.Message, "ALDADOR", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Connects Google Drive, then syncs at once and shows the help window on success. Being
        /// async void, no caller can observe its exceptions, so all of them are caught here.
        /// </summary>
        private async void OnConnectGoogleDriveClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The service receives a callback that opens the sign-in address in the default
                // browser through the shell; its result is a flag telling whether authorisation
                // completed.
                var authorized = await PersonalLibraryService.Instance.StartBrowserOAuthAsync(CloudProviderType.GoogleDrive, (url) =>
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                });

                if (authorized)
                {
                    // Executa automaticamente o download/sincronização ao concluir a conexão
                    await PersonalLibraryService.Instance.SyncAsync((remotePath) =>
                    {
                        // For each remote file the sync receives what the extractor returns when
                        // it writes a 256-pixel PNG thumbnail into the service's thumbnail folder.
                        return RfaThumbnailExtractor.ExtractAndSavePng(remotePath, PersonalLibraryService.Instance.ThumbsDirectory, 256);
                    });

                    // Refreshed after the sync so the item count and last sync time reflect the
                    // new catalog.
                    UpdatePersonalLibraryUI();
                    OnPersonalLibraryHelpClicked(sender, e); // Abre tutorial de sucesso automaticamente
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Falha ao autenticar Google Drive: " + ex.Message, "ALDADOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same connect-then-sync flow as Google Drive, preceded by a check that a Dropbox app key
        /// is configured.
        /// </summary>
        private async void OnConnectDropboxClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                var keys = CloudOAuthKeys.Load();
                // Without an app key the key window is shown modally; the keys are reloaded
                // afterwards, and if the key is still empty the user cancelled, so the method
                // returns without starting sign-in.
                if (string.IsNullOrWhiteSpace(keys.DropboxAppKey))
                {
                    new CloudApiKeysWindow().ShowDialog();
                    keys = CloudOAuthKeys.Load();
                    if (string.IsNullOrWhiteSpace(keys.DropboxAppKey))
                        return;
                }

                var authorized = await PersonalLibraryService.Instance.StartBrowserOAuthAsync(CloudProviderType.Dropbox, (url) =>
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                });

                // As with Google Drive, sync and the help window only follow a successful
                // authorisation.
                if (authorized)
                {
                    // Executa automaticamente o download/sincronização ao concluir a conexão
                    await PersonalLibraryService.Instance.SyncAsync((remotePath) =>
                    {
                        return RfaThumbnailExtractor.ExtractAndSavePng(remotePath, PersonalLibraryService.Instance.ThumbsDirectory, 256);
                    });

                    UpdatePersonalLibraryUI();
                    OnPersonalLibraryHelpClicked(sender, e); // Abre tutorial de sucesso automaticamente
                }
            }
            catch (InvalidOperationException ex) when (ex.Message == "MISSING_KEYS")
            {
                // A "MISSING_KEYS" failure from the service opens the key window again; the
                // connection is not retried, so the user has to click connect once more.
                new CloudApiKeysWindow().ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Falha ao autenticar Dropbox: " + ex.Message, "ALDADOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Asks for confirmation before disconnecting; only an explicit Yes calls Disconnect and
        /// refreshes the panel.
        /// </summary>
        private void OnDisconnectCloudClicked(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Deseja realmente desconectar sua nuvem da Biblioteca Pessoal?\n\nAs famílias sincronizadas deixarão de ser exibidas na aba Famílias.",
                "Desconectar Nuvem",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                PersonalLibraryService.Instance.Disconnect();
                UpdatePersonalLibraryUI();
            }
        }

        /// <summary>
        /// Runs a manual sync from the sync button and reports the result inline in the sync card
        /// rather than in a message box.
        /// </summary>
        private async void OnSyncPersonalDriveClicked(object sender, RoutedEventArgs e)
        {
            // Without the button there is nowhere to show progress, so the sync is skipped.
            if (BtnSyncPersonalDrive == null)
                return;

            // The original content is kept so the finally block can restore it after the temporary
            // progress text.
            var originalText = BtnSyncPersonalDrive.Content;
            BtnSyncPersonalDrive.Content = "⏳ Sincronizando...";
            // Disabling the button stops a second sync from starting while this one is awaited.
            BtnSyncPersonalDrive.IsEnabled = false;

            try
            {
                var catalog = await PersonalLibraryService.Instance.SyncAsync((remotePath) =>
                {
                    return RfaThumbnailExtractor.ExtractAndSavePng(remotePath, PersonalLibraryService.Instance.ThumbsDirectory, 256);
                });
                UpdatePersonalLibraryUI();

                // Mensagem visual de feedback inline dentro do card de sincronização (em lugar da mensagem global)
                if (TxtSyncStatusFeedback != null)
                {
                    // The feedback text counts the catalog returned by this sync, e.g. 8 items in
                    // 2 categories reads "✓ Sincronizado: 8 família(s) em 2 categoria(s)!".
                    TxtSyncStatusFeedback.Text = $"✓ Sincronizado: {catalog.Items.Count} família(s) em {catalog.Categories.Count} categoria(s)!";
                    TxtSyncStatusFeedback.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro durante a sincronização: " + ex.Message, "ALDADOR", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on both success and failure, so the button never stays disabled or stuck on
                // the progress text.
                BtnSyncPersonalDrive.Content = originalText;
                BtnSyncPersonalDrive.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the cloud folder address supplied by the service in the default browser; failures
        /// are reported as a warning.
        /// </summary>
        private void OnOpenCloudFolderClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                var url = PersonalLibraryService.Instance.GetEffectiveCloudWebUrl();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível abrir a pasta no navegador: " + ex.Message, "ALDADOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Jumps from the library page to the Families tab with the personal filter selected.
        /// </summary>
        private void OnGoToPersonalLibraryFamiliesClicked(object sender, RoutedEventArgs e)
        {
            ExitPersonalLibraryMode();
            SwitchTab("Families");
            // The filter is set after SwitchTab, then the chips are restyled and the catalog is
            // redrawn with it.
            _selectedFilter = "PersonalLibrary";
            UpdateFilterChipStyles();
            RenderFilteredCatalog();
        }

        /// <summary>
        /// Rebuilds the category badge row from scratch each time it is called.
        /// </summary>
        private void UpdatePersonalCategoriesSubmenu()
        {
            if (PersonalCategoriesContainer == null || PersonalCategoriesStack == null)
                return;

            // The row only shows while the personal filter is active and an account is connected;
            // otherwise it is collapsed and left unchanged.
            if (_selectedFilter != "PersonalLibrary" || !PersonalLibraryService.Instance.IsConnected)
            {
                PersonalCategoriesContainer.Visibility = Visibility.Collapsed;
                return;
            }

            PersonalCategoriesContainer.Visibility = Visibility.Visible;
            PersonalCategoriesStack.Children.Clear();

            // "Todas" is always prepended as the first badge, ahead of the service's category
            // names.
            var cats = new List<string> { "Todas" };
            cats.AddRange(PersonalLibraryService.Instance.GetCategories());

            foreach (var cat in cats)
            {
                // Case-insensitive match, so a selected "portas" still highlights the "Portas"
                // badge.
                bool isActive = string.Equals(_selectedPersonalCategory, cat, StringComparison.OrdinalIgnoreCase);

                var badge = new Border
                {
                    CornerRadius = new CornerRadius(14),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 4, 12, 4),
                    Margin = new Thickness(0, 0, 6, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = cat
                };

                var txt = new TextBlock
                {
                    Text = cat,
                    FontSize = 11,
                    FontWeight = isActive ? FontWeights.Bold : FontWeights.SemiBold
                };

                if (isActive)
                {
                    // SetResourceReference binds to the named theme resources dynamically, so the
                    // badges follow later brush or theme changes without a rebuild.
                    badge.SetResourceReference(Border.BackgroundProperty, "AccentLightBrush");
                    badge.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                    txt.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                }
                else
                {
                    badge.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                    badge.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                    txt.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                }

                badge.Child = txt;

                // The category name travels in Tag; a click stores it, rebuilds the row so the
                // highlight moves, and redraws the cards for that category.
                badge.MouseDown += (s, ev) =>
                {
                    if (s is Border b && b.Tag is string catName)
                    {
                        _selectedPersonalCategory = catName;
                        UpdatePersonalCategoriesSubmenu();
                        RenderPersonalLibraryCatalog();
                    }
                };

                PersonalCategoriesStack.Children.Add(badge);
            }
        }

        /// <summary>
        /// Draws the personal family cards for the selected category, narrowed by the search text,
        /// into the shared families grid.
        /// </summary>
        private void RenderPersonalLibraryCatalog()
        {
            if (FamiliesGridContainer == null)
                return;

            FamiliesGridContainer.Children.Clear();

            // The service does the category filtering; the search below only narrows its result.
            var items = PersonalLibraryService.Instance.GetFamilies(_selectedPersonalCategory);

            if (!string.IsNullOrWhiteSpace(_currentSearchFilter))
            {
                // The search is trimmed and matched as a case-insensitive substring of the name or
                // category, e.g. " porta " matches a family named "Porta Simples" or any family in
                // category "Portas".
                var search = _currentSearchFilter.Trim();
                items = items.Where(i =>
                    i.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    i.Category.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }

            // An empty result shows a message instead of cards: a sync hint when there is no
            // search, or the untrimmed search text when the search found nothing.
            if (items.Count == 0)
            {
                var emptyPanel = new StackPanel
                {
                    Margin = new Thickness(16, 40, 16, 16),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var icon = new TextBlock
                {
                    Text = "☁️",
                    FontSize = 32,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var msg = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(_currentSearchFilter)
                        ? "Nenhuma família encontrada na sua pasta .ALDADOR FAMILIAS.\nAdicione seus arquivos .RFA e clique em 'Sincronizar Drive' na aba Ferramentas."
                        : "Nenhuma família pessoal encontrada para \"" + _currentSearchFilter + "\".",
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    LineHeight = 18
                };
                msg.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

                emptyPanel.Children.Add(icon);
                emptyPanel.Children.Add(msg);
                FamiliesGridContainer.Children.Add(emptyPanel);
                return;
            }

            foreach (var item in items)
            {
                var card = CreatePersonalFamilyCard(item);
                FamiliesGridContainer.Children.Add(card);
            }

            // ActualWidth is 0 before the grid has been laid out; sizes are only adjusted once it
            // has a real width above 50.
            if (FamiliesGridContainer.ActualWidth > 50)
                AdjustCardSizes(FamiliesGridContainer.ActualWidth);
        }

        /// <summary>
        /// Builds one family card: thumbnail, file name, size line, insert button and drag-out
        /// support. Tag holds the item Id.
        /// </summary>
        private Border CreatePersonalFamilyCard(PersonalFamilyItem item)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(4),
                Padding = new Thickness(10),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = item.Id
            };

            card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

            var stack = new StackPanel();

            // Miniatura / Thumbnail Card
            var thumbnailGrid = new Grid
            {
                Height = 110,
                Margin = new Thickness(0, 0, 0, 8)
            };

            var thumbnailBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true
            };
            thumbnailBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");

            bool thumbLoaded = false;
            // The thumbnail file is only used if a path is set and the file exists; otherwise, or
            // if decoding throws, the packaged family icon below is shown.
            if (!string.IsNullOrWhiteSpace(item.ThumbnailPath) && File.Exists(item.ThumbnailPath))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(item.ThumbnailPath, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit, so the thumbnail file is not
                    // held open after the card is built.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only, and a frozen bitmap can be used across
                    // threads.
                    bmp.Freeze();

                    var img = new Image
                    {
                        Source = bmp,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    thumbnailBorder.Child = img;
                    thumbLoaded = true;
                }
                catch
                {
                    // Fallback dinâmico
                }
            }

            if (!thumbLoaded)
            {
                var img = new Image
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/ALDADOR.UI;component/Assets/Icons/revit_rfa_icon.png")),
                    Width = 60,
                    Height = 65,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The small fallback icon is scaled with high-quality resampling.
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                thumbnailBorder.Child = img;
            }

            thumbnailGrid.Children.Add(thumbnailBorder);
            stack.Children.Add(thumbnailGrid);

            // Nome da Família
            var fileName = item.FileName;
            // The caption prefers FileName and falls back to Name, adding ".rfa" when missing, so
            // "Porta" becomes "Porta.rfa" while "Porta.RFA" is left as is.
            if (string.IsNullOrWhiteSpace(fileName)) fileName = item.Name;
            if (!fileName.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)) fileName += ".rfa";

            var mainTxt = new TextBlock
            {
                Text = fileName,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = fileName,
                Margin = new Thickness(0, 0, 0, 2)
            };
            mainTxt.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            stack.Children.Add(mainTxt);

            string subTxtVal = item.FormattedSize;
            // Only in the "Todas" view, where cards from several categories mix, is the category
            // appended after the size, e.g. size text followed by " • Portas"; "Geral" and blank
            // categories are omitted.
            if (string.Equals(_selectedPersonalCategory, "Todas", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(item.Category) && item.Category != "Geral")
                {
                    subTxtVal += " • " + item.Category;
                }
            }

            var subTxt = new TextBlock
            {
                Text = subTxtVal,
                FontSize = 10.5,
                Margin = new Thickness(0, 0, 0, 8)
            };
            subTxt.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            stack.Children.Add(subTxt);

            var insertBtn = new Button();
            insertBtn.Style = (Style)FindResource("CardPillButtonStyle");
            insertBtn.Content = "Inserir →";
            insertBtn.HorizontalAlignment = HorizontalAlignment.Left;

            insertBtn.Click += async (s, e) =>
            {
                // Marks the click handled so it does not bubble further up the tree before the
                // family is loaded and placed.
                e.Handled = true;
                await LoadAndPlacePersonalFamilyAsync(item, insertBtn);
            };

            stack.Children.Add(insertBtn);
            card.Child = stack;

            // Drag & Drop para o Revit
            Point startPoint = new Point(0, 0);
            // startPoint is captured by both handlers, so each card keeps its own press position
            // for the drag test.
            card.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // Positions are taken relative to the window (null), and both handlers use the
                // same reference.
                startPoint = e.GetPosition(null);
            };

            card.PreviewMouseMove += (s, e) =>
            {
                // A drag only starts while the left button is held and the family has a local
                // cached file to hand over.
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && File.Exists(item.LocalCachedFilePath))
                {
                    Point currentPos = e.GetPosition(null);
                    Vector diff = startPoint - currentPos;

                    // The system drag thresholds keep ordinary clicks from starting a drag, e.g. a
                    // press at (100,50) moved to (106,50) gives |diff.X| = 6, which starts a drag
                    // only when it exceeds the horizontal minimum.
                    if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        string[] files = new string[] { item.LocalCachedFilePath };
                        // The cached file goes out as a single-entry FileDrop with the Copy
                        // effect, the same form a file dragged from the shell has.
                        var dataObject = new DataObject(DataFormats.FileDrop, files);
                        DragDrop.DoDragDrop(card, dataObject, DragDropEffects.Copy);
                    }
                }
            };

            return card;
        }
    }
}
