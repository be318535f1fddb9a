/*
 * Runs a checkout window that sells either a monthly plan or a single family, depending on whether
 * a BimFamily is passed in. On load it creates or reuses a Pix payment and checks its status every
 * three seconds. Opening the card tab creates a Mercado Pago Checkout Pro preference and checks
 * for a payment by its external reference instead. Both checkers end in HandlePaymentSuccessAsync,
 * which stops polling, refreshes the plan or syncs purchases, records the payment, posts a
 * notification, closes this window and opens PaymentSuccessWindow. The Pix result is kept in
 * static fields, so reopening the window for the same user, plan and price within 23 hours shows
 * the same QR code instead of creating a new charge.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ALDADOR.Core.Services;
using ALDADOR.Core.Models;
using System.Diagnostics;

namespace ALDADOR.UI.Views
{
    public partial class CheckoutWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and used in every summary, description, history label and
        /// notification for plan purchases.
        /// </summary>
        private readonly string _planName;
        /// <summary>
        /// Amount charged by both payment methods and stored in the history record; also part of
        /// the Pix cache key.
        /// </summary>
        private readonly decimal _planPrice;
        /// <summary>
        /// When non-null, the window sells this one family instead of a plan; this choice drives
        /// the texts, the payment descriptions, the post-payment refresh path and the notification.
        /// </summary>
        private readonly ALDADOR.Core.Models.BimFamily? _purchasedFamily;
        /// <summary>
        /// Token source for the Pix status loop; replaced on each StartPolling call, cancelled on
        /// success and disposed on close.
        /// </summary>
        private CancellationTokenSource? _pollingCts;
        /// <summary>
        /// Id written to the payment history on success. It comes from the Pix result or, for card
        /// payments, from the approved search result; while it is zero nothing is recorded.
        /// </summary>
        private long _currentPaymentId = 0;

        // Cache estático do Pix para manter o QR Code persistente entre aberturas da janela
        private static PixPaymentResult? _cachedPixResult;
        /// <summary>
        /// Together with the plan name, price and date, forms the key that a cached Pix must match
        /// before it is reused; compared with the current user's Id, which may be null.
        /// </summary>
        private static string? _cachedUserId;
        private static string? _cachedPlanName;
        private static decimal _cachedPlanPrice;
        /// <summary>
        /// UTC creation time of the cached Pix, checked against a 23-hour limit before reuse.
        /// </summary>
        private static DateTime _cachedPixDate = DateTime.MinValue;

        // Dados de checkout do Mercado Pago (preferência Checkout Pro — link seguro que abre a página oficial de pagamento)
        private MercadoPagoPreferenceResult? _cardPreference;
        /// <summary>
        /// Separate from _pollingCts so the Pix and card loops can run side by side and be
        /// cancelled independently.
        /// </summary>
        private CancellationTokenSource? _cardPollingCts;
        /// <summary>
        /// Set in Window_Closing, so a payment or link created after the window closed starts no
        /// loop.
        /// </summary>
        private bool _isClosed;

        /// <summary>
        /// Plan-only overload that forwards a null family, so the subscription wording is used;
        /// called with no arguments, it uses the default plan name and price.
        /// </summary>
        public CheckoutWindow(string planName = "BIM Pro", decimal planPrice = 19.90m) : this(planName, planPrice, null)
        {
        }

        public CheckoutWindow(string planName, decimal planPrice, ALDADOR.Core.Models.BimFamily? purchasedFamily)
        {
            // Must run before any named element below is touched, because those fields are only
            // assigned by InitializeComponent.
            InitializeComponent();
            _planName = planName;
            _planPrice = planPrice;
            _purchasedFamily = purchasedFamily;

            ApplyThemeColors();

            if (_purchasedFamily != null)
            {
                // N2 formats with the current culture, so 19.90m appears as 19,90 under a pt-BR
                // culture and as 19.90 under an en-US one.
                TxtCheckoutSummary.Text = $"Família BIM Avulsa — {_purchasedFamily.Name} (R$ {_planPrice:N2})";
                TxtPixAmount.Text = $"Valor a pagar: R$ {_planPrice:N2}";
                TxtCardAmount.Text = $"Valor a pagar: R$ {_planPrice:N2}";
                BtnOpenCardCheckout.Content = $"🌐  Abrir Mercado Pago e Pagar R$ {_planPrice:N2} no Cartão  ➔";
                TxtCardTabSubtitle.Text = "Pagamento único sem mensalidade";
                TxtPixReminder.Text = "Pagamento único avulso. A família fica vinculada permanentemente à sua conta sem qualquer cobrança recorrente.";
                TxtCardNoticeRecurrence.Text = $"🔒 Pagamento único de R$ {_planPrice:N2} protegido por criptografia de ponta a ponta com fatura identificada como ALDADOR.";
            }
            else
            {
                TxtCheckoutSummary.Text = $"Assinatura Plano {_planName} — R$ {_planPrice:N2} / mês";
                TxtPixAmount.Text = $"Valor a pagar: R$ {_planPrice:N2}";
                TxtCardAmount.Text = $"Valor a pagar: R$ {_planPrice:N2}";
                // The subscription branch leaves the card subtitle, Pix reminder and recurrence
                // notice unchanged; only the family branch rewrites them.
                BtnOpenCardCheckout.Content = $"🌐  Abrir Mercado Pago e Assinar R$ {_planPrice:N2}/mês  ➔";
            }

            var currentUser = UserService.Instance.CurrentUser;

            // PlanType is compared ignoring case, so "pro", "Pro" and "BIM Pro" all count. A plan
            // named "BIM Premium" is a Premium target, while any family purchase never is.
            bool isCurrentlyPro = currentUser != null 
                && (currentUser.PlanType.Equals("Pro", StringComparison.OrdinalIgnoreCase) 
                    || currentUser.PlanType.Equals("BIM Pro", StringComparison.OrdinalIgnoreCase));

            bool isTargetPremium = _purchasedFamily == null
                && _planName.IndexOf("Premium", StringComparison.OrdinalIgnoreCase) >= 0;

            // Runs after the texts above, so the upgrade label replaces the card button content
            // set earlier.
            if (isCurrentlyPro && isTargetPremium)
            {
                BoxPixUpgradeNotice.Visibility = Visibility.Visible;
                BoxCardUpgradeNotice.Visibility = Visibility.Visible;
                TxtCardUpgradeNoticeTitle.Text = "Upgrade para BIM Premium";
                TxtCardUpgradeNoticeBody.Text = $"O valor de R$ {_planPrice:N2} será cobrado agora. Após a confirmação, o Premium terá 30 dias adicionais ao período ainda ativo.";
                BtnOpenCardCheckout.Content = "Pagar e ativar Premium no Mercado Pago  ➔";
            }
        }

        private void ApplyThemeColors()
        {
            // Reads the active theme from ThemeService and passes it, with this window, to
            // ThemeManager.
            var theme = ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, theme);
        }

        /// <summary>
        /// The handler has to be async void to match the event signature; InitPixCheckoutAsync
        /// reports its own errors in the Pix status texts.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await InitPixCheckoutAsync();
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling wakes the waiting Task.Delay in each loop with a TaskCanceledException,
            // which ends the loop. Nulling the fields makes any later ?.Cancel call a no-op.
            _isClosed = true;
            _pollingCts?.Cancel();
            _pollingCts?.Dispose();
            _pollingCts = null;

            _cardPollingCts?.Cancel();
            _cardPollingCts?.Dispose();
            _cardPollingCts = null;
            // The same call is made again on the success path after this window closes.
            ALDADOR.UI.Utils.RevitWindowHelper.EnsureRevitEnabled();
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void BtnClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Both close handlers go through Close, so the cleanup in Window_Closing runs either
            // way.
            this.Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // --- Selecção de Aba ---

        private void TabPix_Click(object sender, MouseButtonEventArgs e)
        {
            ContentPix.Visibility = Visibility.Visible;
            ContentCard.Visibility = Visibility.Collapsed;

            // The selected tab gets the accent brushes and a 2-pixel border; the other tab goes
            // back to the card brushes with 1.5 pixels.
            TabPixBorder.Background = (System.Windows.Media.Brush)FindResource("AccentLightBrush");
            TabPixBorder.BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush");
            TabPixBorder.BorderThickness = new Thickness(2);

            TabCardBorder.Background = (System.Windows.Media.Brush)FindResource("CardBrush");
            TabCardBorder.BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush");
            TabCardBorder.BorderThickness = new Thickness(1.5);
        }

        private void TabCard_Click(object sender, MouseButtonEventArgs e)
        {
            ContentPix.Visibility = Visibility.Collapsed;
            ContentCard.Visibility = Visibility.Visible;

            TabCardBorder.Background = (System.Windows.Media.Brush)FindResource("AccentLightBrush");
            TabCardBorder.BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush");
            TabCardBorder.BorderThickness = new Thickness(2);

            TabPixBorder.Background = (System.Windows.Media.Brush)FindResource("CardBrush");
            TabPixBorder.BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush");
            TabPixBorder.BorderThickness = new Thickness(1.5);

            // Fire-and-forget: a click on the card tab creates a preference and starts the card
            // loop through StartCardPolling only while no link has been created, so a link already
            // shown keeps being polled. Failures are shown by InitCardCheckoutAsync itself.
            if (_cardPreference == null || !_cardPreference.Success) _ = InitCardCheckoutAsync();
        }

        // --- Pagamento Pix (Mercado Pago API) ---

        private async Task InitPixCheckoutAsync()
        {
            // Resets the Pix panel to its loading state before any network call, so a QR code from
            // an earlier attempt is never left on screen.
            TxtPixCode.Text = string.Empty;
            BtnCopyPix.IsEnabled = false;
            ImgPixQrCode.Source = null;
            ImgPixQrCode.Visibility = Visibility.Collapsed;
            BoxQrBlank.Visibility = Visibility.Visible;
            TxtQrPlaceholder.Text = "Gerando Pix...";

            try
            {
                TxtPixStatus.Text = "Conectando ao Mercado Pago e gerando PIX...";
                TxtPixStatusIcon.Text = "⏳";

                var user = UserService.Instance.CurrentUser;
                // Fallback values are used when no user is logged in. An empty CPF/CNPJ is passed
                // unchanged, and the resulting error text is checked further down.
                var email = user?.Email ?? "contato@aldador.example";
                var fullName = user?.FullName ?? "Cliente ALDADOR";
                var cpf = user?.CpfCnpj ?? "";

                // Example: a Pix created at 10:00 UTC is still reusable at 08:59 the next day (22
                // h 59 min old) but not at 09:00, because exactly 23 hours fails the strict
                // less-than check.
                if (_cachedPixResult != null &&
                    _cachedUserId == user?.Id &&
                    _cachedPlanName == _planName &&
                    _cachedPlanPrice == _planPrice &&
                    (DateTime.UtcNow - _cachedPixDate) < TimeSpan.FromHours(23) &&
                    _cachedPixResult.PaymentId > 0)
                {
                    // A cached Pix is reused only after asking Mercado Pago for its current
                    // status. Approved goes straight to the success flow; pending restores the QR
                    // code and resumes polling; any other status drops the cache and falls through
                    // to create a new payment.
                    var statusCached = await MercadoPagoService.GetPaymentStatusAsync(_cachedPixResult.PaymentId);
                    if (statusCached.IsApproved)
                    {
                        // Needed for the payment history record written by the success flow.
                        _currentPaymentId = _cachedPixResult.PaymentId;
                        await HandlePaymentSuccessAsync("PIX");
                        return;
                    }
                    else if (statusCached.IsPending)
                    {
                        // Has to be set before StartPolling, which does nothing while the id is
                        // zero.
                        _currentPaymentId = _cachedPixResult.PaymentId;

                        if (!string.IsNullOrWhiteSpace(_cachedPixResult.QrCode))
                        {
                            TxtPixCode.Text = _cachedPixResult.QrCode;
                            BtnCopyPix.IsEnabled = true;
                        }

                        if (!string.IsNullOrWhiteSpace(_cachedPixResult.QrCodeBase64))
                        {
                            ApplyQrCodeBase64(_cachedPixResult.QrCodeBase64);
                        }
                        else
                        {
                            TxtQrPlaceholder.Text = "QR indisponível. Use o Pix Copia e Cola.";
                        }

                        TxtPixStatus.Text = "Aguardando pagamento, abra o app do seu banco e finalize sua assinatura...!";
                        TxtPixStatusIcon.Text = "🔄";

                        StartPolling();
                        return;
                    }
                    else
                    {
                        // Only the result is cleared. The key fields keep their values, but the
                        // null result fails the first cache condition.
                        _cachedPixResult = null;
                    }
                }

                // For a family the name comes from the family object; otherwise it comes from the
                // plan.
                string description = _purchasedFamily != null 
                    ? "Compra Família " + _purchasedFamily.Name + " - ALDADOR" 
                    : ("Assinatura " + _planName + " - ALDADOR");

                // After cpf, the arguments are null and the family AssetCode, which is itself null
                // for plan purchases.
                var result = await MercadoPagoService.CreatePixPaymentAsync(
                    _planPrice,
                    description,
                    email,
                    fullName,
                    cpf,
                    null,
                    _purchasedFamily?.AssetCode);

                if (result.Success)
                {
                    _currentPaymentId = result.PaymentId;

                    // Cached only after a successful creation, together with the key fields and
                    // the UTC time, so a later window for the same user, plan and price reuses
                    // this charge.
                    _cachedPixResult = result;
                    _cachedUserId = user?.Id;
                    _cachedPlanName = _planName;
                    _cachedPlanPrice = _planPrice;
                    _cachedPixDate = DateTime.UtcNow;

                    // The copy-and-paste code and the image are independent, and either can be
                    // missing. A missing image leaves the placeholder text, and the code can still
                    // be copied.
                    if (!string.IsNullOrWhiteSpace(result.QrCode))
                    {
                        TxtPixCode.Text = result.QrCode;
                        BtnCopyPix.IsEnabled = true;
                    }

                    if (!string.IsNullOrWhiteSpace(result.QrCodeBase64))
                    {
                        ApplyQrCodeBase64(result.QrCodeBase64);
                    }
                    else
                    {
                        TxtQrPlaceholder.Text = "QR indisponível. Use o Pix Copia e Cola.";
                    }

                    TxtPixStatus.Text = "Aguardando pagamento, abra o app do seu banco e finalize sua assinatura...!";
                    TxtPixStatusIcon.Text = "🔄";

                    StartPolling();
                }
                else
                {
                    // No polling starts on failure. The placeholder shows the CPF/CNPJ hint only
                    // when the error message contains that exact text.
                    TxtPixStatus.Text = "Status: " + (result.ErrorMessage ?? "Aguardando pagamento");
                    TxtPixStatusIcon.Text = "ℹ️";
                    TxtQrPlaceholder.Text = result.ErrorMessage?.Contains("CPF/CNPJ") == true
                        ? "Cadastre seu CPF/CNPJ no perfil ALDADOR e abra esta janela novamente."
                        : "Não foi possível gerar o Pix. Feche e abra esta janela novamente.";
                }
            }
            catch (Exception ex)
            {
                // Also catches exceptions from the cached status check and from the success flow,
                // since both run inside this try.
                TxtPixStatus.Text = "Erro ao gerar Pix: " + ex.Message;
                TxtPixStatusIcon.Text = "ℹ️";
                TxtQrPlaceholder.Text = "Não foi possível gerar o Pix. Feche e abra esta janela novamente.";
            }
        }

        private void ApplyQrCodeBase64(string base64)
        {
            // An empty string leaves the placeholder box showing instead of an empty image.
            if (string.IsNullOrWhiteSpace(base64))
            {
                ImgPixQrCode.Visibility = Visibility.Collapsed;
                BoxQrBlank.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                byte[] imageBytes = Convert.FromBase64String(base64);
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new System.IO.MemoryStream(imageBytes);
                // OnLoad reads the whole stream during EndInit, so the bitmap no longer needs the
                // MemoryStream. Freeze then makes the bitmap read-only.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();

                ImgPixQrCode.Source = bitmap;
                ImgPixQrCode.Visibility = Visibility.Visible;
                BoxQrBlank.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Se falhar a conversão do BASE64, mostra o placeholder em texto em vez de um ícone quebrado
                ImgPixQrCode.Visibility = Visibility.Collapsed;
                BoxQrBlank.Visibility = Visibility.Visible;
                TxtQrPlaceholder.Text = "QR indisponível. Use o Pix Copia e Cola.";
            }
        }

        private void StartPolling()
        {
            // Polling starts only when a payment id is known and the window is still open.
            // Cancelling the previous source first leaves at most one active Pix loop per window.
            if (_currentPaymentId > 0 && !_isClosed)
            {
                _pollingCts?.Cancel();
                _pollingCts = new CancellationTokenSource();
                _ = StartPollingStatusAsync(_currentPaymentId, _pollingCts.Token);
            }
        }

        private async Task StartPollingStatusAsync(long paymentId, CancellationToken ct)
        {
            // Each pass waits 3 seconds before checking, so the first check comes 3 s after start.
            // The loop ends on approval, on cancelled or rejected, or on cancellation; any other
            // status, such as pending, keeps it looping.
            while (!ct.IsCancellationRequested)
            {
                // Errors from a single check fall into the empty catch at the bottom, and the loop
                // tries again after the next 3-second wait.
                try
                {
                    await Task.Delay(3000, ct);
                    if (ct.IsCancellationRequested) break;

                    var status = await MercadoPagoService.GetPaymentStatusAsync(paymentId);
                    if (status.IsApproved)
                    {
                        // The loop breaks right after dispatching the success flow, so approval
                        // triggers that flow once per loop.
                        await Dispatcher.InvokeAsync(() => HandlePolledPaymentSuccessAsync("PIX"));
                        break;
                    }
                    else if (status.Status == "cancelled" || status.Status == "rejected")
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // StatusDetail is preferred over the bare status when Mercado Pago
                            // supplies one.
                            TxtPixStatus.Text = "Pagamento " + (status.StatusDetail ?? status.Status) + ". Tente novamente.";
                            TxtPixStatusIcon.Text = "❌";
                        });
                        break;
                    }
                }
                catch (TaskCanceledException)
                {
                    // Task.Delay throws this when the token is cancelled during the wait, which is
                    // the normal exit on close or on success.
                    break;
                }
                catch
                {
                }
            }
        }

        private void BtnCopyPix_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is copied until a Pix code has been shown. The button label changes to
            // report the result and is not reset afterwards.
            if (string.IsNullOrWhiteSpace(TxtPixCode.Text)) return;
            try
            {
                System.Windows.Clipboard.SetText(TxtPixCode.Text);
                BtnCopyPix.Content = "✓  Copiado!";
            }
            catch
            {
                BtnCopyPix.Content = "Falha ao copiar";
            }
        }

        // --- Pagamento Cartão de Crédito / Débito (Mercado Pago Checkout Pro) ---

        private async Task InitCardCheckoutAsync()
        {
            try
            {
                TxtCardStatus.Text = "Conectando ao Mercado Pago e gerando link seguro...";
                TxtCardStatusIcon.Text = "⏳";
                // The open button stays disabled until a link exists, so it cannot be clicked with
                // an old or missing preference.
                BtnOpenCardCheckout.IsEnabled = false;

                var user = UserService.Instance.CurrentUser;
                var email = user?.Email ?? "contato@aldador.example";
                var fullName = user?.FullName ?? "Cliente ALDADOR";

                // Three wordings: a family at price 0m gives "Resgate Família …", a family at any
                // other price gives "Compra Família …", and a plan gives "Assinatura … - ALDADOR".
                string description = (_purchasedFamily != null && _planPrice == 0m) 
                    ? "Resgate Família " + _purchasedFamily.Name + " - ALDADOR" 
                    : (_purchasedFamily != null 
                        ? "Compra Família " + _purchasedFamily.Name + " - ALDADOR" 
                        : ("Assinatura " + _planName + " - ALDADOR"));

                // 1. Criar preferência Checkout Pro e obter as URLs
                _cardPreference = await MercadoPagoService.CreateCardPreferenceAsync(
                    _planPrice,
                    description,
                    email,
                    fullName,
                    null,
                    _purchasedFamily?.AssetCode);

                // A successful response without an InitPoint is treated as a failure, because that
                // URL is what the browser opens.
                if (_cardPreference.Success && !string.IsNullOrWhiteSpace(_cardPreference.InitPoint))
                {
                    TxtCardLink.Text = _cardPreference.InitPoint;
                    TxtCardStatus.Text = "Aguardando conclusão do pagamento no navegador...";
                    TxtCardStatusIcon.Text = "🔄";
                    BtnOpenCardCheckout.IsEnabled = true;

                    // Card status is looked up by the preference's ExternalReference;
                    // StartCardPolling starts nothing when that reference is empty.
                    StartCardPolling(_cardPreference.ExternalReference);
                }
                else
                {
                    TxtCardStatus.Text = "Status: " + (_cardPreference.ErrorMessage ?? "Erro ao gerar link oficial.");
                    TxtCardStatusIcon.Text = "ℹ️";
                    BtnOpenCardCheckout.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                TxtCardStatus.Text = "Erro ao conectar: " + ex.Message;
                TxtCardStatusIcon.Text = "❌";
                BtnOpenCardCheckout.IsEnabled = false;
            }
        }

        private void StartCardPolling(string externalReference)
        {
            if (string.IsNullOrWhiteSpace(externalReference) || _isClosed) return;

            _cardPollingCts?.Cancel();
            _cardPollingCts = new CancellationTokenSource();
            _ = StartPollingCardStatusAsync(externalReference, _cardPollingCts.Token);
        }

        /// <summary>
        /// Unlike the Pix loop, this one searches by external reference, takes the payment id from
        /// the approved result, and on cancelled or rejected only updates the text and keeps
        /// polling.
        /// </summary>
        private async Task StartPollingCardStatusAsync(string externalReference, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(3000, ct);
                    if (ct.IsCancellationRequested) break;

                    var status = await MercadoPagoService.SearchPaymentByExternalReferenceAsync(externalReference);
                    if (status.IsApproved)
                    {
                        // Only a positive id replaces _currentPaymentId; otherwise the earlier
                        // value is kept and used for the history record.
                        if (status.PaymentId > 0)
                        {
                            _currentPaymentId = status.PaymentId;
                        }
                        await Dispatcher.InvokeAsync(() => HandlePolledPaymentSuccessAsync("Cartão de Crédito (Mercado Pago)"));
                        break;
                    }
                    else if (status.Status == "cancelled" || status.Status == "rejected")
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            TxtCardStatus.Text = "Pagamento " + (status.StatusDetail ?? status.Status) + ". Tente novamente ou use outro meio.";
                            TxtCardStatusIcon.Text = "❌";
                        });
                    }
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                catch
                {
                }
            }
        }

        private void BtnOpenCardCheckout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_cardPreference != null && !string.IsNullOrWhiteSpace(_cardPreference.InitPoint))
                {
                    // UseShellExecute = true makes the system open the URL with the default
                    // handler; on .NET 8 the default is false, and Process.Start would try to run
                    // the URL as a program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = _cardPreference.InitPoint,
                        UseShellExecute = true
                    });
                    TxtCardStatus.Text = "Página do Mercado Pago aberta no seu navegador. Conclua o pagamento por lá!";
                    TxtCardStatusIcon.Text = "🌐";
                }
                else
                {
                    // Reached while the preference is still being created or after creating it
                    // failed.
                    MessageBox.Show("O link de pagamento ainda está sendo gerado. Aguarde um instante.", "ALDADOR — Pagamento", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // The copy-link fallback works because TxtCardLink holds the same InitPoint.
                MessageBox.Show("Não foi possível abrir o navegador automaticamente: " + ex.Message + "\n\nVocê pode clicar em 'Copiar Link' e colar no seu navegador.", "ALDADOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnCopyCardLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty link does nothing and leaves the button label unchanged.
                if (!string.IsNullOrWhiteSpace(TxtCardLink.Text))
                {
                    System.Windows.Clipboard.SetText(TxtCardLink.Text);
                    BtnCopyCardLink.Content = "✓  Copiado!";
                }
            }
            catch
            {
                BtnCopyCardLink.Content = "Falha ao copiar";
            }
        }

        // --- Finalização Bem-Sucedida ---

        /// <summary>
        /// The success flow as the polling loops start it. They do not await its task, so a
        /// failure is caught here and shown instead of the confirming text.
        /// </summary>
        private async Task HandlePolledPaymentSuccessAsync(string method)
        {
            try { await HandlePaymentSuccessAsync(method); }
            catch (Exception ex)
            {
                TxtPixStatus.Text = TxtCardStatus.Text = "Erro ao finalizar o pagamento: " + ex.Message;
                TxtPixStatusIcon.Text = TxtCardStatusIcon.Text = "❌";
            }
        }

        private async Task HandlePaymentSuccessAsync(string method)
        {
            // Both loops are cancelled first so neither can start this flow again. Their sources
            // are disposed later in Window_Closing.
            _pollingCts?.Cancel();
            _cardPollingCts?.Cancel();

            // Limpa o cache do Pix, já que foi concluído com sucesso!
            _cachedPixResult = null;
            // Clearing the static Pix cache means the next window creates a fresh charge instead
            // of finding this paid one.
            _cardPreference = null;

            TxtPixStatusIcon.Text = "⏳";
            TxtPixStatus.Text = _purchasedFamily != null
                ? "Pagamento confirmado! Liberando sua família no Revit..."
                : "Pagamento confirmado! Finalizando ativação do plano...";
            TxtCardStatusIcon.Text = "⏳";
            // Both tabs show the same progress text, whichever method paid.
            TxtCardStatus.Text = TxtPixStatus.Text;
            BtnOpenCardCheckout.IsEnabled = false;

            // For a plan, the new plan type is read back from the Supabase profile and saved to
            // the stored session and to UserService. For a family, purchases are synced from the
            // cloud instead.
            if (_purchasedFamily == null)
            {
                var session = await SessionStorageService.LoadValidSessionAsync();
                // Without a stored session or access token, the profile refresh is skipped and the
                // flow continues with the old plan data.
                if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
                {
                    var updatedProfile = await SupabaseAuthService.GetProfileAsync(session.UserId, session.AccessToken);
                    if (updatedProfile == null)
                    {
                        // If thrown, the rest of this method does not run: no history record, no
                        // notification and no success window.
                        throw new InvalidOperationException("Pagamento aprovado, mas o perfil ainda não foi atualizado. Reabra o ALDADOR.");
                    }
                    session.PlanType = updatedProfile.PlanType;
                    SessionStorageService.SaveSession(session);
                    // Assigning CurrentUser here is the same step BtnFinishSuccess_Click uses to
                    // refresh the rest of the UI.
                    UserService.Instance.CurrentUser = updatedProfile;
                }
            }
            else
            {
                await PurchasesService.Instance.SyncWithCloudAsync();
            }

            // History is written only with a known payment id; the label and the note depend on
            // whether a family or a plan was bought.
            if (_currentPaymentId > 0)
            {
                var planLabel = _purchasedFamily != null
                    ? "Compra Família " + _purchasedFamily.Name
                    : "Assinatura " + _planName;
                PaymentHistoryService.Instance.RecordPayment(
                    _currentPaymentId,
                    planLabel,
                    _planPrice,
                    method,
                    "Aprovado",
                    _purchasedFamily != null
                        ? "Aquisição avulsa da família " + _purchasedFamily.Name
                        : "Assinatura " + _planName + " confirmada via Mercado Pago");
            }

            // Keeps the confirmation text on screen for 1.5 seconds before the notification is
            // posted and the window closes.
            await Task.Delay(1500);

            // Family notifications use the System category and point to the families tab with the
            // AssetCode. Plan notifications use Financial and point to the subscription with the
            // plan name.
            if (_purchasedFamily != null)
            {
                // Notifica o sucesso da aquisição avulsa no sistema de notificações!
                NotificationService.Instance.AddNotification(new ALDADOR.Core.Models.NotificationItem
                {
                    Title = "🎉 Família " + _purchasedFamily.Name + " Desbloqueada!",
                    Message = "Seu pagamento via " + method + " foi aprovado. A família já está liberada para download e inserção no seu Revit!",
                    Category = ALDADOR.Core.Models.NotificationCategory.System,
                    Timestamp = DateTime.Now,
                    IsRead = false,
                    ActionText = "Inserir Família",
                    ActionType = "open_tab_families",
                    ActionPayload = _purchasedFamily.AssetCode
                });
            }
            else
            {
                // Notifica o sistema de notificações sobre o sucesso do pagamento da assinatura
                NotificationService.Instance.AddNotification(new ALDADOR.Core.Models.NotificationItem
                {
                    Title = "🎉 Parabéns pela assinatura ALDADOR " + _planName,
                    Message = $"Seu plano foi ativado com sucesso via {method}! O acesso ilimitado a famílias e materiais {_planName} já está disponível no seu Revit.",
                    Category = ALDADOR.Core.Models.NotificationCategory.Financial,
                    Timestamp = DateTime.Now,
                    IsRead = false,
                    ActionText = "Ver Assinatura",
                    ActionType = "open_subscription",
                    ActionPayload = _planName
                });
            }

            // Fecha a janela de checkout e exibe a tela de sucesso
            try
            {
                // Close runs Window_Closing, which disposes the already cancelled token sources.
                // The success window is created only after this.
                this.Close();
            }
            catch
            {
            }

            ALDADOR.UI.Utils.RevitWindowHelper.EnsureRevitEnabled();
            // Family purchases use the family constructor; plans pass the plan name and null.
            var successWin = _purchasedFamily != null
                ? new PaymentSuccessWindow(_purchasedFamily)
                : new PaymentSuccessWindow(_planName, null);
            // Topmost keeps the success window above the other windows once this checkout window
            // is gone.
            successWin.Topmost = true;
            successWin.Show();
        }

        private void BtnFinishSuccess_Click(object sender, RoutedEventArgs e)
        {
            // With no logged-in user the reassignment is skipped, but the window still closes and
            // runs its Window_Closing cleanup.
            var user = UserService.Instance.CurrentUser;
            if (user != null)
            {
                // Dispara o evento CurrentUserChanged manual para atualizar drop-downs e UI
                UserService.Instance.CurrentUser = user;
            }
            this.Close();
        }
    }
}
