/*
 * Shows one floating, borderless notification window and redraws its whole card list from
 * NotificationService every time that service or the theme service raises a change event. The
 * static ShowOrActivate entry point keeps at most one window alive through _instance. The
 * constructor and the Closed handler subscribe and unsubscribe from both singleton events. A
 * single flag switches the same controls between the active feed and the trash, and every user
 * action is sent to the service rather than edited locally. The only local edits are in the update
 * download, which rewrites the notification item in place and asks the service to announce the
 * change so the normal redraw path shows progress.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ALDADOR.Core.Enums;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;
using ALDADOR.UI.Utils;

namespace ALDADOR.UI.Views
{
    /// <summary>
    /// Janela flutuante do Centro de Notificações — modo Lixeira e Temas incluídos.
    /// </summary>
    public partial class NotificationsWindow : Window
    {
        /// <summary>
        /// Holds the single open window; set before Show and reset to null in the Closed handler,
        /// so a closed window is never reused.
        /// </summary>
        private static NotificationsWindow _instance;
        /// <summary>
        /// Chooses which half of the shared controls RenderNotifications shows; starts false, so a
        /// newly created window always opens on the active feed.
        /// </summary>
        private bool _isViewingTrash = false;

        /// <summary>
        /// Call this instead of constructing the window so repeated requests focus the existing
        /// window instead of stacking copies.
        /// </summary>
        public static void ShowOrActivate()
        {
            // IsLoaded filters out a window that exists but has not been shown yet; only a loaded
            // window is restored and focused.
            if (_instance != null && _instance.IsLoaded)
            {
                if (_instance.WindowState == WindowState.Minimized)
                    _instance.WindowState = WindowState.Normal;

                _instance.Activate();
                _instance.Focus();
                return;
            }

            // The window is stored before the owner is set and Show is called, so the Closed
            // handler can always clear it.
            _instance = new NotificationsWindow();
            try
            {
                // Owning the window to the process main window keeps it above that window; any
                // failure here is swallowed and the window is then shown with no owner.
                var hwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (hwnd != IntPtr.Zero)
                    new System.Windows.Interop.WindowInteropHelper(_instance).Owner = hwnd;
            }
            catch { }

            // Show is modeless, so the call returns at once and the caller keeps running alongside
            // the window.
            _instance.Show();
        }

        /// <summary>
        /// The first render runs before the event subscriptions, so the window starts with the
        /// current list even if no change event ever arrives.
        /// </summary>
        public NotificationsWindow()
        {
            InitializeComponent();
            ApplyThemeColors();
            RenderNotifications();

            // Both services are singletons whose events hold a reference to this window until the
            // handlers are removed in Closed.
            ALDADOR.Core.Services.ThemeService.Instance.ThemeChanged += OnThemeChanged;
            NotificationService.Instance.NotificationsChanged += OnNotificationsChanged;

            // Unsubscribing here stops the singletons from keeping the closed window alive and
            // from redrawing into it after it has gone.
            Closed += (s, e) => {
                ALDADOR.Core.Services.ThemeService.Instance.ThemeChanged -= OnThemeChanged;
                NotificationService.Instance.NotificationsChanged -= OnNotificationsChanged;
                _instance = null;
                ALDADOR.UI.Utils.RevitWindowHelper.EnsureRevitEnabled();
            };
        }

        /// <summary>
        /// The event may come from any thread, so UI work is run directly on the window's thread or
        /// queued with BeginInvoke. Cards are rebuilt because they read brushes once through
        /// FindResource when they are created.
        /// </summary>
        private void OnThemeChanged(object sender, AppTheme e)
        {
            if (Dispatcher.CheckAccess())
            {
                ApplyThemeColors();
                RenderNotifications();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ApplyThemeColors();
                    RenderNotifications();
                }));
            }
        }

        /// <summary>
        /// Like the theme handler, this marshals the redraw onto the dispatcher. BeginInvoke does
        /// not block the thread that raised the event.
        /// </summary>
        private void OnNotificationsChanged(object sender, EventArgs e)
        {
            if (Dispatcher.CheckAccess())
            {
                RenderNotifications();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(RenderNotifications));
            }
        }

        /// <summary>
        /// Passes this window to ThemeManager with the theme the service reports right now;
        /// RenderNotifications has to run afterwards so the cards pick up the brushes.
        /// </summary>
        private void ApplyThemeColors()
        {
            var theme = ALDADOR.Core.Services.ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, theme);
        }

        /// <summary>
        /// Alterna a exibição para a lixeira de notificações.
        /// </summary>
        public void SetViewingTrash(bool viewingTrash)
        {
            _isViewingTrash = viewingTrash;
            RenderNotifications();
        }

        /// <summary>
        /// Every public path that changes what is visible ends here. The toggle label always shows
        /// the trash count, for example "🗑️ Lixeira (3)", even while the trash is open.
        /// </summary>
        public void RenderNotifications()
        {
            int trashCount = NotificationService.Instance.TrashCount;
            
            // Atualizar label do toggle na lixeira
            BtnToggleTrash.Content = $"🗑️ Lixeira ({trashCount})";

            // The four content panels sit in one Grid cell and overlap, so each mode also
            // collapses the empty-state panel of the other mode.
            if (_isViewingTrash)
            {
                // Configurar UI no modo Lixeira
                HeaderNormalPanel.Visibility     = Visibility.Collapsed;
                HeaderTrashPanel.Visibility      = Visibility.Visible;
                BtnMarkAllRead.Visibility        = Visibility.Collapsed;
                BtnBackFromTrash.Visibility      = Visibility.Visible;

                NotificationsContainer.Visibility = Visibility.Collapsed;
                TrashContainer.Visibility         = Visibility.Visible;
                EmptyStatePanel.Visibility        = Visibility.Collapsed;

                FooterNormalPanel.Visibility = Visibility.Collapsed;
                FooterTrashPanel.Visibility  = Visibility.Visible;
                // Picks the singular only for exactly one, for example 1 gives "1 item na lixeira"
                // and 0 or 2 give "0 itens" or "2 itens".
                TxtFooterStatus.Text = $"{trashCount} ite{(trashCount == 1 ? "m" : "ns")} na lixeira";

                RenderTrashItems();
            }
            else
            {
                // Configurar UI no modo Ativo
                HeaderNormalPanel.Visibility     = Visibility.Visible;
                HeaderTrashPanel.Visibility      = Visibility.Collapsed;
                BtnMarkAllRead.Visibility        = Visibility.Visible;
                BtnBackFromTrash.Visibility      = Visibility.Collapsed;

                NotificationsContainer.Visibility = Visibility.Visible;
                TrashContainer.Visibility         = Visibility.Collapsed;
                EmptyTrashPanel.Visibility        = Visibility.Collapsed;

                FooterNormalPanel.Visibility = Visibility.Visible;
                FooterTrashPanel.Visibility  = Visibility.Collapsed;
                TxtFooterStatus.Text = "⚡ Notificações sincronizadas em tempo real";

                RenderActiveItems();
            }
        }

        /// <summary>
        /// Rebuilds every active card from scratch on each call, so a card never holds state
        /// between redraws; the item objects from the service are the only source.
        /// </summary>
        private void RenderActiveItems()
        {
            NotificationsContainer.Children.Clear();
            var notifications = NotificationService.Instance.GetNotifications();
            // The badge uses the service's UnreadCount rather than counting the list, for example
            // 1 gives "1 nova" and 3 give "3 novas".
            int unread = NotificationService.Instance.UnreadCount;

            if (unread > 0)
            {
                BadgeUnreadHeader.Visibility = Visibility.Visible;
                TxtUnreadCount.Text = $"{unread} nova{(unread > 1 ? "s" : "")}";
            }
            else
            {
                BadgeUnreadHeader.Visibility = Visibility.Collapsed;
            }

            // The container is cleared before this check, so an empty list leaves no old cards
            // behind the empty-state message.
            if (notifications.Count == 0)
            {
                EmptyStatePanel.Visibility = Visibility.Visible;
                return;
            }

            EmptyStatePanel.Visibility = Visibility.Collapsed;

            foreach (var item in notifications)
            {
                UIElement card = CreateNotificationCard(item, isTrash: false);
                NotificationsContainer.Children.Add(card);
            }
        }

        /// <summary>
        /// Same clear-then-rebuild pattern as RenderActiveItems, with trash cards and the trash
        /// empty-state panel.
        /// </summary>
        private void RenderTrashItems()
        {
            TrashContainer.Children.Clear();
            var trashed = NotificationService.Instance.GetTrashNotifications();

            if (trashed.Count == 0)
            {
                EmptyTrashPanel.Visibility = Visibility.Visible;
                return;
            }

            EmptyTrashPanel.Visibility = Visibility.Collapsed;

            foreach (var item in trashed)
            {
                UIElement card = CreateNotificationCard(item, isTrash: true);
                TrashContainer.Children.Add(card);
            }
        }

        /// <summary>
        /// Builds one card from an item. Column 0 of the outer grid is sized to the 32px icon and
        /// column 1 takes the rest for the text. Trash cards always use the read look of a thin
        /// border and a semibold title. Only an unread active card gets the accent border at 1.5
        /// and a bold title.
        /// </summary>
        private UIElement CreateNotificationCard(NotificationItem item, bool isTrash)
        {
            var border = new Border
            {
                Background = (Brush)FindResource("CardBrush"),
                BorderBrush = (item.IsRead || isTrash) ? (Brush)FindResource("BorderBrush") : (Brush)FindResource("AccentBrush"),
                BorderThickness = new Thickness((item.IsRead || isTrash) ? 1 : 1.5),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Clicar marca como lido (apenas para notificações do feed ativo)
            if (!isTrash)
            {
                // The lambda captures this item, so the click marks the item the card was built
                // from. The resulting change event redraws the card in the read style.
                border.MouseLeftButtonUp += (s, e) =>
                {
                    if (!item.IsRead)
                        NotificationService.Instance.MarkAsRead(item.Id);
                };
            }

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Ícone circular
            var iconBorder = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
                Background = (Brush)FindResource("AccentLightBrush"),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            var iconTb = new TextBlock
            {
                Text = item.CategoryIcon,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconBorder.Child = iconTb;
            Grid.SetColumn(iconBorder, 0);
            grid.Children.Add(iconBorder);

            var bodyStack = new StackPanel();

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleTb = new TextBlock
            {
                Text = item.Title,
                FontWeight = (item.IsRead || isTrash) ? FontWeights.SemiBold : FontWeights.Bold,
                FontSize = 12,
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(titleTb, 0);
            headerGrid.Children.Add(titleTb);

            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Timestamp
            var timeTb = new TextBlock
            {
                Text = item.RelativeTime,
                FontSize = 10,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 0, 6, 0)
            };
            actionsPanel.Children.Add(timeTb);

            // Active cards get an optional unread dot and a move-to-trash button; trash cards get
            // only a restore button.
            if (!isTrash)
            {
                // Indicador Unread
                if (!item.IsRead)
                {
                    var dot = new Border
                    {
                        Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
                        Background = (Brush)FindResource("AccentBrush"),
                        Margin = new Thickness(0, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    actionsPanel.Children.Add(dot);
                }

                // Botão excluir (X) -> move p/ lixeira
                var delBorder = new Border
                {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Mover para lixeira"
                };
                var delTb = new TextBlock
                {
                    Text = "✕",
                    FontSize = 10,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                delBorder.Child = delTb;

                // Handled stops the event from bubbling to the card's own MouseLeftButtonUp, which
                // would otherwise also mark the item read as it moves to the trash.
                delBorder.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    NotificationService.Instance.MoveToTrash(item.Id);
                };

                actionsPanel.Children.Add(delBorder);
            }
            else
            {
                // Botão restaurar
                var restoreBorder = new Border
                {
                    Padding = new Thickness(6, 2, 6, 2),
                    CornerRadius = new CornerRadius(6),
                    Background = (Brush)FindResource("AccentLightBrush"),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Restaurar notificação"
                };
                var restoreTb = new TextBlock
                {
                    Text = "↩️ Restaurar",
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("AccentBrush")
                };
                restoreBorder.Child = restoreTb;

                // Handled is set here too; trash cards have no card-level click handler, so no
                // other handler runs.
                restoreBorder.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    NotificationService.Instance.RestoreFromTrash(item.Id);
                };

                actionsPanel.Children.Add(restoreBorder);
            }

            Grid.SetColumn(actionsPanel, 1);
            headerGrid.Children.Add(actionsPanel);
            bodyStack.Children.Add(headerGrid);

            // Mensagem
            var msgTb = new TextBlock
            {
                Text = item.Message,
                FontSize = 11,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, isTrash ? 0 : 6),
                LineHeight = 15
            };
            bodyStack.Children.Add(msgTb);

            // Botão de Ação
            if (!isTrash && !string.IsNullOrWhiteSpace(item.ActionText))
            {
                var actionBtn = new Button
                {
                    Content = item.ActionText,
                    Height = 26,
                    Padding = new Thickness(10, 0, 10, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = (Brush)FindResource("AccentBrush"),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 10.5,
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                // Replaces the default Button look with a Border that uses the button's own
                // Background and Padding through template bindings and has 6px rounded corners,
                // with the content centred. The template defines no triggers, so nothing changes
                // on hover or press.
                var template = new ControlTemplate(typeof(Button));
                var templateBorder = new FrameworkElementFactory(typeof(Border));
                templateBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
                templateBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
                templateBorder.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
                
                var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
                presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
                templateBorder.AppendChild(presenter);
                template.VisualTree = templateBorder;
                actionBtn.Template = template;

                // Handled is set before the action runs; ExecuteNotificationAction marks the item
                // read by itself, so it does not depend on the card's click handler.
                actionBtn.Click += (s, e) =>
                {
                    e.Handled = true;
                    ExecuteNotificationAction(item);
                };

                bodyStack.Children.Add(actionBtn);
            }

            Grid.SetColumn(bodyStack, 1);
            grid.Children.Add(bodyStack);
            border.Child = grid;

            return border;
        }

        /// <summary>
        /// Marks the item read first, then dispatches on the ActionType string. A type that matches
        /// no case does nothing beyond the read mark, for example "downloading" while an update
        /// download is running.
        /// </summary>
        private void ExecuteNotificationAction(NotificationItem item)
        {
            // Marca como lido
            NotificationService.Instance.MarkAsRead(item.Id);

            string type = item.ActionType;
            string payload = item.ActionPayload;

            switch (type)
            {
                case "open_url":
                    if (!string.IsNullOrWhiteSpace(payload)
                        && Uri.TryCreate(payload.Trim(), UriKind.Absolute, out var uri)
                        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        try
                        {
                            // UseShellExecute hands the URL to the system's default handler. Any
                            // exception from the launch is swallowed.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = uri.AbsoluteUri,
                                UseShellExecute = true
                            });
                        }
                        catch { }
                    }
                    break;

                case "open_subscription":
                    SubscriptionPlansWindow.ShowOrActivate();
                    break;

                case "open_tab_families":
                    // The window is closed before navigating, and its Closed handler removes both
                    // subscriptions at that point. If MainDockablePageView.Current is null, only
                    // the close happens.
                    Close();
                    var dockablePage = MainDockablePageView.Current;
                    dockablePage?.NavigateToFamiliesTab("Novas", payload);
                    break;

                case "download_update":
                    // The task is discarded, so this click returns at once and the download's
                    // progress and outcome reach the user only through the item edits inside
                    // HandleUpdateDownloadAsync.
                    _ = HandleUpdateDownloadAsync(item);
                    break;
            }
        }

        /// <summary>
        /// Edits the shared item in place and calls NotifyChangedPublic after each edit, so the
        /// normal NotificationsChanged redraw shows the new text. With a blank payload it returns
        /// before changing anything.
        /// </summary>
        private async Task HandleUpdateDownloadAsync(NotificationItem item)
        {
            if (string.IsNullOrWhiteSpace(item.ActionPayload))
            {
                return;
            }

            // Feedback visual de progresso na notificação
            item.ActionText = "⏳ Baixando...";
            // The type is switched away from "download_update" so a second click on "⏳
            // Baixando..." does not start a second download.
            item.ActionType = "downloading";
            NotificationService.Instance.NotifyChangedPublic();

            try
            {
                // Progress: atualiza o texto do botão com a porcentagem
                var progress = new Progress<int>(pct =>
                {
                    // Progress<int> reports through the synchronization context captured when it
                    // is built. Dispatcher.Invoke keeps the item edit and the notify on the
                    // window's thread in any case, for example a report of 42 turns the button
                    // into "⏳ 42%".
                    Dispatcher.Invoke(() =>
                    {
                        item.ActionText = $"⏳ {pct}%";
                        NotificationService.Instance.NotifyChangedPublic();
                    });
                });

                await UpdateService.Instance.DownloadAndPrepareAsync(
                    item.ActionPayload,
                    progress);

                // Sucesso
                item.Title = "✅ Atualização pronta!";
                item.Message = "Feche e reabra o Revit para aplicar a nova versão do ALDADOR.";
                // Nulling ActionText removes the button from the card, and nulling ActionType
                // means that even an old card's button would hit no case.
                item.ActionText = null;
                item.ActionType = null;
                NotificationService.Instance.NotifyChangedPublic();
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                item.ActionText = "⬇  Baixar Atualização";
                // Restoring "download_update" lets the same card's button start a new attempt,
                // with the message replaced by the error text.
                item.ActionType = "download_update";
                item.Message = "Erro ao baixar. Verifique sua conexão e tente novamente.";
                NotificationService.Instance.NotifyChangedPublic();
            }
        }

        /// <summary>
        /// The window has WindowStyle None and no title bar, so the header border is the drag
        /// handle. DragMove is called only for the left button, which is the button it requires.
        /// </summary>
        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void BtnClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void BtnMarkAllRead_Click(object sender, RoutedEventArgs e)
        {
            NotificationService.Instance.MarkAllAsRead();
        }

        /// <summary>
        /// Switching views changes no service data, so no change event will fire and the redraw is
        /// requested directly.
        /// </summary>
        private void BtnToggleTrash_Click(object sender, RoutedEventArgs e)
        {
            _isViewingTrash = true;
            RenderNotifications();
        }

        private void BtnBackFromTrash_Click(object sender, RoutedEventArgs e)
        {
            _isViewingTrash = false;
            RenderNotifications();
        }

        /// <summary>
        /// Nothing here redraws the window; the card list updates only through
        /// NotificationsChanged, and the same applies to restore-all and mark-all-read.
        /// </summary>
        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            NotificationService.Instance.MoveAllToTrash();
        }

        private void BtnRestoreAll_Click(object sender, RoutedEventArgs e)
        {
            NotificationService.Instance.RestoreAllFromTrash();
        }

        /// <summary>
        /// Asks for a Yes or No confirmation first; closing the box or choosing No leaves the trash
        /// untouched.
        /// </summary>
        private void BtnEmptyTrash_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Deseja realmente esvaziar a lixeira de notificações?\nEsta ação não poderá ser desfeita.",
                "ALDADOR — Esvaziar Lixeira",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                NotificationService.Instance.EmptyTrash();
            }
        }
    }
}
