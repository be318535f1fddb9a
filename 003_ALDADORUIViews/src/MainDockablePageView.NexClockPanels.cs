/*
 * Builds the time-tracking page's panels in code from the tracker's current config, rebuilding
 * each panel from scratch on every call. One method makes one collapsible card per entry of a
 * fixed version list, reading its totals from the per-version stats. Another makes up to ten
 * session cards from the start of the session list, or a single placeholder card when the list is
 * null or empty. The profile loader merges the saved user profile with the tracker's global stats,
 * then passes the same config to the work-session renderer. All colors come from page resources,
 * except two fixed RGB brushes used for the productive and standby figures.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : Page
    {
        /// <summary>
        /// Renders one expandable card per supported version. Each card has a header (name,
        /// total-time pill, chevron) and a details block that starts collapsed.
        /// </summary>
        private void RenderNexClockVersionsAccordion(NexClockConfig config)
        {
            // Clearing first means a repeated call replaces the cards instead of adding a second
            // set.
            if (PanelNexClockVersions == null) return;
            PanelNexClockVersions.Children.Clear();

            // Only these strings are ever shown. A stats key must match one of them exactly to be
            // displayed, and a version with no stats entry still gets a card showing zeros.
            string[] supportedVersions = { "Revit 2023", "Revit 2024", "Revit 2025", "Revit 2026", "Revit 2027" };

            foreach (var version in supportedVersions)
            {
                NexClockVersionSummary? summary;
                // A missing key leaves summary null, and the null-propagating reads below turn
                // that into zero seconds and zero sessions.
                config.VersionStats.TryGetValue(version, out summary);

                // Example: with no entry for a version, totalSecs is 0, so the pill shows
                // FormatSeconds(0) and uses the secondary color.
                long totalSecs = summary?.TotalSeconds ?? 0;
                string hoursStr = NexClockSession.FormatSeconds(totalSecs);
                int sessionsCount = summary?.TotalSessionsCount ?? 0;

                // Container do card de versão
                var card = new Border
                {
                    Background = (FindResource("CardBrush") as Brush) ?? Brushes.White,
                    BorderBrush = (FindResource("BorderBrush") as Brush) ?? Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(2, 0, 2, 6)
                };

                // The wrapper puts the header above the details, so opening the details makes the
                // card taller and pushes the cards below it down.
                var wrapper = new StackPanel();

                // Faixa de cabeçalho clicável (Header)
                var headerGrid = new Grid
                {
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent
                };
                // The Transparent background set on headerGrid lets the whole header area, empty
                // space included, take the click. With no background, only the text would react.
                headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The star column lets the label take the remaining width, and the auto column
                // keeps the pill and chevron at their natural size on the right.
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var labelsStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(12, 10, 6, 10),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var iconLabel = new TextBlock { Text = "⚡", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                var textLabel = new TextBlock { Text = version, FontWeight = FontWeights.Bold, FontSize = 12.5, Foreground = (FindResource("TextPrimaryBrush") as Brush) ?? Brushes.Black, VerticalAlignment = VerticalAlignment.Center };
                labelsStack.Children.Add(iconLabel);
                labelsStack.Children.Add(textLabel);
                Grid.SetColumn(labelsStack, 0);
                headerGrid.Children.Add(labelsStack);

                // Selos/Chevron no cabeçalho
                var actionsStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(6, 10, 12, 10),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // FindResource throws when a key is missing, so each "as Brush ?? default"
                // fallback only applies when the resource exists but is not a Brush.
                var pill = new Border
                {
                    Background = (FindResource("SurfaceBrush") as Brush) ?? Brushes.LightGray,
                    BorderBrush = (FindResource("BorderBrush") as Brush) ?? Brushes.Transparent,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // The accent color marks versions with recorded time; a zero total falls back to
                // the secondary text color.
                var pillText = new TextBlock
                {
                    Text = hoursStr,
                    FontWeight = FontWeights.Bold,
                    FontSize = 11,
                    Foreground = totalSecs > 0 ? ((FindResource("AccentBrush") as Brush) ?? Brushes.DodgerBlue) : ((FindResource("TextSecondaryBrush") as Brush) ?? Brushes.Gray)
                };
                pill.Child = pillText;
                actionsStack.Children.Add(pill);

                var chevron = new TextBlock
                {
                    Text = "▼",
                    FontSize = 9.5,
                    Foreground = (FindResource("TextSecondaryBrush") as Brush) ?? Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Center
                };
                actionsStack.Children.Add(chevron);

                Grid.SetColumn(actionsStack, 1);
                headerGrid.Children.Add(actionsStack);

                wrapper.Children.Add(headerGrid);

                // Área de Detalhes Recolhível (Collapsed por padrão)
                var detailsBorder = new Border
                {
                    Background = (FindResource("SurfaceBrush") as Brush) ?? Brushes.WhiteSmoke,
                    BorderBrush = (FindResource("BorderBrush") as Brush) ?? Brushes.LightGray,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(14, 10, 14, 10),
                    Visibility = Visibility.Collapsed
                };

                var detailsStack = new StackPanel();
                // Without a summary, these show the literal "0m" instead of going through
                // FormatSeconds.
                string prodTime = summary != null ? NexClockSession.FormatSeconds(summary.ActiveSeconds) : "0m";
                string idleTime = summary != null ? NexClockSession.FormatSeconds(summary.IdleSeconds) : "0m";

                // These RGB brushes are created per card and do not follow the theme resources.
                // The recent-session cards reuse the same two values for productive and standby.
                var txtProd = new TextBlock
                {
                    Text = $"• Tempo Produtivo: {prodTime}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                var txtIdle = new TextBlock
                {
                    Text = $"• Tempo Standby: {idleTime}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                var txtSessions = new TextBlock
                {
                    Text = $"• Sessões Concluídas: {sessionsCount}",
                    FontSize = 11,
                    Foreground = (FindResource("TextSecondaryBrush") as Brush) ?? Brushes.Gray
                };

                detailsStack.Children.Add(txtProd);
                detailsStack.Children.Add(txtIdle);
                detailsStack.Children.Add(txtSessions);
                detailsBorder.Child = detailsStack;
                wrapper.Children.Add(detailsBorder);

                // Clique alterna visibilidade dos detalhes e chevron
                headerGrid.MouseDown += (s, e) =>
                {
                    // The lambda captures the detailsBorder and chevron declared inside this
                    // iteration, so each header toggles only its own card. Each click flips
                    // between Collapsed with ▼ and Visible with ▲.
                    if (detailsBorder.Visibility == Visibility.Visible)
                    {
                        detailsBorder.Visibility = Visibility.Collapsed;
                        chevron.Text = "▼";
                    }
                    else
                    {
                        detailsBorder.Visibility = Visibility.Visible;
                        chevron.Text = "▲";
                    }
                };

                card.Child = wrapper;
                PanelNexClockVersions.Children.Add(card);
            }
        }

        /// <summary>
        /// Lists sessions as cards of three lines each: file name and document-type pill, then
        /// version, local start time and user, then total with productive and standby split.
        /// </summary>
        private void RenderNexClockRecentSessions(NexClockConfig config)
        {
            if (PanelNexClockRecentSessions == null) return;
            PanelNexClockRecentSessions.Children.Clear();

            // A null or empty list gets one centered, wrapped hint card, and the method returns
            // before the loop.
            if (config.Sessions == null || config.Sessions.Count == 0)
            {
                var emptyCard = new Border
                {
                    Background = (FindResource("SurfaceBrush") as Brush) ?? Brushes.WhiteSmoke,
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14),
                    Margin = new Thickness(2, 0, 2, 4)
                };
                var textEmpty = new TextBlock
                {
                    Text = "Nenhuma sessão gravada ainda. O histórico aparecerá aqui conforme você trabalhar no Revit.",
                    FontSize = 11,
                    Foreground = (FindResource("TextSecondaryBrush") as Brush) ?? Brushes.Gray,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                emptyCard.Child = textEmpty;
                PanelNexClockRecentSessions.Children.Add(emptyCard);
                return;
            }

            // Caps the count at ten. Example: 25 sessions show 10 cards, and 3 sessions show 3.
            int maxShow = Math.Min(config.Sessions.Count, 10);
            for (int i = 0; i < maxShow; i++)
            {
                // Cards follow list order, so the first ten entries of config.Sessions are the
                // ones shown.
                var session = config.Sessions[i];

                var card = new Border
                {
                    Background = (FindResource("CardBrush") as Brush) ?? Brushes.White,
                    BorderBrush = (FindResource("BorderBrush") as Brush) ?? Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(2, 0, 2, 6)
                };

                var sessionStack = new StackPanel();
                var topGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                // The file name takes the star column and trims with an ellipsis when it is too
                // long, while the document-type pill keeps its natural width at the right.
                topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // A blank or whitespace-only name shows a fixed placeholder label, so the card
                // never has an empty title.
                var txtFileName = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(session.FileName) ? "Arquivo Sem Nome" : session.FileName,
                    FontWeight = FontWeights.Bold,
                    FontSize = 12,
                    Foreground = (FindResource("TextPrimaryBrush") as Brush) ?? Brushes.Black,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(txtFileName, 0);
                topGrid.Children.Add(txtFileName);

                var pillDoc = new Border
                {
                    Background = (FindResource("AccentLightBrush") as Brush) ?? Brushes.AliceBlue,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(6, 0, 0, 0)
                };
                var docText = new TextBlock
                {
                    Text = session.DocType,
                    FontSize = 9.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = (FindResource("AccentBrush") as Brush) ?? Brushes.DodgerBlue
                };
                pillDoc.Child = docText;
                Grid.SetColumn(pillDoc, 1);
                topGrid.Children.Add(pillDoc);

                sessionStack.Children.Add(topGrid);

                var middleStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                var txtVersion = new TextBlock
                {
                    Text = session.RevitVersion + "  •  ",
                    FontSize = 10,
                    Foreground = (FindResource("TextSecondaryBrush") as Brush) ?? Brushes.Gray
                };
                // ToLocalTime converts from UTC (Unspecified is treated as UTC) and formats as
                // day/month/year with 24-hour time.
                var txtStart = new TextBlock
                {
                    Text = session.StartTime.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                    FontSize = 10,
                    Foreground = (FindResource("TextSecondaryBrush") as Brush) ?? Brushes.Gray
                };
                // A blank user yields an empty string, so neither the separator nor the name
                // appears.
                var txtUser = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(session.AutodeskUser) ? "" : "  •  " + session.AutodeskUser,
                    FontSize = 10,
                    Foreground = (FindResource("TextSecondaryBrush") as Brush) ?? Brushes.Gray
                };
                middleStack.Children.Add(txtVersion);
                middleStack.Children.Add(txtStart);
                middleStack.Children.Add(txtUser);
                sessionStack.Children.Add(middleStack);

                var bottomStack = new StackPanel { Orientation = Orientation.Horizontal };
                // The line "Total: X  (Produtivo Y • Standby Z)" is split over five TextBlocks so
                // that the productive and standby parts can have their own color and weight.
                var lblTotal = new TextBlock
                {
                    Text = "Total: " + session.FormattedTotalDuration + "  (",
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (FindResource("TextPrimaryBrush") as Brush) ?? Brushes.Black
                };
                var lblProd = new TextBlock
                {
                    Text = "Produtivo " + session.FormattedActiveDuration,
                    FontSize = 10.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129))
                };
                var lblSep = new TextBlock
                {
                    Text = " • ",
                    FontSize = 10.5,
                    Foreground = (FindResource("TextSecondaryBrush") as Brush) ?? Brushes.Gray
                };
                var lblIdle = new TextBlock
                {
                    Text = "Standby " + session.FormattedIdleDuration,
                    FontSize = 10.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11))
                };
                var lblClose = new TextBlock
                {
                    Text = ")",
                    FontSize = 10.5,
                    Foreground = (FindResource("TextPrimaryBrush") as Brush) ?? Brushes.Black
                };

                bottomStack.Children.Add(lblTotal);
                bottomStack.Children.Add(lblProd);
                bottomStack.Children.Add(lblSep);
                bottomStack.Children.Add(lblIdle);
                bottomStack.Children.Add(lblClose);
                sessionStack.Children.Add(bottomStack);

                card.Child = sessionStack;
                PanelNexClockRecentSessions.Children.Add(card);
            }
        }

        /// <summary>
        /// Fills the profile fields, then renders the work sessions. Any exception inside the try
        /// ends the method with nothing raised, so fields set before the failure keep their new
        /// text and later ones keep their old text.
        /// </summary>
        private void LoadNexClockProfileUI()
        {
            try
            {
                // The same config object feeds the global stats here and the work-session
                // rendering at the end.
                var config = NexClockService.Instance.CurrentConfig;
                
                // 1. Identidade de usuário salva (UserService)
                var savedProfile = UserService.Instance.CurrentUser;
                
                // These defaults stay in place when no profile is saved, or when it has neither a
                // name nor an e-mail.
                string displayName = "Usuário ALDADOR";
                string displayEmail = "perfil@aldador.example";
                string initial = "N";

                if (savedProfile != null)
                {
                    // The full name wins for the display name. Otherwise the part of the e-mail
                    // before '@' is used, and in both cases the initial is the first character of
                    // that name, upper-cased.
                    if (!string.IsNullOrWhiteSpace(savedProfile.FullName))
                    {
                        displayName = savedProfile.FullName;
                        initial = displayName.Substring(0, 1).ToUpperInvariant();
                    }
                    else if (!string.IsNullOrWhiteSpace(savedProfile.Email))
                    {
                        displayName = savedProfile.Email.Split('@')[0];
                        initial = displayName.Substring(0, 1).ToUpperInvariant();
                    }

                    if (!string.IsNullOrWhiteSpace(savedProfile.Email))
                    {
                        displayEmail = savedProfile.Email;
                    }
                }

                // 2. Preenche os campos de Perfil
                if (TextProfileAvatarInitial != null) TextProfileAvatarInitial.Text = initial;
                if (TextProfileUserName != null) TextProfileUserName.Text = displayName;
                if (TextProfileProfession != null)
                {
                    // The profession is shown trimmed only when it holds non-whitespace text;
                    // otherwise the field is collapsed, so no blank line is left.
                    if (!string.IsNullOrWhiteSpace(savedProfile?.Profession))
                    {
                        TextProfileProfession.Text = savedProfile!.Profession!.Trim();
                        TextProfileProfession.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        TextProfileProfession.Visibility = Visibility.Collapsed;
                    }
                }
                if (TextProfileEmail != null) TextProfileEmail.Text = displayEmail;

                // 3. Username do Revit/Autodesk (ou usuário do Windows)
                string autodeskUser = RevitBridge.Current?.AutodeskUsername ?? Environment.UserName;
                if (TextProfileAutodeskUser != null) TextProfileAutodeskUser.Text = autodeskUser;

                // 4. Estatísticas globais do NexClock atualizadas
                if (TextProfileTotalHours != null) TextProfileTotalHours.Text = config.FormattedTotalDuration;
                
                // Work sessions are counted when that list has entries; otherwise the count falls
                // back to the session list, and then to 0. Example: 0 work sessions and 7 sessions
                // gives "7".
                int workSessionsCount = (config.WorkSessions != null && config.WorkSessions.Count > 0) 
                    ? config.WorkSessions.Count 
                    : (config.Sessions != null ? config.Sessions.Count : 0);

                if (TextProfileTotalSessions != null) TextProfileTotalSessions.Text = workSessionsCount.ToString();
                // F1 rounds to one decimal using the current culture. Example: 72.456 becomes
                // "72.5%", or "72,5%" under a culture that uses a decimal comma.
                if (TextProfileProductivityPct != null) TextProfileProductivityPct.Text = $"{config.ActivePercentage:F1}%";

                // 5. Renderizar listagens históricas no NexClock
                RenderNexClockWorkSessions(config);
            }
            catch (Exception)
            {
            }
        }
    }
}
