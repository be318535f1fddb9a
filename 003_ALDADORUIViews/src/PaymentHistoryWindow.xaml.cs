/*
 * Shows the current user's confirmed payment receipts in a borderless window that is reused while
 * it stays open. ShowOrActivate either brings the existing instance forward or creates a new one,
 * giving it the supplied owner or handing it to the attach helper. The static _instance is the
 * only shared state; the Closed handler clears it. The constructor applies the theme and then
 * builds the list once from PaymentHistoryService: one card per transaction, or a single
 * empty-state card.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ALDADOR.Core.Enums;
using ALDADOR.Core.Services;
using ALDADOR.Core.Models;

namespace ALDADOR.UI.Views
{
    public partial class PaymentHistoryWindow : Window
    {
        /// <summary>
        /// Holds the one open window for all callers; set in ShowOrActivate and reset to null on
        /// Closed, so the call after a close builds a fresh window with freshly read history.
        /// </summary>
        private static PaymentHistoryWindow? _instance;

        public static void ShowOrActivate(Window? owner = null)
        {
            // Only a loaded instance is reused, and its list is not rebuilt, so a reused window
            // keeps the transactions it read when it was created.
            if (_instance != null && _instance.IsLoaded)
            {
                // Restore from minimized before activating so the reused window is actually
                // visible.
                if (_instance.WindowState == WindowState.Minimized)
                    _instance.WindowState = WindowState.Normal;
                _instance.Activate();
                _instance.Focus();
                return;
            }
            
            _instance = new PaymentHistoryWindow();
            // The given owner is used only once it is loaded; a null or not-yet-loaded owner falls
            // through to AttachToRevit instead.
            if (owner != null && owner.IsLoaded)
            {
                _instance.Owner = owner;
            }
            else
            {
                ALDADOR.UI.Utils.RevitWindowHelper.AttachToRevit(_instance);
            }
            // Show rather than ShowDialog, so the window is modeless and this call returns at
            // once.
            _instance.Show();
        }

        public PaymentHistoryWindow()
        {
            InitializeComponent();
            // Runs before LoadTransactions, which looks up its brushes by key with FindResource;
            // FindResource throws if a key cannot be resolved.
            ApplyThemeColors();
            LoadTransactions();
            
            Closed += (s, e) =>
            {
                // Clearing the static here is what lets the next ShowOrActivate build a new window
                // instead of reusing a closed one.
                _instance = null;
                ALDADOR.UI.Utils.RevitWindowHelper.EnsureRevitEnabled();
            };
        }

        private void ApplyThemeColors()
        {
            var theme = ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, theme);
        }

        /// <summary>
        /// Rebuilds the list from scratch: clears it, then either adds the empty-state card and
        /// returns early, or adds one card per entry in the order GetHistory returns them.
        /// GetHistory must not return null, because Count is read directly.
        /// </summary>
        private void LoadTransactions()
        {
            TransactionsList.Children.Clear();
            var history = PaymentHistoryService.Instance.GetHistory();

            // An empty history gets a single explanatory card instead of an empty list.
            if (history.Count == 0)
            {
                var emptyCard = new System.Windows.Controls.Border
                {
                    Background = (Brush)FindResource("CardBrush"),
                    BorderBrush = (Brush)FindResource("BorderBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(24),
                    Margin = new Thickness(0, 20, 0, 0)
                };

                var stack = new System.Windows.Controls.StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                
                stack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "📄",
                    FontSize = 32,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 8)
                });

                stack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Nenhum comprovante de pagamento registrado.",
                    FontWeight = FontWeights.Bold,
                    FontSize = 13,
                    Foreground = (Brush)FindResource("TextPrimaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                stack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Seus pagamentos confirmados via Mercado Pago aparecerão aqui.",
                    FontSize = 11.5,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0)
                });

                emptyCard.Child = stack;
                TransactionsList.Children.Add(emptyCard);
                return;
            }

            foreach (var tx in history)
            {
                var row = CreateTransactionCard(tx);
                TransactionsList.Children.Add(row);
            }
        }

        /// <summary>
        /// Builds one receipt card as a three-row grid: plan text and amount, then method and date,
        /// then status tag and optional payment ID. The rows and their columns use Auto and Star
        /// sizes, so the amount, date and ID sit at the right edge and the text on the left takes
        /// the remaining width.
        /// </summary>
        private System.Windows.Controls.Border CreateTransactionCard(PaymentTransaction tx)
        {
            var card = new System.Windows.Controls.Border
            {
                Background = (Brush)FindResource("CardBrush"),
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };

            // Main grid: 3 rows
            // Row 0: Text of plan/product + Value R$
            // Row 1: Method + Date
            // Row 2: Status tag + Mercado Pago ID
            
            var grid = new System.Windows.Controls.Grid();
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

            // Top Row
            var topGrid = new System.Windows.Controls.Grid();
            topGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            // Prefix plain plan names with "Assinatura"; purchases and subscriptions keep their text
            string planStr = tx.PlanName?.Trim() ?? string.Empty;
            // Example: "Pro Mensal" becomes "Assinatura Pro Mensal", while "compra família" and
            // "Assinatura X" are kept as they are, because the prefix test ignores case. A null
            // name trims to empty and yields just "Assinatura ".
            string parsedPlan;
            if (planStr.StartsWith("Compra", StringComparison.OrdinalIgnoreCase))
            {
                parsedPlan = planStr;
            }
            else if (planStr.StartsWith("Assinatura", StringComparison.OrdinalIgnoreCase))
            {
                parsedPlan = planStr;
            }
            else
            {
                parsedPlan = "Assinatura " + planStr;
            }

            var planTxt = new System.Windows.Controls.TextBlock
            {
                Text = parsedPlan,
                FontWeight = FontWeights.Bold,
                FontSize = 13.5,
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(planTxt, 0);
            topGrid.Children.Add(planTxt);

            // N2 uses the current culture, so an amount of 49.9 shows as "R$ 49,90" under a
            // Brazilian culture and "R$ 49.90" under an English one.
            var valueTxt = new System.Windows.Controls.TextBlock
            {
                Text = $"R$ {tx.Amount:N2}",
                FontWeight = FontWeights.ExtraBold,
                FontSize = 14,
                Foreground = (Brush)FindResource("AccentBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(valueTxt, 1);
            topGrid.Children.Add(valueTxt);

            System.Windows.Controls.Grid.SetRow(topGrid, 0);
            grid.Children.Add(topGrid);

            // Mid Row
            var midGrid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 6, 0, 6) };
            midGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            midGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            // The method text is shown as stored; " • Mercado Pago" is appended to every row.
            var methodTxt = new System.Windows.Controls.TextBlock
            {
                Text = $"Método: {tx.PaymentMethod} • Mercado Pago",
                FontSize = 11.5,
                Foreground = (Brush)FindResource("TextSecondaryBrush")
            };
            System.Windows.Controls.Grid.SetColumn(methodTxt, 0);
            midGrid.Children.Add(methodTxt);

            // The quotes make 'às' literal text between the date and the 24-hour time.
            var dateTxt = new System.Windows.Controls.TextBlock
            {
                Text = tx.Date.ToString("dd/MM/yyyy 'às' HH:mm"),
                FontSize = 11,
                Foreground = (Brush)FindResource("TextSecondaryBrush")
            };
            System.Windows.Controls.Grid.SetColumn(dateTxt, 1);
            midGrid.Children.Add(dateTxt);

            System.Windows.Controls.Grid.SetRow(midGrid, 1);
            grid.Children.Add(midGrid);

            // Bottom Row: Tags
            var botGrid = new System.Windows.Controls.Grid();
            botGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            botGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var statusBorder = new System.Windows.Controls.Border
            {
                Background = (Brush)FindResource("AccentLightBrush"),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 2)
            };
            // The check mark is prefixed whatever value Status holds.
            statusBorder.Child = new System.Windows.Controls.TextBlock
            {
                Text = $"✓ {tx.Status}",
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("AccentBrush")
            };
            System.Windows.Controls.Grid.SetColumn(statusBorder, 0);
            botGrid.Children.Add(statusBorder);

            // The ID is shown only when it is positive; for zero or less the right column stays
            // empty and the status tag is left alone in the row.
            if (tx.MercadoPagoPaymentId > 0)
            {
                var mpIdTxt = new System.Windows.Controls.TextBlock
                {
                    Text = $"ID: #{tx.MercadoPagoPaymentId}",
                    FontSize = 10.5,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                System.Windows.Controls.Grid.SetColumn(mpIdTxt, 1);
                botGrid.Children.Add(mpIdTxt);
            }

            System.Windows.Controls.Grid.SetRow(botGrid, 2);
            grid.Children.Add(botGrid);

            card.Child = grid;
            return card;
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove throws when the left button is no longer down by the time it runs; the
                // exception is swallowed so a quick click does nothing instead of failing.
                try { DragMove(); } catch { }
            }
        }

        /// <summary>
        /// This handler is wired to both PreviewMouseLeftButtonDown and MouseDown. For a left press
        /// the preview runs first and marking it handled stops the bubbling MouseDown, so Close
        /// runs once; a right or middle press reaches only MouseDown.
        /// </summary>
        private void BtnCloseX_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Close();
        }

        /// <summary>
        /// Closes as soon as the button is pressed. Marking the press handled keeps the button from
        /// processing it, so BtnClose_Click is reached through keyboard activation rather than the
        /// mouse.
        /// </summary>
        private void BtnClose_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape or Enter anywhere in the window closes it.
            if (e.Key == Key.Escape || e.Key == Key.Enter)
            {
                Close();
            }
        }
    }
}
