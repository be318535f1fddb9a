/*
 * Drives the time-tracking section of a docked page: it swaps the page's browser controls for the
 * tracking views, switches between the overview and profile sub-tabs, and paints status, totals,
 * milestones and live session data. Every value it shows comes from the shared NexClockService
 * configuration and the NexClockTracker instance, so the panel only reflects state held elsewhere.
 * The checkbox and play/pause handlers change that state through the service and then repaint the
 * badge and stats. EnterNexClockMode sets the sub-tab before loading, and LoadNexClockUI fans out
 * to the badge, goals, live-stats and list renderers. Each UI element is null-checked, so a
 * missing element only skips its own step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ALDADOR.Core.Services;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        /// <summary>
        /// Sets the mode flag, hides every browser-mode control, then shows the tracking header,
        /// nav bar and view. SwitchNexClockSubTab runs before LoadNexClockUI, so the active sub-tab
        /// is always Overview while loading and the profile loader inside LoadNexClockUI is skipped
        /// on entry.
        /// </summary>
        public void EnterNexClockMode()
        {
            _isNexClockMode = true;

            // Esconder controles do Browser (Chroma Tabs)
            if (SearchBoxContainer != null) SearchBoxContainer.Visibility = Visibility.Collapsed;
            if (HeaderChromaTabsTitle != null) HeaderChromaTabsTitle.Visibility = Visibility.Collapsed;
            if (NavBar != null) NavBar.Visibility = Visibility.Collapsed;
            if (ChromaTabsNavBar != null) ChromaTabsNavBar.Visibility = Visibility.Collapsed;
            if (ViewHome != null) ViewHome.Visibility = Visibility.Collapsed;
            if (ViewFamilies != null) ViewFamilies.Visibility = Visibility.Collapsed;
            if (ViewTextures != null) ViewTextures.Visibility = Visibility.Collapsed;
            if (ViewTools != null) ViewTools.Visibility = Visibility.Collapsed;
            if (ViewTutorials != null) ViewTutorials.Visibility = Visibility.Collapsed;
            if (ViewChromaTabs != null) ViewChromaTabs.Visibility = Visibility.Collapsed;

            // Mostrar controles do NEXClock
            if (HeaderNexClockTitle != null) HeaderNexClockTitle.Visibility = Visibility.Visible;
            if (NexClockNavBar != null) NexClockNavBar.Visibility = Visibility.Visible;
            if (ViewNexClock != null) ViewNexClock.Visibility = Visibility.Visible;

            // Inicializar sub-abas default
            SwitchNexClockSubTab("Overview");
            LoadNexClockUI();
        }

        /// <summary>
        /// Clears the mode flag and restores only the search box and the main nav bar. The content
        /// views and the browser title and tab bar stay collapsed here; the back handler calls
        /// SwitchTab with Tools right after this to choose what is shown.
        /// </summary>
        private void ExitNexClockMode()
        {
            _isNexClockMode = false;

            // Mostrar controles do Browser (Chroma Tabs)
            if (SearchBoxContainer != null) SearchBoxContainer.Visibility = Visibility.Visible;
            if (HeaderNexClockTitle != null) HeaderNexClockTitle.Visibility = Visibility.Collapsed;
            if (NavBar != null) NavBar.Visibility = Visibility.Visible;
            if (NexClockNavBar != null) NexClockNavBar.Visibility = Visibility.Collapsed;
            if (ViewNexClock != null) ViewNexClock.Visibility = Visibility.Collapsed;
        }

        private void OnNexClockTabOverviewClicked(object sender, MouseButtonEventArgs e)
        {
            SwitchNexClockSubTab("Overview");
        }

        private void OnNexClockTabProfileClicked(object sender, MouseButtonEventArgs e)
        {
            SwitchNexClockSubTab("Profile");
        }

        /// <summary>
        /// Any value other than Overview takes the profile branch. The chosen name is stored first,
        /// so LoadNexClockUI and the live-stats refresh know which panel to update. FindResource
        /// gives the themed brush, and the ?? fallback is used when the resource is not a Brush.
        /// The active tab gets the card background and bold accent text, and the other tab gets a
        /// transparent background with secondary text. Only the profile branch loads data, through
        /// LoadNexClockProfileUI.
        /// </summary>
        private void SwitchNexClockSubTab(string subTab)
        {
            _activeNexClockSubTab = subTab;
            if (subTab == "Overview")
            {
                if (PanelNexClockOverview != null) PanelNexClockOverview.Visibility = Visibility.Visible;
                if (PanelNexClockProfile != null) PanelNexClockProfile.Visibility = Visibility.Collapsed;

                if (BtnNexClockTabOverview != null) BtnNexClockTabOverview.Background = FindResource("CardBrush") as Brush ?? Brushes.White;
                if (TextNexClockTabOverview != null)
                {
                    TextNexClockTabOverview.Foreground = FindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
                    TextNexClockTabOverview.FontWeight = FontWeights.Bold;
                }

                if (BtnNexClockTabProfile != null) BtnNexClockTabProfile.Background = Brushes.Transparent;
                if (TextNexClockTabProfile != null)
                {
                    TextNexClockTabProfile.Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
                    TextNexClockTabProfile.FontWeight = FontWeights.SemiBold;
                }
            }
            else
            {
                if (PanelNexClockOverview != null) PanelNexClockOverview.Visibility = Visibility.Collapsed;
                if (PanelNexClockProfile != null) PanelNexClockProfile.Visibility = Visibility.Visible;

                if (BtnNexClockTabProfile != null) BtnNexClockTabProfile.Background = FindResource("CardBrush") as Brush ?? Brushes.White;
                if (TextNexClockTabProfile != null)
                {
                    TextNexClockTabProfile.Foreground = FindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
                    TextNexClockTabProfile.FontWeight = FontWeights.Bold;
                }

                if (BtnNexClockTabOverview != null) BtnNexClockTabOverview.Background = Brushes.Transparent;
                if (TextNexClockTabOverview != null)
                {
                    TextNexClockTabOverview.Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
                    TextNexClockTabOverview.FontWeight = FontWeights.SemiBold;
                }
                LoadNexClockProfileUI();
            }
        }

        private void OnOpenNexClockClicked(object sender, RoutedEventArgs e)
        {
            EnterNexClockMode();
        }

        private void OnNexClockBackClicked(object sender, RoutedEventArgs e)
        {
            ExitNexClockMode();
            // Retornar para a aba Tools
            SwitchTab("Tools");
        }

        /// <summary>
        /// IsChecked == true treats an unchecked or indeterminate checkbox as off. The config is
        /// read after SetEnabled, so the badge shows whatever enabled and paused state the service
        /// holds once the change is applied.
        /// </summary>
        private void OnNexClockActiveChanged(object sender, RoutedEventArgs e)
        {
            bool isActive = ChkNexClockActive.IsChecked == true;
            ALDADOR.Core.Services.NexClockService.Instance.SetEnabled(isActive);
            
            var config = ALDADOR.Core.Services.NexClockService.Instance.CurrentConfig;
            UpdateNexClockStatusBadge(config.IsEnabled, config.IsPaused);

            UpdateFooterNexClockLiveStats();
        }

        /// <summary>
        /// Does nothing while tracking is disabled, which matches the button being disabled in that
        /// state. The badge gets the newly computed paused value directly and does not reread the
        /// config after SetPaused.
        /// </summary>
        private void OnHeroNexClockPlayPauseClicked(object sender, RoutedEventArgs e)
        {
            var config = ALDADOR.Core.Services.NexClockService.Instance.CurrentConfig;
            if (!config.IsEnabled) return;

            bool newPausedState = !config.IsPaused;
            ALDADOR.Core.Services.NexClockService.Instance.SetPaused(newPausedState);

            UpdateNexClockStatusBadge(config.IsEnabled, newPausedState);

            UpdateFooterNexClockLiveStats();
        }

        /// <summary>
        /// Disabled takes precedence over paused, so the badge has three outcomes: disabled, paused
        /// and actively tracking. The label and dot are painted only when both elements exist,
        /// while the play/pause button is handled separately.
        /// </summary>
        private void UpdateNexClockStatusBadge(bool isEnabled, bool isPaused)
        {
            if (TextNexClockStatus != null && DotNexClockStatus != null)
            {
                if (!isEnabled)
                {
                    TextNexClockStatus.Text = "Desativado";
                    TextNexClockStatus.Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
                    DotNexClockStatus.Fill = new SolidColorBrush(Color.FromRgb(156, 163, 175));
                }
                else if (isPaused)
                {
                    TextNexClockStatus.Text = "Pausado";
                    TextNexClockStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                    DotNexClockStatus.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                }
                else
                {
                    TextNexClockStatus.Text = "Rastreamento Ativo";
                    TextNexClockStatus.Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
                    DotNexClockStatus.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                }
            }

            // With tracking off, the button is disabled and dimmed to half opacity, and it is
            // reset to its pause label and icon, with a tooltip pointing the user to the checkbox.
            // With tracking on, the label, icon and tooltip offer resume when paused and pause
            // otherwise.
            if (BtnHeroNexClockPlayPause != null)
            {
                BtnHeroNexClockPlayPause.IsEnabled = isEnabled;
                if (!isEnabled)
                {
                    BtnHeroNexClockPlayPause.Opacity = 0.5;
                    if (TextHeroNexClockPlayPause != null) TextHeroNexClockPlayPause.Text = "Pausar";
                    if (IconHeroNexClockPlayPause != null) IconHeroNexClockPlayPause.Text = "⏸";
                    BtnHeroNexClockPlayPause.ToolTip = "Ative o NexClock no checkbox acima para poder iniciar";
                }
                else
                {
                    BtnHeroNexClockPlayPause.Opacity = 1.0;
                    if (isPaused)
                    {
                        if (TextHeroNexClockPlayPause != null) TextHeroNexClockPlayPause.Text = "Retomar";
                        if (IconHeroNexClockPlayPause != null) IconHeroNexClockPlayPause.Text = "▶";
                        BtnHeroNexClockPlayPause.ToolTip = "Retomar contagem de tempo de uso no Revit";
                    }
                    else
                    {
                        if (TextHeroNexClockPlayPause != null) TextHeroNexClockPlayPause.Text = "Pausar";
                        if (IconHeroNexClockPlayPause != null) IconHeroNexClockPlayPause.Text = "⏸";
                        BtnHeroNexClockPlayPause.ToolTip = "Pausar contagem temporariamente (almoço, reunião, etc.)";
                    }
                }
            }
        }

        /// <summary>
        /// Flips between the productivity and goals panels of the hero card; UpdateHeroModeDisplay
        /// does the repaint.
        /// </summary>
        private void OnToggleHeroModeClicked(object sender, RoutedEventArgs e)
        {
            _isHeroGoalsMode = !_isHeroGoalsMode;
            UpdateHeroModeDisplay();
        }

        /// <summary>
        /// Returns early unless both hero panels exist, and the mode flag is left unchanged in that
        /// case. Goal values are recomputed only when switching into goals mode. The toggle button
        /// shows the icon and label of the mode it would switch to.
        /// </summary>
        private void UpdateHeroModeDisplay()
        {
            if (PanelHeroProductivityView == null || PanelHeroGoalsView == null)
                return;

            var config = ALDADOR.Core.Services.NexClockService.Instance.CurrentConfig;

            if (_isHeroGoalsMode)
            {
                PanelHeroProductivityView.Visibility = Visibility.Collapsed;
                PanelHeroGoalsView.Visibility = Visibility.Visible;

                if (TextToggleHeroModeIcon != null) TextToggleHeroModeIcon.Text = "⏱";
                if (TextToggleHeroModeLabel != null) TextToggleHeroModeLabel.Text = "Produtividade";

                UpdateNexClockHeroGoals(config);
            }
            else
            {
                PanelHeroProductivityView.Visibility = Visibility.Visible;
                PanelHeroGoalsView.Visibility = Visibility.Collapsed;

                if (TextToggleHeroModeIcon != null) TextToggleHeroModeIcon.Text = "🎯";
                if (TextToggleHeroModeLabel != null) TextToggleHeroModeLabel.Text = "Metas";
            }
        }

        /// <summary>
        /// Converts total tracked seconds to hours and picks the first milestone still above that
        /// total. For example, 90000 s gives 25 h, so the next goal is 100 h and progress is 25.0%.
        /// Exactly 10 h is not below 10, so the goal becomes 24 h, and the 10 h badge unlocks
        /// because it uses &gt;=. At 1000 h or more, no milestone matches, the goal stays at 1000
        /// and progress is clamped to 100.
        /// </summary>
        private void UpdateNexClockHeroGoals(ALDADOR.Core.Models.NexClockConfig config)
        {
            if (TextNexClockNextGoalLabel == null || TextNexClockGoalProgressPct == null)
                return;

            double totalHours = config.TotalSeconds / 3600.0;
            double[] milestones = { 10.0, 24.0, 100.0, 500.0, 1000.0 };

            double nextGoal = 1000.0;
            for (int i = 0; i < milestones.Length; i++)
            {
                if (totalHours < milestones[i])
                {
                    nextGoal = milestones[i];
                    break;
                }
            }

            TextNexClockNextGoalLabel.Text = $"{nextGoal:0} Horas";

            // Clamped to the 0–100 range, so a negative total shows 0% and totals past the goal
            // show 100%.
            double progressPct = nextGoal > 0 ? Math.Min(100.0, Math.Max(0, (totalHours / nextGoal) * 100.0)) : 100;
            TextNexClockGoalProgressPct.Text = $"{progressPct:F1}% concluído";

            if (ColNexClockGoalProgressBar != null && ColNexClockGoalRemainingBar != null)
            {
                // The progress column keeps at least 0.1 star weight, and the remaining column
                // takes what is left of 100. At 0% the split is 0.1 to 99.9, and at 100% it is 100
                // to 0.
                double progStar = Math.Max(0.1, progressPct);
                double remStar = Math.Max(0, 100.0 - progStar);

                ColNexClockGoalProgressBar.Width = new GridLength(progStar, GridUnitType.Star);
                ColNexClockGoalRemainingBar.Width = new GridLength(remStar, GridUnitType.Star);
            }

            // Atualizar badges de conquistas
            UpdateMilestoneBadgeStyle(BadgeMilestone10h, totalHours >= 10.0);
            UpdateMilestoneBadgeStyle(BadgeMilestone24h, totalHours >= 24.0);
            UpdateMilestoneBadgeStyle(BadgeMilestone100h, totalHours >= 100.0);
            UpdateMilestoneBadgeStyle(BadgeMilestone500h, totalHours >= 500.0);
            UpdateMilestoneBadgeStyle(BadgeMilestone1000h, totalHours >= 1000.0);
        }

        /// <summary>
        /// Null badges are ignored. Unlocked badges get full opacity with a green border and a
        /// translucent green fill. Locked badges are dimmed to 0.55 and use the themed border and
        /// surface brushes, falling back to fixed brushes when those resources are not Brushes.
        /// </summary>
        private void UpdateMilestoneBadgeStyle(Border badge, bool unlocked)
        {
            if (badge == null) return;
            if (unlocked)
            {
                badge.Opacity = 1.0;
                badge.BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // Verde
                badge.Background = new SolidColorBrush(Color.FromArgb(37, 16, 185, 129)); // Verde translúcido
            }
            else
            {
                badge.Opacity = 0.55;
                badge.BorderBrush = FindResource("BorderBrush") as Brush ?? Brushes.LightGray;
                badge.Background = FindResource("SurfaceBrush") as Brush ?? Brushes.Transparent;
            }
        }

        /// <summary>
        /// Full refresh of the tracking view. It syncs the checkbox, badge, user name, totals,
        /// session count and active/idle bar, then the hero card, live stats, versions accordion
        /// and recent sessions, and finally the profile when that sub-tab is active. Any exception
        /// ends the whole refresh silently, so steps after a failing one are not painted.
        /// </summary>
        private void LoadNexClockUI()
        {
            try
            {
                var config = ALDADOR.Core.Services.NexClockService.Instance.CurrentConfig;

                // Setting IsChecked from code can raise the checkbox's changed event if one is
                // wired to OnNexClockActiveChanged, which would pass the current enabled value
                // back to SetEnabled.
                if (ChkNexClockActive != null)
                {
                    ChkNexClockActive.IsChecked = config.IsEnabled;
                }

                UpdateNexClockStatusBadge(config.IsEnabled, config.IsPaused);

                // Exibir nome do usuário real do Autodesk / Revit / Windows
                if (TextNexClockAutodeskUser != null)
                {
                    // The null-conditional yields null when there is no current bridge or it has
                    // no username, and the ?? then falls back to the operating-system login name.
                    string bridgeUser = ALDADOR.Core.Services.RevitBridge.Current?.AutodeskUsername;
                    string detectedUser = System.Environment.UserName;
                    string username = bridgeUser ?? detectedUser;
                    TextNexClockAutodeskUser.Text = username;
                }

                if (TextNexClockTotalHours != null)
                {
                    TextNexClockTotalHours.Text = config.FormattedTotalDuration;
                }

                // A null session list counts as zero sessions.
                int totalSessions = config.Sessions != null ? config.Sessions.Count : 0;
                if (TextNexClockTotalSessions != null)
                {
                    TextNexClockTotalSessions.Text = $"{totalSessions} sessões registradas em todas as versões do Revit";
                }

                double activePct = config.ActivePercentage;
                double idlePct = config.IdlePercentage;

                // With no data, both percentages can be zero, which would leave both star columns
                // at zero weight; forcing 100/0 draws the bar as fully active. The adjusted
                // numbers are also the ones printed beside the durations.
                if (activePct <= 0 && idlePct <= 0)
                {
                    activePct = 100;
                    idlePct = 0;
                }

                if (ColNexClockActiveBar != null && ColNexClockIdleBar != null)
                {
                    ColNexClockActiveBar.Width = new GridLength(activePct, GridUnitType.Star);
                    ColNexClockIdleBar.Width = new GridLength(idlePct, GridUnitType.Star);
                }

                if (TextNexClockActiveDuration != null)
                {
                    TextNexClockActiveDuration.Text = $"{config.FormattedActiveDuration} ({activePct:F1}%)";
                }

                if (TextNexClockIdleDuration != null)
                {
                    TextNexClockIdleDuration.Text = $"{config.FormattedIdleDuration} ({idlePct:F1}%)";
                }

                // Atualizar painel interativo de Metas / Produtividade do Hero Card
                UpdateHeroModeDisplay();
                // UpdateHeroModeDisplay already refreshes goals when the card is in goals mode;
                // this call keeps goal values current even while the productivity view is showing.
                UpdateNexClockHeroGoals(config);

                // Atualizar Dashboard de Monitoramento em Tempo Real
                UpdateNexClockLiveStats();

                // Renderizar Acordeão de Versões
                RenderNexClockVersionsAccordion(config);

                // Renderizar Lista de Sessões Recentes
                RenderNexClockRecentSessions(config);

                // Carregar Perfil de Produtividade se no perfil
                if (_activeNexClockSubTab == "Profile")
                {
                    LoadNexClockProfileUI();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Queues the refresh on the page's dispatcher with BeginInvoke, so UI elements are touched
        /// only on their owning thread and the caller returns before anything is painted. Unlike
        /// LoadNexClockUI, it prints the config percentages as they are, without the 100/0
        /// fallback. Exceptions inside the queued work are swallowed.
        /// </summary>
        private void UpdateNexClockLiveStats()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var tracker = ALDADOR.UI.Utils.NexClockTracker.Instance;
                    var fileRecord = tracker.CurrentFileRecord;
                    var config = ALDADOR.Core.Services.NexClockService.Instance.CurrentConfig;

                    // Atualizar totais globais (Hero + Overview)
                    if (TextNexClockTotalHours != null)
                    {
                        TextNexClockTotalHours.Text = config.FormattedTotalDuration;
                    }
                    if (TextNexClockActiveDuration != null)
                    {
                        TextNexClockActiveDuration.Text = $"{config.FormattedActiveDuration} ({config.ActivePercentage:F1}%)";
                    }
                    if (TextNexClockIdleDuration != null)
                    {
                        TextNexClockIdleDuration.Text = $"{config.FormattedIdleDuration} ({config.IdlePercentage:F1}%)";
                    }

                    // Atualizar painel de metas durante o rastreamento
                    UpdateNexClockHeroGoals(config);

                    // Atualizar dashboard de monitoramento em tempo real (sessão atual)
                    if (fileRecord != null)
                    {
                        if (TextCurrentDocTitle != null)
                        {
                            // A blank or whitespace file name shows the no-active-document label
                            // instead.
                            string name = string.IsNullOrWhiteSpace(fileRecord.FileName) ? "Sem Documento Ativo" : fileRecord.FileName;
                            TextCurrentDocTitle.Text = name;
                        }

                        if (BadgeCurrentDocType != null)
                        {
                            BadgeCurrentDocType.Text = fileRecord.DocType;
                        }

                        // Case-insensitive match on the activity group; any other value, including
                        // null, is shown as modeling, with the second color set.
                        bool isDoc = string.Equals(fileRecord.ActivityGroup, "Documentando", StringComparison.OrdinalIgnoreCase);

                        if (TextCurrentActivity != null)
                        {
                            TextCurrentActivity.Text = isDoc ? "📄 Documentando" : "📐 Modelando";
                            TextCurrentActivity.Foreground = isDoc
                                ? new SolidColorBrush(Color.FromRgb(99, 102, 241))
                                : new SolidColorBrush(Color.FromRgb(16, 185, 129));
                        }

                        if (BadgeCurrentActivity != null)
                        {
                            BadgeCurrentActivity.Background = isDoc
                                ? new SolidColorBrush(Color.FromArgb(40, 99, 102, 241))
                                : new SolidColorBrush(Color.FromArgb(40, 16, 185, 129));
                        }

                        if (TextCurrentViewName != null)
                        {
                            // Joins the optional activity detail and the view name with a bullet.
                            // Detail "A" and view "B" give "A • B"; a blank detail gives just the
                            // view, and a blank view falls back to the main-view label.
                            string actDetail = string.IsNullOrWhiteSpace(fileRecord.ActivityDetail) ? "" : fileRecord.ActivityDetail + " • ";
                            string view = string.IsNullOrWhiteSpace(fileRecord.ViewName) ? "Vista Principal" : fileRecord.ViewName;
                            TextCurrentViewName.Text = actDetail + view;
                        }

                        if (TextCurrentSessionActive != null)
                        {
                            // Per-document active and idle seconds use the same FormatSeconds
                            // helper as session records, so they read in the same format as the
                            // totals.
                            TextCurrentSessionActive.Text = ALDADOR.Core.Models.NexClockSession.FormatSeconds(fileRecord.ActiveSeconds);
                        }

                        if (TextCurrentSessionIdle != null)
                        {
                            TextCurrentSessionIdle.Text = ALDADOR.Core.Models.NexClockSession.FormatSeconds(fileRecord.IdleSeconds);
                        }
                    }

                    // The live dot and label follow the tracker's current-session flag, not the
                    // paused setting, so a session can show standby while tracking is enabled.
                    bool isActive = tracker.IsCurrentSessionActive;
                    if (DotLiveStatus != null && TextLiveSessionState != null)
                    {
                        if (isActive)
                        {
                            DotLiveStatus.Fill = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                            TextLiveSessionState.Text = "SESSÃO ATIVA (EM USO NO REVIT)";
                            TextLiveSessionState.Foreground = FindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
                        }
                        else
                        {
                            DotLiveStatus.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                            TextLiveSessionState.Text = "STANDBY / EM ESPERA";
                            TextLiveSessionState.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                        }
                    }

                    // Atualizar painel de Perfil se aberto
                    if (_activeNexClockSubTab == "Profile")
                    {
                        if (TextProfileTotalHours != null)
                        {
                            TextProfileTotalHours.Text = config.FormattedTotalDuration;
                        }
                        if (TextProfileProductivityPct != null)
                        {
                            TextProfileProductivityPct.Text = $"{config.ActivePercentage:F1}%";
                        }
                    }
                }
                catch { }
            }));
        }
    }
}
