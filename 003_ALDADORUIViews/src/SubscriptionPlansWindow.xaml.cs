/*
 * Shows one window with the three plans and turns the current user's plan, read from
 * UserService.CurrentUser, into card borders, badges and button labels. ShowOrActivate is the
 * entry point: it reuses a loaded window or builds one. The constructor applies the theme, paints
 * the cards, and subscribes to theme and profile events that repaint on the UI thread. Clicks go
 * either to HandleDowngradeAsync, which works out the end of the paid period, asks for
 * confirmation and stores the scheduled downgrade on the current user, or to StartCheckoutForPlan,
 * which requires a complete billing profile and then swaps this window for a checkout window.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ALDADOR.UI.Views
{
    /// <summary>
    /// Subscription Plans Modal.
    /// Features real-time UI highlight, payment-aware downgrade scheduling, and card checkout.
    /// </summary>
    public partial class SubscriptionPlansWindow : Window
    {
        /// <summary>
        /// The one open plans window, if any. It is set in ShowOrActivate and cleared in the Closed
        /// handler, so a later call builds a fresh window.
        /// </summary>
        private static SubscriptionPlansWindow _instance;
        /// <summary>
        /// The refresh below is not awaited, so the window first paints from the cached profile. If
        /// the refresh raises ProfileChanged, OnProfileChanged repaints it.
        /// </summary>
        public static void ShowOrActivate()
        {
            // Garante que o plano exibido é o mais recente do servidor toda vez que a tela abre
            ALDADOR.Core.Services.UserService.Instance.RefreshProfileAsync();

            // Proteção contra abertura duplicada: se já existe uma instância aberta, apenas ativamos e subimos para o topo
            if (_instance != null && _instance.IsLoaded)
            {
                // An instance that exists but is not loaded fails the check above and is replaced,
                // not reused.
                if (_instance.WindowState == System.Windows.WindowState.Minimized)
                {
                    _instance.WindowState = System.Windows.WindowState.Normal;
                }
                _instance.Activate();
                _instance.Focus();
                return;
            }

            // Assigned before Show so that a second call arriving while this one runs finds the
            // instance.
            _instance = new SubscriptionPlansWindow();

            try
            {
                // Makes the process's main window the native owner, so this borderless window
                // stays above it. MainWindowHandle is zero when the process has no main window;
                // then, or if anything throws, the window is shown without an owner.
                var handle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (handle != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(_instance).Owner = handle;
                }
            }
            catch { }

            // Show, not ShowDialog, so this call returns at once and the host window stays usable.
            _instance.Show();
        }

        /// <summary>
        /// The order matters: the theme is applied before UpdatePlanVisuals looks up brushes with
        /// FindResource.
        /// </summary>
        public SubscriptionPlansWindow()
        {
            InitializeComponent();
            ApplyThemeColors();
            // UpdatePlanVisuals sets brushes as local values, which replace the DynamicResource
            // references in the XAML. The handlers below must repaint it, because those values do
            // not follow theme changes by themselves.
            UpdatePlanVisuals();

            Core.Services.ThemeService.Instance.ThemeChanged += OnThemeChanged;
            Core.Services.UserService.Instance.ProfileChanged += OnProfileChanged;
            // The services are singletons, so without removing these handlers a closed window
            // would stay referenced and keep being repainted. Clearing _instance lets the next
            // ShowOrActivate create a new window.
            this.Closed += (s, e) => 
            {
                Core.Services.ThemeService.Instance.ThemeChanged -= OnThemeChanged;
                Core.Services.UserService.Instance.ProfileChanged -= OnProfileChanged;
                _instance = null;
                Utils.RevitWindowHelper.EnsureRevitEnabled();
            };
        }

        /// <summary>
        /// Reapplies the theme and then repaints, so the brushes set locally in UpdatePlanVisuals
        /// are looked up again from the new theme.
        /// </summary>
        private void OnThemeChanged(object sender, Core.Enums.AppTheme e)
        {
            // The event may be raised on a thread other than the window's, so the work runs
            // directly only when this thread owns the dispatcher.
            if (this.Dispatcher.CheckAccess())
            {
                ApplyThemeColors();
                UpdatePlanVisuals();
            }
            else
            {
                // BeginInvoke queues the repaint asynchronously instead of blocking the raising
                // thread.
                this.Dispatcher.BeginInvoke(new Action(() => 
                {
                    ApplyThemeColors();
                    UpdatePlanVisuals();
                }));
            }
        }

        /// <summary>
        /// The profile argument is ignored; UpdatePlanVisuals rereads CurrentUser itself.
        /// </summary>
        private void OnProfileChanged(Core.Models.UserProfile profile)
        {
            if (this.Dispatcher.CheckAccess())
            {
                UpdatePlanVisuals();
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(UpdatePlanVisuals));
            }
        }

        private void ApplyThemeColors()
        {
            var theme = Core.Services.ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, theme);
        }

        /// <summary>
        /// Reduces the plan text to one of three keys by case-insensitive substring match.
        /// Examples: "BIM Premium" gives Premium, "bim pro" gives Pro, and a null user or null
        /// PlanType gives Free. Premium is tested first, so text containing both words maps to
        /// Premium.
        /// </summary>
        private string GetNormalizedCurrentPlan()
        {
            var planRaw = Core.Services.UserService.Instance.CurrentUser?.PlanType ?? "Free";
            if (planRaw.IndexOf("premium", StringComparison.OrdinalIgnoreCase) >= 0) return "Premium";
            if (planRaw.IndexOf("pro", StringComparison.OrdinalIgnoreCase) >= 0) return "Pro";
            return "Free";
        }

        /// <summary>
        /// Rewrites every card, badge and button in one of three fixed layouts, then lays any
        /// scheduled downgrade over them. It sets every property in each branch, so repeated calls
        /// after a plan change leave nothing from the previous layout.
        /// </summary>
        public void UpdatePlanVisuals()
        {
            string normalizedPlan = GetNormalizedCurrentPlan();
            TxtCurrentPlanHeader.Text = "Plano Atual: BIM " + normalizedPlan;

            // FindResource throws if a key is missing, so the applied theme must define all five
            // brushes.
            var accent = (System.Windows.Media.Brush)this.FindResource("AccentBrush");
            var border = (System.Windows.Media.Brush)this.FindResource("BorderBrush");
            var surface = (System.Windows.Media.Brush)this.FindResource("SurfaceBrush");
            var textPrim = (System.Windows.Media.Brush)this.FindResource("TextPrimaryBrush");
            var textSec = (System.Windows.Media.Brush)this.FindResource("TextSecondaryBrush");

            // On Free, the Pro card gets the strongest highlight (accent border, thickness 2.0) as
            // the suggested upgrade, while the Free card only shows the current-plan badge.
            if (normalizedPlan == "Free")
            {
                // Plano Free é o atual
                CardFree.BorderBrush = accent;
                CardFree.BorderThickness = new Thickness(1.8);
                BadgeFreeActive.Visibility = Visibility.Visible;
                BtnActionFree.Content = "✓  Seu Plano Atual";
                BtnActionFree.IsEnabled = false;
                BtnActionFree.Background = System.Windows.Media.Brushes.Transparent;
                BtnActionFree.BorderBrush = border;
                BtnActionFree.Foreground = textSec;

                CardPro.BorderBrush = accent;
                CardPro.BorderThickness = new Thickness(2.0);
                BadgeProActive.Visibility = Visibility.Visible;
                TxtBadgePro.Text = "⭐ MAIS POPULAR";
                BtnActionPro.Content = "⭐  Fazer Upgrade para Pro";
                BtnActionPro.IsEnabled = true;
                BtnActionPro.Background = accent;
                BtnActionPro.Foreground = System.Windows.Media.Brushes.White;

                CardPremium.BorderBrush = border;
                CardPremium.BorderThickness = new Thickness(1.2);
                // In all three layouts the Premium badge stays visible; only its text changes
                // between the upgrade label and the current-plan label.
                BadgePremiumActive.Visibility = Visibility.Visible;
                TxtBadgePremium.Text = "👑 MÁXIMO PODER";
                BtnActionPremium.Content = "👑  Fazer Upgrade para Premium";
                BtnActionPremium.IsEnabled = true;
                BtnActionPremium.Background = accent;
                BtnActionPremium.Foreground = System.Windows.Media.Brushes.White;
            }
            else if (normalizedPlan == "Pro")
            {
                // Plano Pro é o atual
                CardFree.BorderBrush = border;
                CardFree.BorderThickness = new Thickness(1.2);
                BadgeFreeActive.Visibility = Visibility.Collapsed;
                BtnActionFree.Content = "Fazer Downgrade para Free";
                BtnActionFree.IsEnabled = true;
                BtnActionFree.Background = System.Windows.Media.Brushes.Transparent;
                BtnActionFree.BorderBrush = border;
                BtnActionFree.Foreground = textSec;

                CardPro.BorderBrush = accent;
                CardPro.BorderThickness = new Thickness(2.2);
                BadgeProActive.Visibility = Visibility.Visible;
                TxtBadgePro.Text = "✓ SEU PLANO ATUAL";
                BtnActionPro.Content = "✓  Plano Atual (Ativo)";
                BtnActionPro.IsEnabled = false;
                BtnActionPro.Background = System.Windows.Media.Brushes.Transparent;
                BtnActionPro.BorderBrush = border;
                BtnActionPro.Foreground = textSec;

                CardPremium.BorderBrush = accent;
                CardPremium.BorderThickness = new Thickness(1.5);
                BadgePremiumActive.Visibility = Visibility.Visible;
                TxtBadgePremium.Text = "👑 MÁXIMO PODER";
                BtnActionPremium.Content = "👑  Fazer Upgrade para Premium";
                BtnActionPremium.IsEnabled = true;
                BtnActionPremium.Background = accent;
                BtnActionPremium.Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                // Plano Premium é o atual
                CardFree.BorderBrush = border;
                CardFree.BorderThickness = new Thickness(1.2);
                BadgeFreeActive.Visibility = Visibility.Collapsed;
                BtnActionFree.Content = "Fazer Downgrade para Free";
                BtnActionFree.IsEnabled = true;
                BtnActionFree.Background = System.Windows.Media.Brushes.Transparent;
                BtnActionFree.BorderBrush = border;
                BtnActionFree.Foreground = textSec;

                CardPro.BorderBrush = border;
                CardPro.BorderThickness = new Thickness(1.2);
                BadgeProActive.Visibility = Visibility.Collapsed;
                BtnActionPro.Content = "Fazer Downgrade para Pro";
                BtnActionPro.IsEnabled = true;
                BtnActionPro.Background = System.Windows.Media.Brushes.Transparent;
                BtnActionPro.BorderBrush = border;
                BtnActionPro.Foreground = textSec;

                CardPremium.BorderBrush = accent;
                CardPremium.BorderThickness = new Thickness(2.2);
                BadgePremiumActive.Visibility = Visibility.Visible;
                TxtBadgePremium.Text = "✓ SEU PLANO ATUAL";
                BtnActionPremium.Content = "✓  Plano Atual (Ativo)";
                BtnActionPremium.IsEnabled = false;
                BtnActionPremium.Background = System.Windows.Media.Brushes.Transparent;
                BtnActionPremium.BorderBrush = border;
                BtnActionPremium.Foreground = textSec;
            }

            // Se houver downgrade agendado, mostra na UI
            var user = ALDADOR.Core.Services.UserService.Instance.CurrentUser;
            // This overlay runs after the plan layout, so it replaces the downgrade button's label
            // and disables it.
            if (user != null && !string.IsNullOrWhiteSpace(user.ScheduledDowngradePlan))
            {
                // A null effective date yields an empty string, so the label reads "()" with no
                // date.
                string dateStr = user.DowngradeEffectiveDate?.ToLocalTime().ToString("dd/MM/yyyy") ?? "";
                // Free is tested first. For "BIM Free" the Free button is changed; for "BIM Pro"
                // the Pro button is changed. Any other value changes nothing.
                if (user.ScheduledDowngradePlan.IndexOf("Free", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    BtnActionFree.Content = "⏳ Downgrade Agendado (" + dateStr + ")";
                    BtnActionFree.IsEnabled = false;
                }
                else if (user.ScheduledDowngradePlan.IndexOf("Pro", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    BtnActionPro.Content = "⏳ Downgrade Agendado (" + dateStr + ")";
                    BtnActionPro.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// The window has no title bar (WindowStyle None), so the header acts as the drag handle.
        /// </summary>
        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, hence the button check.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The close "✕" is a Border, not a Button, so it closes on MouseDown. BtnClose_Click
        /// serves the footer button.
        /// </summary>
        private void BtnClose_MouseDown(object sender, MouseButtonEventArgs e) => Close();

        private async void BtnActionFree_Click(object sender, RoutedEventArgs e)
        {
            // The plan is read again on click, so a click that lands as the plan changes does
            // nothing when Free is already current.
            if (GetNormalizedCurrentPlan() == "Free") return;

            // Solicita downgrade para Free mantendo acesso pelo período pago
            await HandleDowngradeAsync("BIM Free");
        }

        /// <summary>
        /// Routes by current plan: Pro does nothing, Premium schedules a downgrade to Pro, and Free
        /// (the remaining case) opens checkout at 19.90, the price shown on the Pro card.
        /// </summary>
        private async void BtnActionPro_Click(object sender, RoutedEventArgs e)
        {
            string current = GetNormalizedCurrentPlan();
            if (current == "Pro") return;

            if (current == "Premium")
            {
                // Downgrade de Premium para Pro
                await HandleDowngradeAsync("BIM Pro");
            }
            else
            {
                // Upgrade de Free para Pro (Pago R$ 19,90)
                StartCheckoutForPlan("BIM Pro", 19.90m);
            }
        }

        /// <summary>
        /// Schedules targetPlan to start when the paid period ends. The current plan is left as it
        /// is; only ScheduledDowngradePlan and DowngradeEffectiveDate are set. Callers pass "BIM
        /// Free" or "BIM Pro".
        /// </summary>
        private async Task HandleDowngradeAsync(string targetPlan)
        {
            var user = ALDADOR.Core.Services.UserService.Instance.CurrentUser;
            if (user == null) return;

            // Any plan other than Premium becomes "BIM Pro"; callers only reach here from Pro or
            // Premium.
            string currentPlan = GetNormalizedCurrentPlan() == "Premium" ? "BIM Premium" : "BIM Pro";
            // Example: "BIM Pro" stays "BIM Pro", while "BIM Free" or any text without "Pro"
            // becomes "BIM Free".
            string targetPlanNormalized = targetPlan.IndexOf("Pro", StringComparison.OrdinalIgnoreCase) >= 0 ? "BIM Pro" : "BIM Free";

            // Only one downgrade can be pending at a time; a second request only shows the
            // existing date and returns.
            if (!string.IsNullOrWhiteSpace(user.ScheduledDowngradePlan))
            {
                string dateStr = user.DowngradeEffectiveDate?.ToLocalTime().ToString("dd/MM/yyyy") ?? "";
                MessageBox.Show(
                    $"Você já possui uma solicitação de downgrade agendada para {user.ScheduledDowngradePlan} em {dateStr}.\n\n" +
                    $"Seus benefícios do plano {currentPlan} permanecem válidos e liberados até essa data.",
                    "ALDADOR — Downgrade Já Agendado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            // Calcula a data de expiração e dias restantes
            DateTime expirationDate = user.PlanExpiresAt ?? DateTime.UtcNow.AddDays(30);
            // PlanExpiresAt is compared with UtcNow, so it is treated as UTC. A missing or past
            // date falls back to 30 days from now.
            if (expirationDate < DateTime.UtcNow) expirationDate = DateTime.UtcNow.AddDays(30);
            
            // Partial days round up. For example, 10.2 days left gives 11, and 0.1 gives 1. Max
            // keeps the result at least 1 when the difference is zero.
            int daysRemaining = Math.Max(1, (int)Math.Ceiling((expirationDate - DateTime.UtcNow).TotalDays));
            string dateString = expirationDate.ToLocalTime().ToString("dd/MM/yyyy");

            // Counts as recurring if the flag is set or if the last payment method contains
            // "cartão" or "card", in any case. This only picks the message wording and whether
            // IsRecurring is cleared.
            bool isRecurring = user.IsRecurring || 
                              (!string.IsNullOrEmpty(user.LastPaymentMethod) && 
                              (user.LastPaymentMethod.IndexOf("cartão", StringComparison.OrdinalIgnoreCase) >= 0 || 
                               user.LastPaymentMethod.IndexOf("card", StringComparison.OrdinalIgnoreCase) >= 0));

            if (isRecurring)
            {
                var confirm = MessageBox.Show(
                    $"Deseja cancelar a renovação da sua assinatura {currentPlan} e agendar o downgrade para {targetPlanNormalized}?\n\n" +
                    $"• O pagamento atual no cartão foi único; não há renovação automática neste fluxo.\n" +
                    $"• Seu acesso total aos recursos do {currentPlan} permanecerá ativo até {dateString} (data em que seria a próxima cobrança, totalizando {daysRemaining} dias restantes de uso).\n" +
                    $"• Uma nova contratação exige sua confirmação no checkout.\n" +
                    $"• A partir de {dateString}, sua conta passará automaticamente para o plano {targetPlanNormalized}.\n\n" +
                    $"Confirmar o cancelamento da renovação e agendamento de downgrade?",
                    "ALDADOR — Cancelar Renovação e Agendar Downgrade",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                // Any answer but Yes leaves the user unchanged.
                if (confirm != MessageBoxResult.Yes) return;

                // Salva o agendamento localmente
                user.ScheduledDowngradePlan = targetPlanNormalized;
                // The effective date is the expiration computed above, including the 30-day
                // fallback, so the overlay in UpdatePlanVisuals shows that same date.
                user.DowngradeEffectiveDate = expirationDate;
                // Cleared only in this branch; the PIX branch below leaves IsRecurring as it is.
                user.IsRecurring = false;

                // Kept on disk for this user, so a re-read profile and the next start still show it.
                ALDADOR.Core.Services.UserService.Instance.SaveScheduledDowngrade(user);
                // The same object is assigned back, with the schedule fields already set on it.
                ALDADOR.Core.Services.UserService.Instance.CurrentUser = user;

                MessageBox.Show(
                    $"Solicitação registrada localmente.\n\n" +
                    $"O acesso ao plano {currentPlan} permanece até {dateString} ({daysRemaining} dias restantes de uso). " +
                    "Este checkout não configura cobrança recorrente.\n\n" +
                    $"Após essa data, sua conta passará para {targetPlanNormalized}.",
                    "ALDADOR — Cancelamento Confirmado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                // The notification's ActionType and ActionPayload carry the plan being left, for
                // whatever handles "open_subscription".
                ALDADOR.Core.Services.NotificationService.Instance.AddNotification(new ALDADOR.Core.Models.NotificationItem
                {
                    Title = "💳 Assinatura recorrente " + currentPlan + " cancelada",
                    Message = $"A renovação automática no cartão foi cancelada. Seu acesso ao plano {currentPlan} continuará disponível até {dateString} (data da próxima cobrança, restando {daysRemaining} dias). Após essa data, seu plano passará para {targetPlanNormalized}.",
                    Category = ALDADOR.Core.Models.NotificationCategory.Plan,
                    Timestamp = DateTime.Now,
                    IsRead = false,
                    ActionText = "Ver Planos",
                    ActionType = "open_subscription",
                    ActionPayload = currentPlan
                });
            }
            else
            {
                var confirm = MessageBox.Show(
                    $"Deseja solicitar o downgrade do seu plano {currentPlan} para {targetPlanNormalized}?\n\n" +
                    $"• Como sua assinatura foi contratada via PIX, seu acesso ao plano {currentPlan} continuará ativo por mais {daysRemaining} dias (até {dateString}, data limite do período contratado).\n" +
                    $"• Suas famílias, texturas e projetos já baixados continuam funcionando normalmente.\n" +
                    $"• Apenas após {dateString} seu plano passará para {targetPlanNormalized}, sem cobranças adicionais.\n\n" +
                    $"Confirmar o agendamento de downgrade?",
                    "ALDADOR — Agendamento de Downgrade",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                // As in the card branch, declining returns before anything changes.
                if (confirm != MessageBoxResult.Yes) return;

                // Salva o agendamento localmente
                user.ScheduledDowngradePlan = targetPlanNormalized;
                // Same schedule fields as the card branch, but IsRecurring is not touched.
                user.DowngradeEffectiveDate = expirationDate;

                ALDADOR.Core.Services.UserService.Instance.SaveScheduledDowngrade(user);
                // The mutated user is assigned back to CurrentUser, as in the card branch.
                ALDADOR.Core.Services.UserService.Instance.CurrentUser = user;

                MessageBox.Show(
                    $"Downgrade agendado com sucesso!\n\n" +
                    $"Seu plano {currentPlan} continuará ativo por mais {daysRemaining} dias (até {dateString}).\n" +
                    $"Aproveite seus benefícios até o final do período contratado! Após a data limite, sua conta passará para {targetPlanNormalized}.",
                    "ALDADOR — Downgrade Agendado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                // The notification uses the same Plan category and "open_subscription" action as
                // the card branch, with different wording.
                ALDADOR.Core.Services.NotificationService.Instance.AddNotification(new ALDADOR.Core.Models.NotificationItem
                {
                    Title = "📅 Downgrade para " + targetPlanNormalized + " agendado",
                    Message = $"Seu plano {currentPlan} continuará ativo por mais {daysRemaining} dias (até {dateString}). Após essa data limite contratada via PIX, sua conta passará automaticamente para {targetPlanNormalized}.",
                    Category = ALDADOR.Core.Models.NotificationCategory.Plan,
                    Timestamp = DateTime.Now,
                    IsRead = false,
                    ActionText = "Ver Planos",
                    ActionType = "open_subscription",
                    ActionPayload = currentPlan
                });
            }

            // Repaints so the target plan's button now shows the scheduled label and is disabled.
            // It runs only after a confirmed request; the earlier returns skip it.
            UpdatePlanVisuals();
            await System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// From Free or Pro this goes straight to checkout at 29.90, the price on the Premium card;
        /// no credit for a current Pro period is computed here.
        /// </summary>
        private void BtnActionPremium_Click(object sender, RoutedEventArgs e)
        {
            if (GetNormalizedCurrentPlan() == "Premium") return;

            StartCheckoutForPlan("BIM Premium", 29.90m);
        }

        /// <summary>
        /// Opens checkout for planName at price, asking first for billing details when they are
        /// missing. This window closes before checkout opens, so its Closed handler (unsubscribing
        /// and clearing _instance) runs first.
        /// </summary>
        private void StartCheckoutForPlan(string planName, decimal price)
        {
            var user = ALDADOR.Core.Services.UserService.Instance.CurrentUser;
            // A null user also goes through the profile dialog; the check is not repeated after it
            // returns.
            if (user == null || !user.IsBillingProfileComplete)
            {
                var profileDlg = new CompleteProfileWindow();
                profileDlg.Owner = this;
                var res = profileDlg.ShowDialog();
                // ShowDialog returns a nullable bool, so false and null both cancel, and the plans
                // window stays open.
                if (res != true) return;
            }

            this.Close();
            var checkoutWin = new CheckoutWindow(planName, price);
            Utils.RevitWindowHelper.AttachToRevit(checkoutWin);
            // Topmost keeps checkout above other windows, since it is shown modeless with Show.
            checkoutWin.Topmost = true;
            checkoutWin.Show();
        }
    }
}
