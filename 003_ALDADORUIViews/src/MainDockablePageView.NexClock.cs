/*
 * Rebuilds the time-tracking side panel from a config's work sessions, one collapsible card per
 * local calendar day with the newest day first. Each card header sums productive and standby
 * seconds for that day and shows whether any session is still active. It also carries buttons that
 * hand the day's sessions to the report service for a PDF, or ask the tracking service to delete
 * that day's detailed sessions and then reload the profile view. The card body lists every file
 * record from those sessions, newest opening first, and is hidden until the header is clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        /// <summary>
        /// Tears down and rebuilds the whole list on every call, so it can be called again after
        /// data changes without duplicating cards; it does nothing if the target panel does not
        /// exist yet.
        /// </summary>
        private void RenderNexClockWorkSessions(NexClockConfig config)
        {
            if (PanelNexClockWorkSessionsList == null) return;
            // Clearing first is what makes repeated calls idempotent; without it each refresh
            // would append a second copy of every day card.
            PanelNexClockWorkSessionsList.Children.Clear();

            var sessions = config.WorkSessions;
            // A null list and an empty list are treated alike: a single placeholder card is shown
            // and the method returns before any grouping.
            if (sessions == null || sessions.Count == 0)
            {
                var emptyBorder = new Border
                {
                    Background = FindResource("SurfaceBrush") as Brush ?? Brushes.WhiteSmoke,
                    BorderBrush = FindResource("BorderBrush") as Brush ?? Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(16, 20, 16, 20),
                    Margin = new Thickness(2, 0, 2, 8)
                };

                var emptyPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                var emptyIcon = new TextBlock { Text = "⏱\uFE0F", FontSize = 24, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
                var emptyText = new TextBlock
                {
                    Text = "Nenhuma sessão de trabalho registrada ainda.\nTrabalhe nos seus projetos e famílias no Revit para acompanhar seu progresso.",
                    FontSize = 11.5,
                    Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    LineHeight = 16
                };
                emptyPanel.Children.Add(emptyIcon);
                emptyPanel.Children.Add(emptyText);
                emptyBorder.Child = emptyPanel;
                PanelNexClockWorkSessionsList.Children.Add(emptyBorder);
                return;
            }

            // Sessions are bucketed by the local calendar date of their start, so a session that
            // crosses midnight belongs entirely to the day it began; for example, a start of 02:30
            // UTC on a machine at UTC-3 lands on the previous local day at 23:30.
            var groupedSessions = sessions
                .GroupBy(ws => ws.StartTime.ToLocalTime().Date)
                .OrderByDescending(g => g.Key)
                .ToList();

            // The user is read once, before the loop, and shared by every day's PDF button; the
            // fallbacks keep the report call from receiving nulls when no one is signed in.
            var currentUser = UserService.Instance.CurrentUser;
            string displayName = currentUser?.FullName ?? "Usuário ALDADOR";
            string userEmail = currentUser?.Email ?? "perfil@empresa.example";

            foreach (var group in groupedSessions)
            {
                DateTime dayDate = group.Key;
                List<NexClockWorkSession> sessionsInDay = group.ToList();

                // Day totals are plain sums over that day's sessions, and the total is active plus
                // idle; for example, sessions with 600 and 1200 active seconds and 300 idle
                // seconds give 1800 productive, 300 standby and 2100 in total before formatting.
                long dayActiveSeconds = sessionsInDay.Sum(s => s.ActiveSeconds);
                long dayIdleSeconds = sessionsInDay.Sum(s => s.IdleSeconds);
                string dayDurationTotalStr = NexClockSession.FormatMinutesAndSeconds(dayActiveSeconds + dayIdleSeconds);
                string dayActiveStr = NexClockSession.FormatMinutesAndSeconds(dayActiveSeconds);
                string dayIdleStr = NexClockSession.FormatMinutesAndSeconds(dayIdleSeconds);

                // One still-running session is enough to mark the whole day as active, which
                // drives both the highlighted border and the badge below.
                bool containsActiveSession = sessionsInDay.Any(s => s.IsActiveSession);
                // The comparison with DateTime.Today works because the group key is already a
                // local date at midnight; every other day shows its date with the abbreviated
                // weekday name.
                string dayTitle = dayDate == DateTime.Today ? $"Hoje, {dayDate:dd/MM/yyyy}" : dayDate.ToString("dd/MM/yyyy (ddd)");

                var dayCard = new Border
                {
                    Background = FindResource("CardBrush") as Brush ?? Brushes.White,
                    BorderBrush = containsActiveSession ? new SolidColorBrush(Color.FromArgb(128, 16, 185, 129)) : (FindResource("BorderBrush") as Brush ?? Brushes.LightGray),
                    BorderThickness = new Thickness(containsActiveSession ? 1.5 : 1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12),
                    Margin = new Thickness(2, 0, 2, 10)
                };

                var cardStack = new StackPanel();

                // --- HEADER DO CARD DO DIA (CLICÁVEL) ---
                var headerGrid = new Grid { Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
                // The star column takes the remaining width for the date and summary, and the auto
                // column keeps the badge and buttons at their natural size on the right.
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var leftSide = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var tbDayDate = new TextBlock
                {
                    Text = $"📅 {dayTitle}",
                    FontWeight = FontWeights.Bold,
                    FontSize = 12.5,
                    Foreground = FindResource("TextPrimaryBrush") as Brush ?? Brushes.Black
                };
                var tbDaySummary = new TextBlock
                {
                    Text = $"Total: {dayDurationTotalStr}  (Produtivo {dayActiveStr} • Standby {dayIdleStr})",
                    FontSize = 10.5,
                    Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                leftSide.Children.Add(tbDayDate);
                leftSide.Children.Add(tbDaySummary);
                Grid.SetColumn(leftSide, 0);
                headerGrid.Children.Add(leftSide);

                var rightSide = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

                var badgeBorder = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 2.5, 6, 2.5), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                var badgeText = new TextBlock { FontSize = 9.5, FontWeight = FontWeights.Bold };
                // The badge reflects only the containsActiveSession flag computed above; there is
                // no third state.
                if (containsActiveSession)
                {
                    badgeBorder.Background = new SolidColorBrush(Color.FromArgb(37, 16, 185, 129));
                    badgeText.Text = "● ATIVO";
                    badgeText.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                }
                else
                {
                    badgeBorder.Background = FindResource("SurfaceBrush") as Brush ?? Brushes.WhiteSmoke;
                    badgeText.Text = "CONCLUÍDO";
                    badgeText.Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
                }
                badgeBorder.Child = badgeText;
                rightSide.Children.Add(badgeBorder);

                // BOTÃO PDF BAIXAR
                var btnPdfDay = new Button
                {
                    Content = "📄 PDF",
                    ToolTip = "Baixar e abrir relatório executivo em PDF de todas as atividades deste dia",
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Padding = new Thickness(6, 2.5, 6, 2.5),
                    Margin = new Thickness(0, 0, 4, 0),
                    Background = FindResource("SurfaceBrush") as Brush ?? Brushes.WhiteSmoke,
                    BorderBrush = FindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue,
                    BorderThickness = new Thickness(1)
                };
                // Marking the press handled on the button, after the button itself has taken it,
                // keeps it from reaching the header's expand/collapse handler while Click still
                // fires.
                btnPdfDay.MouseDown += (s, e) => e.Handled = true;
                btnPdfDay.Click += (s, e) =>
                {
                    // Handling Click keeps it from bubbling further up the visual tree.
                    e.Handled = true;
                    try
                    {
                        // The lambda captures this iteration's dayDate and sessionsInDay, so each
                        // day's button reports only its own day; a null or empty path from the
                        // service is taken to mean there was too little data to build a report.
                        string generatedPath = NexClockReportService.Instance.GenerateAndOpenDayReportPdf(dayDate, sessionsInDay, displayName, userEmail);
                        if (string.IsNullOrEmpty(generatedPath))
                        {
                            MessageBox.Show("Não há registros de atividades suficientes para gerar o relatório deste dia.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from report generation is shown to the user instead of
                        // escaping the click handler.
                        MessageBox.Show("Erro ao gerar PDF: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };
                rightSide.Children.Add(btnPdfDay);

                // BOTÃO LIMPAR DIA ESPECÍFICO
                var btnClearDay = new Button
                {
                    Content = "🗑\uFE0F",
                    ToolTip = "Limpar os cards detalhados deste dia (suas horas totais acumuladas na vida NÃO serão afetadas)",
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Padding = new Thickness(5, 2.5, 5, 2.5),
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = FindResource("SurfaceBrush") as Brush ?? Brushes.WhiteSmoke,
                    BorderBrush = FindResource("BorderBrush") as Brush ?? Brushes.LightGray,
                    BorderThickness = new Thickness(1)
                };
                // Same handling as the PDF button, so deleting a day does not also toggle the
                // card.
                btnClearDay.MouseDown += (s, e) => e.Handled = true;
                btnClearDay.Click += (s, e) =>
                {
                    e.Handled = true;
                    var confirm = MessageBox.Show($"Deseja realmente limpar o histórico detalhado do dia {dayDate:dd/MM/yyyy}?\n\nAs horas totais acumuladas no seu perfil e nas versões do Revit permanecerão 100% intactas.", "Limpar Histórico do Dia", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    // Only an explicit Yes proceeds; closing the dialog or choosing No leaves the
                    // data untouched.
                    if (confirm == MessageBoxResult.Yes)
                    {
                        // The deletion goes through the service by date, and the view is then
                        // rebuilt through LoadNexClockProfileUI rather than by removing this card
                        // locally.
                        NexClockService.Instance.DeleteWorkSessionsForDate(dayDate);
                        ALDADOR.UI.Utils.NexClockTracker.Instance.OnDayCleared(dayDate);
                        LoadNexClockProfileUI();
                    }
                };
                rightSide.Children.Add(btnClearDay);

                // The chevron's text mirrors the details state, and the header click handler at
                // the end of the loop flips it.
                var chevron = new TextBlock { Text = "▼", FontSize = 10, Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
                rightSide.Children.Add(chevron);

                Grid.SetColumn(rightSide, 1);
                headerGrid.Children.Add(rightSide);
                cardStack.Children.Add(headerGrid);


                // The details section is built in full for every day but starts collapsed, so the
                // list opens showing headers only.
                var detailsContainer = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };

                var separatorLine = new Border { Height = 1, Background = FindResource("BorderBrush") as Brush ?? Brushes.LightGray, Margin = new Thickness(0, 0, 0, 10), Opacity = 0.5 };
                detailsContainer.Children.Add(separatorLine);

                // File records from all of the day's sessions are merged into one list, with a
                // null FileRecords treated as none, and sorted by opening time, newest first;
                // files from different sessions can therefore interleave.
                var allFilesInDay = sessionsInDay.SelectMany(s => s.FileRecords ?? Enumerable.Empty<NexClockFileRecord>()).OrderByDescending(f => f.OpenTime).ToList();
                
                var filesHeader = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                filesHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                filesHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The count in the title is the merged record count, so the same file opened in
                // two sessions is counted twice.
                var tbFilesTitle = new TextBlock { Text = $"ARQUIVOS TRABALHADOS ({allFilesInDay.Count})", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray };
                Grid.SetColumn(tbFilesTitle, 0);
                filesHeader.Children.Add(tbFilesTitle);

                var tbFilesInfo = new TextBlock { Text = "Registro contínuo por arquivo", FontSize = 9.5, Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray, Opacity = 0.8 };
                Grid.SetColumn(tbFilesInfo, 1);
                filesHeader.Children.Add(tbFilesInfo);
                detailsContainer.Children.Add(filesHeader);

                // A day can have sessions but no file records; it still gets its header totals
                // plus this notice.
                if (allFilesInDay.Count == 0)
                {
                    var tbNoFiles = new TextBlock { Text = "Nenhum arquivo registrado neste dia.", FontSize = 10.5, Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray, Margin = new Thickness(0, 2, 0, 4) };
                    detailsContainer.Children.Add(tbNoFiles);
                }
                else
                {
                    foreach (var fileRec in allFilesInDay)
                    {
                        var fileCard = new Border
                        {
                            Background = FindResource("SurfaceBrush") as Brush ?? Brushes.WhiteSmoke,
                            BorderBrush = FindResource("BorderBrush") as Brush ?? Brushes.LightGray,
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(10, 8, 10, 8),
                            Margin = new Thickness(0, 0, 0, 6)
                        };

                        var fileCardStack = new StackPanel();
                        
                        var fileRow1 = new Grid();
                        fileRow1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        fileRow1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                        var tbFName = new TextBlock
                        {
                            Text = string.IsNullOrWhiteSpace(fileRec.FileName) ? "Arquivo Sem Título" : fileRec.FileName,
                            FontWeight = FontWeights.Bold,
                            FontSize = 11.5,
                            Foreground = FindResource("TextPrimaryBrush") as Brush ?? Brushes.Black,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        Grid.SetColumn(tbFName, 0);
                        fileRow1.Children.Add(tbFName);

                        // The interval chip sits in the auto column, so long file names are
                        // trimmed with an ellipsis instead of pushing the chip out of view.
                        var timeBorder = new Border { Background = FindResource("CardBrush") as Brush ?? Brushes.White, BorderBrush = FindResource("BorderBrush") as Brush ?? Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                        var tbTime = new TextBlock { Text = "⏰ " + fileRec.FormattedTimeInterval, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = FindResource("TextPrimaryBrush") as Brush ?? Brushes.Black };
                        timeBorder.Child = tbTime;
                        Grid.SetColumn(timeBorder, 1);
                        fileRow1.Children.Add(timeBorder);

                        fileCardStack.Children.Add(fileRow1);

                        // A WrapPanel lets the version, activity, type and view chips flow onto a
                        // second line when the side panel is narrow.
                        var fileRow2 = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
                        
                        var verBorder = new Border { Background = FindResource("CardBrush") as Brush ?? Brushes.White, BorderBrush = FindResource("BorderBrush") as Brush ?? Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 1.5, 5, 1.5), Margin = new Thickness(0, 0, 5, 2) };
                        // An empty version falls back to the generic product label.
                        var tbVer = new TextBlock { Text = !string.IsNullOrWhiteSpace(fileRec.RevitVersion) ? fileRec.RevitVersion : "Revit", FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = FindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue };
                        verBorder.Child = tbVer;
                        fileRow2.Children.Add(verBorder);

                        // Only a case-insensitive match on this one value counts as documenting;
                        // any other value, including null or empty, is rendered as modelling.
                        bool isDoc = string.Equals(fileRec.ActivityGroup, "Documentando", StringComparison.OrdinalIgnoreCase);
                        var actBorder = new Border { Background = isDoc ? new SolidColorBrush(Color.FromArgb(32, 99, 102, 241)) : new SolidColorBrush(Color.FromArgb(32, 16, 185, 129)), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1.5, 6, 1.5), Margin = new Thickness(0, 0, 5, 2) };
                        var tbAct = new TextBlock { Text = isDoc ? "📄 Documentando" : "📐 Modelando", FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = isDoc ? new SolidColorBrush(Color.FromRgb(99, 102, 241)) : new SolidColorBrush(Color.FromRgb(16, 185, 129)) };
                        actBorder.Child = tbAct;
                        fileRow2.Children.Add(actBorder);

                        var docBorder = new Border { Background = FindResource("CardBrush") as Brush ?? Brushes.White, CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1.5, 6, 1.5), Margin = new Thickness(0, 0, 5, 2) };
                        // DocType is shown as-is with no fallback, so a missing value leaves an
                        // empty chip.
                        var tbDocType = new TextBlock { Text = fileRec.DocType, FontSize = 9.5, FontWeight = FontWeights.SemiBold, Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray };
                        docBorder.Child = tbDocType;
                        fileRow2.Children.Add(docBorder);

                        // The view chip appears only when a view name exists; ActivityDetail, when
                        // present, becomes a prefix, so a detail "Planta" with view "Térreo" reads
                        // "👁️ Planta: Térreo".
                        if (!string.IsNullOrWhiteSpace(fileRec.ViewName))
                        {
                            string viewPrefix = !string.IsNullOrWhiteSpace(fileRec.ActivityDetail) ? fileRec.ActivityDetail + ": " : "";
                            var tbView = new TextBlock
                            {
                                Text = "👁\uFE0F " + viewPrefix + fileRec.ViewName,
                                FontSize = 10,
                                Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 0, 2)
                            };
                            fileRow2.Children.Add(tbView);
                        }
                        fileCardStack.Children.Add(fileRow2);

                        // All three durations come preformatted from the record, so this line only
                        // joins them.
                        var tbDurWorking = new TextBlock { Text = $"Produtivo: {fileRec.FormattedDetailedActiveDuration}  •  Standby: {fileRec.FormattedDetailedIdleDuration}  •  Total: {fileRec.FormattedDetailedDuration}", FontSize = 10, Foreground = FindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray };
                        fileCardStack.Children.Add(tbDurWorking);

                        fileCard.Child = fileCardStack;
                        detailsContainer.Children.Add(fileCard);
                    }
                }

                // Clicking anywhere on the header toggles the details and the chevron together;
                // the transparent background set on the grid makes its empty areas respond to
                // clicks too.
                headerGrid.MouseDown += (s, e) =>
                {
                    if (detailsContainer.Visibility == Visibility.Visible)
                    {
                        detailsContainer.Visibility = Visibility.Collapsed;
                        chevron.Text = "▼";
                    }
                    else
                    {
                        detailsContainer.Visibility = Visibility.Visible;
                        chevron.Text = "▲";
                    }
                };

                // The details are added after the header so they expand below it, and the finished
                // card is appended in the order of the sorted groups, keeping the newest day on
                // top.
                cardStack.Children.Add(detailsContainer);
                dayCard.Child = cardStack;
                PanelNexClockWorkSessionsList.Children.Add(dayCard);
            }
        }
    }
}
