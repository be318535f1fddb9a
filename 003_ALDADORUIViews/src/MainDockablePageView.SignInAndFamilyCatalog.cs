/*
 * Runs the sign-in side and the family catalog side of the dockable page. Sign-in, registration
 * and the three-step password recovery (send code, verify code, set new password) all call the
 * static auth service. They share one busy state and one pair of error/success banners. Recovery
 * state lives in _recoveryEmail, _recoveryAccessToken and a one-second countdown timer, and each
 * step checks for the value the previous step stored. The catalog keeps one cached list of
 * families, which grows a page at a time. It is filtered by the selected chip, by the selected
 * categories and by a local search score before the cards are drawn.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;

namespace ALDADOR.UI.Views;

public partial class MainDockablePageView : Page
{
    private void OnConfirmationDoneClicked(object sender, RoutedEventArgs e)
    {
        // The address typed on the confirmation card is read first, and the login form is
        // prefilled with it, so the user only has to type the password.
        string confirmedEmail = TxtConfirmationTargetEmail.Text;
        ShowLoginForm();
        if (!string.IsNullOrWhiteSpace(confirmedEmail))
        {
            TxtLoginEmail.Text = confirmedEmail;
            TxtLoginPassword.Focus();
        }
    }

    private async void OnForgotPasswordClicked(object sender, MouseButtonEventArgs e)
    {
        HideAuthError();
        HideAuthSuccess();
        string email = TxtLoginEmail.Text.Trim();

        if (string.IsNullOrWhiteSpace(email) || !email.Contains("@") || !email.Contains("."))
        {
            ShowAuthError("Digite seu e-mail no campo acima para receber o código de recuperação.");
            TxtLoginEmail.Focus();
            return;
        }

        SetAuthBusy(isBusy: true);
        try
        {
            PasswordResetResult result = await SupabaseAuthService.SendPasswordResetCodeAsync(email);
            if (result.Success)
            {
                // The address is stored only after the code has been sent. Verify and resend both
                // read it back and return to login when it is empty.
                _recoveryEmail = email;
                ShowForgotCodeForm(email);
            }
            else
            {
                ShowAuthError(result.ErrorMessage ?? "Erro ao enviar código de recuperação. Verifique seu e-mail.");
            }
        }
        catch (Exception ex)
        {
            ShowAuthError("Erro ao solicitar recuperação: " + ex.Message);
        }
        finally
        {
            SetAuthBusy(isBusy: false);
        }
    }

    /// <summary>
    /// Shows only the code panel and hides the tabs, so the user can leave this step only through
    /// the cancel or resend actions.
    /// </summary>
    private void ShowForgotCodeForm(string email)
    {
        PanelLoginForm.Visibility = Visibility.Collapsed;
        PanelRegisterForm.Visibility = Visibility.Collapsed;
        PanelConfirmationCard.Visibility = Visibility.Collapsed;
        PanelForgotNewPasswordForm.Visibility = Visibility.Collapsed;
        PanelForgotCodeForm.Visibility = Visibility.Visible;
        PanelAuthTabs.Visibility = Visibility.Collapsed;

        TxtAuthTitle.Text = "Confirme o Código";
        TxtAuthSubtitle.Text = "Digite o código que enviamos para o seu e-mail.";

        TxtForgotCodeEmail.Text = email;
        TxtForgotCode.Text = string.Empty;
        HideAuthError();
        HideAuthSuccess();

        // Start Countdown
        StartRecoveryCountdown();
        TxtForgotCode.Focus();
    }

    /// <summary>
    /// The timer and its Tick handler are created only on the first call and reused afterwards, so
    /// the handler is attached exactly once. Each later call only resets the seconds and starts the
    /// timer again.
    /// </summary>
    private void StartRecoveryCountdown()
    {
        _recoverySecondsRemaining = 120;
        UpdateTimerDisplay();
        
        if (_recoveryTimer == null)
        {
            _recoveryTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _recoveryTimer.Tick += (s, ev) =>
            {
                // Decrementing before the check means the 120th tick reaches 0. That tick shows
                // the expired text instead of 00:00 from UpdateTimerDisplay, and the timer stops.
                _recoverySecondsRemaining--;
                if (_recoverySecondsRemaining <= 0)
                {
                    _recoveryTimer.Stop();
                    TxtForgotTimer.Text = "⏱️ Código expirado (00:00)";
                    // The expired state uses a fixed RGB brush. UpdateTimerDisplay puts the accent
                    // brush back when the countdown is restarted.
                    TxtForgotTimer.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                }
                else
                {
                    UpdateTimerDisplay();
                }
            };
        }
        
        _recoveryTimer.Start();
    }

    private void StopRecoveryCountdown()
    {
        _recoveryTimer?.Stop();
    }

    private void UpdateTimerDisplay()
    {
        // The remaining seconds are split into minutes and seconds, each padded to two digits. For
        // example, 125 becomes 2 and 5 and is shown as 02:05, and 9 becomes 00:09.
        int mins = _recoverySecondsRemaining / 60;
        int secs = _recoverySecondsRemaining % 60;
        TxtForgotTimer.Text = $"⏱️ Expira em {mins:D2}:{secs:D2}";
        TxtForgotTimer.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
    }

    /// <summary>
    /// Typed input is rejected as a whole if any character is not a digit. Marking the event
    /// handled keeps the text out of the box.
    /// </summary>
    private void TxtForgotCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Allow only numeric characters
        string input = e.Text;
        foreach (char c in input)
        {
            if (!char.IsDigit(c))
            {
                e.Handled = true;
                return;
            }
        }
    }

    private void TxtForgotCode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && BtnVerifyForgotCode.IsEnabled)
        {
            // Pressing Enter runs the same handler as the verify button, so both paths share the
            // validation below; while a request runs the button is disabled and Enter is ignored.
            OnVerifyForgotCodeClicked(sender, e);
        }
    }

    private async void OnVerifyForgotCodeClicked(object sender, RoutedEventArgs e)
    {
        HideAuthError();
        HideAuthSuccess();

        string code = TxtForgotCode.Text.Trim();
        // After trimming, the code must be 6 to 8 characters long. A 5-digit code is rejected here
        // before any call to the service.
        if (string.IsNullOrWhiteSpace(code) || code.Length < 6 || code.Length > 8)
        {
            ShowAuthError("O código de confirmação deve conter entre 6 e 8 dígitos.");
            TxtForgotCode.Focus();
            return;
        }

        // Guards against reaching this step without a successful send, for example after cancel
        // has cleared the address.
        if (string.IsNullOrWhiteSpace(_recoveryEmail))
        {
            ShowAuthError("Sessão de recuperação inválida. Inicie o processo novamente.");
            ShowLoginForm();
            return;
        }

        SetAuthBusy(isBusy: true);
        try
        {
            PasswordResetResult result = await SupabaseAuthService.VerifyPasswordResetCodeAsync(_recoveryEmail, code);
            // Success also requires a non-empty access token, because that token is the only
            // credential the new-password step sends with UpdateUserPasswordAsync.
            if (result.Success && !string.IsNullOrWhiteSpace(result.AccessToken))
            {
                // Success! Stop the timer and transition to password setup.
                StopRecoveryCountdown();
                _recoveryAccessToken = result.AccessToken;
                ShowForgotNewPasswordForm();
            }
            else
            {
                ShowAuthError(result.ErrorMessage ?? "Código incorreto ou expirado. Tente novamente.");
                // Selecting the wrong code lets the next digits typed replace it.
                TxtForgotCode.SelectAll();
                TxtForgotCode.Focus();
            }
        }
        catch (Exception ex)
        {
            ShowAuthError("Erro ao verificar código: " + ex.Message);
        }
        finally
        {
            SetAuthBusy(isBusy: false);
        }
    }

    /// <summary>
    /// Resend reuses the address stored by the first send, so it never reads the login field again.
    /// </summary>
    private async void OnResendForgotCodeClicked(object sender, MouseButtonEventArgs e)
    {
        HideAuthError();
        HideAuthSuccess();

        if (string.IsNullOrWhiteSpace(_recoveryEmail))
        {
            ShowLoginForm();
            return;
        }

        SetAuthBusy(isBusy: true);
        try
        {
            PasswordResetResult result = await SupabaseAuthService.SendPasswordResetCodeAsync(_recoveryEmail);
            if (result.Success)
            {
                // The countdown restarts at 120 seconds only when the new code was actually sent.
                // The old code is also cleared from the box.
                StartRecoveryCountdown();
                ShowAuthSuccess("Novo código de confirmação enviado para seu e-mail.");
                TxtForgotCode.Text = string.Empty;
                TxtForgotCode.Focus();
            }
            else
            {
                ShowAuthError(result.ErrorMessage ?? "Erro ao reenviar código.");
            }
        }
        catch (Exception ex)
        {
            ShowAuthError("Erro ao reenviar: " + ex.Message);
        }
        finally
        {
            SetAuthBusy(isBusy: false);
        }
    }

    private void ShowForgotNewPasswordForm()
    {
        PanelLoginForm.Visibility = Visibility.Collapsed;
        PanelRegisterForm.Visibility = Visibility.Collapsed;
        PanelConfirmationCard.Visibility = Visibility.Collapsed;
        PanelForgotCodeForm.Visibility = Visibility.Collapsed;
        PanelForgotNewPasswordForm.Visibility = Visibility.Visible;
        PanelAuthTabs.Visibility = Visibility.Collapsed;

        TxtAuthTitle.Text = "Criar Nova Senha";
        TxtAuthSubtitle.Text = "Digite e confirme sua nova senha de acesso.";

        // Both password boxes are emptied each time this form is shown, so no earlier attempt is
        // left behind.
        TxtForgotNewPassword.Password = string.Empty;
        TxtForgotConfirmPassword.Password = string.Empty;

        HideAuthError();
        HideAuthSuccess();
        TxtForgotNewPassword.Focus();
    }

    private void TxtForgotConfirmPassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && BtnSubmitNewPassword.IsEnabled)
        {
            OnSubmitNewPasswordClicked(sender, e);
        }
    }

    private async void OnSubmitNewPasswordClicked(object sender, RoutedEventArgs e)
    {
        HideAuthError();
        HideAuthSuccess();

        string newPassword = TxtForgotNewPassword.Password;
        string confirmPassword = TxtForgotConfirmPassword.Password;

        // The checks run in order and stop at the first failure. First the length: at least 6
        // characters and not only whitespace. Then the two entries must match. Last, the token
        // from the verify step must be present.
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 6)
        {
            ShowAuthError("A nova senha deve conter pelo menos 6 caracteres.");
            TxtForgotNewPassword.Focus();
            return;
        }

        if (newPassword != confirmPassword)
        {
            ShowAuthError("As senhas digitadas não coincidem. Digite a mesma senha nos dois campos.");
            TxtForgotConfirmPassword.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(_recoveryAccessToken))
        {
            ShowAuthError("Sessão de autorização expirada. Solicite o código novamente.");
            ShowLoginForm();
            return;
        }

        SetAuthBusy(isBusy: true);
        try
        {
            PasswordResetResult result = await SupabaseAuthService.UpdateUserPasswordAsync(_recoveryAccessToken, newPassword);
            if (result.Success)
            {
                // The address is copied before the recovery fields are cleared, so it can still
                // prefill the login form after the reset.
                string loginEmail = _recoveryEmail ?? string.Empty;
                _recoveryEmail = null;
                _recoveryAccessToken = null;

                ShowLoginForm();
                if (!string.IsNullOrWhiteSpace(loginEmail))
                {
                    TxtLoginEmail.Text = loginEmail;
                }
                TxtLoginPassword.Password = string.Empty;
                TxtLoginPassword.Focus();
                ShowAuthSuccess("Senha alterada com sucesso! Você já pode entrar com sua nova senha.");
            }
            else
            {
                ShowAuthError(result.ErrorMessage ?? "Erro ao alterar a senha. Tente novamente.");
            }
        }
        catch (Exception ex)
        {
            ShowAuthError("Erro ao atualizar senha: " + ex.Message);
        }
        finally
        {
            SetAuthBusy(isBusy: false);
        }
    }

    /// <summary>
    /// Cancelling stops the timer and clears both the address and the token. A later verify or
    /// password submit then falls back to the login form.
    /// </summary>
    private void OnCancelRecoveryClicked(object sender, RoutedEventArgs e)
    {
        StopRecoveryCountdown();
        _recoveryEmail = null;
        _recoveryAccessToken = null;
        ShowLoginForm();
    }

    /// <summary>
    /// Enter in the password box submits the form, the same way the submit button does.
    /// </summary>
    private void TxtLoginPassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && BtnSubmitLogin.IsEnabled)
        {
            OnLoginSubmitClicked(sender, e);
        }
    }

    private void TxtRegisterPassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && BtnSubmitRegister.IsEnabled)
        {
            OnRegisterSubmitClicked(sender, e);
        }
    }

    private async void OnLoginSubmitClicked(object sender, RoutedEventArgs e)
    {
        HideAuthError();
        // The password is taken as typed, without trimming, while the email is trimmed. Both must
        // contain more than whitespace.
        string email = TxtLoginEmail.Text?.Trim() ?? string.Empty;
        string password = TxtLoginPassword.Password;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            ShowAuthError("Informe seu e-mail e senha para entrar.");
            return;
        }

        SetAuthBusy(isBusy: true);
        try
        {
            AuthResult result = await SupabaseAuthService.SignInAsync(email, password);
            // A successful result without a profile is treated as a failure, so CurrentUser is
            // only ever set to a non-null profile here.
            if (result.Success && result.Profile != null)
            {
                UserService.Instance.CurrentUser = result.Profile;
            }
            else
            {
                ShowAuthError(result.ErrorMessage ?? "Falha ao entrar. Verifique os dados digitados.");
                // An unconfirmed account gets the error banner and is also moved to the
                // confirmation card for the address that was typed.
                if (result.NeedsEmailConfirmation)
                {
                    ShowConfirmationCard(email);
                }
            }
        }
        catch (Exception ex)
        {
            ShowAuthError("Erro de conexão: " + ex.Message);
        }
        finally
        {
            SetAuthBusy(isBusy: false);
        }
    }

    private void OnTermsOfUseClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // The dialog is owned by the window that hosts this page. Closing it with a true
            // result ticks the acceptance box for the user.
            var dialog = new LegalDocumentWindow(LegalDocumentType.TermsOfUse)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                ChkAcceptTerms.IsChecked = true;
            }
        }
        catch
        {
            // If setting up the owned dialog throws, the same document is shown again without an
            // owner. Accepting it still ticks the box.
            var dialogFallback = new LegalDocumentWindow(LegalDocumentType.TermsOfUse);
            if (dialogFallback.ShowDialog() == true)
            {
                ChkAcceptTerms.IsChecked = true;
            }
        }
    }

    private void OnPrivacyPolicyClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new LegalDocumentWindow(LegalDocumentType.PrivacyPolicy)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                // Accepting the privacy policy ticks the same single acceptance box as the terms
                // of use.
                ChkAcceptTerms.IsChecked = true;
            }
        }
        catch
        {
            var dialogFallback = new LegalDocumentWindow(LegalDocumentType.PrivacyPolicy);
            if (dialogFallback.ShowDialog() == true)
            {
                ChkAcceptTerms.IsChecked = true;
            }
        }
    }

    private async void OnRegisterSubmitClicked(object sender, RoutedEventArgs e)
    {
        HideAuthError();
        string fullName = TxtRegisterFullName.Text?.Trim() ?? string.Empty;
        string email = TxtRegisterEmail.Text?.Trim() ?? string.Empty;
        string password = TxtRegisterPassword.Password;
        string confirmPassword = TxtRegisterConfirmPassword.Password;

        // The checks run in a fixed order and only the first failure is shown. The order is name,
        // an email containing "@", a password of at least 6 characters, matching confirmation, and
        // finally the accepted terms.
        if (string.IsNullOrWhiteSpace(fullName))
        {
            ShowAuthError("Por favor, informe seu nome completo.");
            return;
        }

        if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
        {
            ShowAuthError("Por favor, informe um endereço de e-mail válido.");
            return;
        }

        if (string.IsNullOrEmpty(password) || password.Length < 6)
        {
            ShowAuthError("A senha deve conter no mínimo 6 caracteres.");
            return;
        }

        if (password != confirmPassword)
        {
            ShowAuthError("As senhas digitadas não coincidem.");
            return;
        }

        if (ChkAcceptTerms.IsChecked != true)
        {
            ShowAuthError("Você precisa ler e concordar com os Termos de Uso e a Política de Privacidade para criar sua conta.");
            ChkAcceptTerms.Focus();
            return;
        }

        SetAuthBusy(isBusy: true);
        try
        {
            AuthResult result = await SupabaseAuthService.SignUpAsync(fullName, email, password);
            if (result.Success)
            {
                // A successful sign-up goes one of two ways. If confirmation is still needed, the
                // confirmation card is shown. Otherwise, if a profile came back, the user is
                // signed in directly.
                if (result.NeedsEmailConfirmation)
                {
                    ShowConfirmationCard(email);
                }
                else if (result.Profile != null)
                {
                    UserService.Instance.CurrentUser = result.Profile;
                }
            }
            else
            {
                ShowAuthError(result.ErrorMessage ?? "Não foi possível concluir o cadastro. Tente novamente.");
            }
        }
        catch (Exception ex)
        {
            ShowAuthError("Erro ao cadastrar: " + ex.Message);
        }
        finally
        {
            SetAuthBusy(isBusy: false);
        }
    }

    /// <summary>
    /// The progress bar and the submit buttons are switched together, so a second request cannot be
    /// sent while one is running. The recovery buttons are null-checked before use.
    /// </summary>
    private void SetAuthBusy(bool isBusy)
    {
        AuthProgressBar.Visibility = (isBusy ? Visibility.Visible : Visibility.Collapsed);
        BtnSubmitLogin.IsEnabled = !isBusy;
        BtnSubmitRegister.IsEnabled = !isBusy;
        if (BtnVerifyForgotCode != null)
        {
            BtnVerifyForgotCode.IsEnabled = !isBusy;
        }
        if (BtnSubmitNewPassword != null)
        {
            BtnSubmitNewPassword.IsEnabled = !isBusy;
        }
    }

    private void ShowAuthError(string message)
    {
        // The error and success banners never show at the same time. Showing one always hides the
        // other first.
        HideAuthSuccess();
        TxtAuthError.Text = message;
        AuthErrorBanner.Visibility = Visibility.Visible;
    }

    private void HideAuthError()
    {
        AuthErrorBanner.Visibility = Visibility.Collapsed;
    }

    private void ShowAuthSuccess(string message)
    {
        HideAuthError();
        TxtAuthSuccess.Text = message;
        AuthSuccessBanner.Visibility = Visibility.Visible;
    }

    private void HideAuthSuccess()
    {
        AuthSuccessBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// This is the public entry point that reloads the catalog from offset 0. It resets the paging
    /// flags so infinite scroll can run again after an earlier load reached the end.
    /// </summary>
    public async Task LoadFamiliesCatalogAsync()
    {
        try
        {
            // Reset pagination flags
            _hasMoreItems = true;
            _isLoadingMore = false;

            // Carrega a primeira página base do catálogo de famílias na FamilyDistributionService de acordo com o filtro de pesquisa atual
            List<BimFamily> families = await FamilyDistributionService.Instance.GetCatalogAsync(null, _currentSearchFilter, PageSize, 0);
            // A null result becomes an empty list, so the filtering below and the offset in
            // LoadMoreFamiliesAsync never see a null.
            _cachedFamiliesCatalog = families ?? new List<BimFamily>();

            // Popula os cards na WrapPanel dinâmica e aplica os filtros de chip ativos
            RenderFilteredCatalog();
        }
        catch (Exception)
        {
            // Fallback silencioso
        }
    }

    private async void ViewFamilies_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Paging on scroll runs only for the Recentes chip with no search text, and only when no
        // load is running and more items may remain.
        if (_isLoadingMore || !_hasMoreItems || _selectedFilter != "Recentes" || !string.IsNullOrEmpty(_currentSearchFilter)) return;

        // Infinite scroll detection: trigger load when reaching bottom of the scrollable content
        if (e.VerticalOffset > 0 && e.VerticalOffset >= (e.ExtentHeight - e.ViewportHeight - 120))
        {
            await LoadMoreFamiliesAsync();
        }
    }

    private async Task LoadMoreFamiliesAsync()
    {
        // This guard repeats the one in the scroll handler, so overlapping scroll events cannot
        // start two page loads at once.
        if (_isLoadingMore || !_hasMoreItems) return;
        _isLoadingMore = true;
        if (CatalogLoadingProgress != null) CatalogLoadingProgress.Visibility = Visibility.Visible;

        try
        {
            // The next offset is the number of families already cached. After two full pages with
            // a PageSize of, say, 30, the request asks for rows starting at 60.
            int nextOffset = _cachedFamiliesCatalog.Count;
            var addedFamilies = await FamilyDistributionService.Instance.GetCatalogAsync(null, _currentSearchFilter, PageSize, nextOffset);
            
            if (addedFamilies == null || addedFamilies.Count == 0)
            {
                _hasMoreItems = false; // completely loaded
                return;
            }

            // A page shorter than PageSize is still added to the catalog, but it ends further
            // paging.
            if (addedFamilies.Count < PageSize)
            {
                _hasMoreItems = false; // Reached the end of database items
            }

            // Distinct filter to prevent duplication
            var distinctNewFamilies = addedFamilies
                .Where(n => !_cachedFamiliesCatalog.Any(c => c.AssetCode == n.AssetCode))
                .ToList();

            _cachedFamiliesCatalog.AddRange(distinctNewFamilies);
            
            bool isPro = UserService.Instance.CurrentUser.IsEligibleForPro;
            // The new cards are appended straight to the panel instead of re-rendering the whole
            // filtered list, so cards already shown stay in place. Families outside the
            // categories selected in the submenu are cached but get no card.
            foreach (var family in distinctNewFamilies)
            {
                if (_selectedCategories.Count > 0 &&
                    !((!string.IsNullOrEmpty(family.Category) && _selectedCategories.Contains(family.Category)) ||
                      (!string.IsNullOrEmpty(family.Subcategory) && _selectedCategories.Contains(family.Subcategory)))) continue;
                var card = CreateDynamicFamilyCard(family, isPro);
                FamiliesGridContainer.Children.Add(card);
            }

            // Card sizes are adjusted only once the panel has a real width above 50. Before
            // layout, the width can still be 0.
            if (FamiliesGridContainer.ActualWidth > 50)
            {
                AdjustCardSizes(FamiliesGridContainer.ActualWidth);
            }
        }
        catch (Exception)
        {
            // Silent fail on lazy scroll loading
        }
        finally
        {
            // The finally block also runs on the early return for an empty page, so the loading
            // flag and the progress bar are always reset.
            _isLoadingMore = false;
            if (CatalogLoadingProgress != null) CatalogLoadingProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void OnFilterChipClicked(object sender, MouseButtonEventArgs e)
    {
        // The chip's string Tag becomes the filter. Any tag that is not Premium, Favoritas, Novas
        // or PersonalLibrary is rendered as Recentes.
        if (sender is Border chip && chip.Tag is string filterTag)
        {
            _selectedFilter = filterTag;
            UpdateFilterChipStyles();
            RenderFilteredCatalog();
        }
    }

    /// <summary>
    /// Each chip is marked active only when its filter string matches exactly. The personal library
    /// chip is styled only when it and its text block both exist.
    /// </summary>
    private void UpdateFilterChipStyles()
    {
        SetChipStyle(ChipRecent, TxtChipRecent, _selectedFilter == "Recentes");
        SetChipStyle(ChipFavorites, TxtChipFavorites, _selectedFilter == "Favoritas");
        SetChipStyle(ChipPremium, TxtChipPremium, _selectedFilter == "Premium");
        SetChipStyle(ChipNew, TxtChipNew, _selectedFilter == "Novas");
        if (ChipPersonalLibrary != null && TxtChipPersonalLibrary != null)
        {
            SetChipStyle(ChipPersonalLibrary, TxtChipPersonalLibrary, _selectedFilter == "PersonalLibrary");
        }
    }

    private void SetChipStyle(Border chip, TextBlock text, bool isActive)
    {
        if (chip == null || text == null) return;

        if (isActive)
        {
            // SetResourceReference links the chip to the named brush the way DynamicResource does,
            // so a theme change recolors the chip without running this method again.
            chip.SetResourceReference(Border.BackgroundProperty, "AccentLightBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            text.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            text.FontWeight = FontWeights.Bold;

            // The icon is styled only when the chip holds a StackPanel whose first child is a
            // Path. Chips laid out any other way just keep their icon color.
            if (chip.Child is StackPanel sp && sp.Children.Count > 0 && sp.Children[0] is System.Windows.Shapes.Path path)
            {
                path.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "AccentBrush");
            }
        }
        else
        {
            chip.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            text.FontWeight = FontWeights.SemiBold;

            if (chip.Child is StackPanel sp && sp.Children.Count > 0 && sp.Children[0] is System.Windows.Shapes.Path path)
            {
                path.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TextSecondaryBrush");
            }
        }
    }

    private void RenderFilteredCatalog()
    {
        // The personal library has its own category submenu and renderer. For every other chip,
        // that submenu is hidden.
        if (_selectedFilter.Equals("PersonalLibrary", StringComparison.OrdinalIgnoreCase))
        {
            UpdatePersonalCategoriesSubmenu();
            RenderPersonalLibraryCatalog();
            return;
        }
        else
        {
            if (PersonalCategoriesContainer != null)
            {
                PersonalCategoriesContainer.Visibility = Visibility.Collapsed;
            }
        }

        // The filters are chained on a lazy query over the cache. Nothing runs until ToList at the
        // end.
        IEnumerable<BimFamily> filtered = _cachedFamiliesCatalog;

        // 1. Filtrar por chip selecionado
        if (_selectedFilter.Equals("Premium", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(f => f.IsProOnly);
        }
        else if (_selectedFilter.Equals("Favoritas", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(f => FavoritesService.Instance.IsFavorite(f.AssetCode));
        }
        else if (_selectedFilter.Equals("Novas", StringComparison.OrdinalIgnoreCase))
        {
            // Novas keeps only the families created in the last 15 days, counted back from the
            // current UTC time, with the newest first. Premium and Favoritas keep the cache order.
            DateTime cutoffDate = DateTime.UtcNow.AddDays(-15);
            filtered = filtered.Where(f => f.CreatedAt >= cutoffDate).OrderByDescending(f => f.CreatedAt);
        }
        else
        {
            // Recentes
            filtered = filtered.OrderByDescending(f => f.CreatedAt);
        }

        // 1.5 Filtrar por categorias selecionadas no sub-menu
        if (_selectedCategories.Count > 0)
        {
            // A family passes if either its category or its subcategory is one of the selected
            // categories.
            filtered = filtered.Where(f =>
                (!string.IsNullOrEmpty(f.Category) && _selectedCategories.Contains(f.Category)) ||
                (!string.IsNullOrEmpty(f.Subcategory) && _selectedCategories.Contains(f.Subcategory)));
        }

        // 2. Filtrar por barra de busca dinâmica local para interatividade sem latência
        if (!string.IsNullOrWhiteSpace(_currentSearchFilter))
        {
            string query = _currentSearchFilter.Trim();
            // Only families with a positive score stay, ordered by score. Because
            // OrderByDescending replaces any earlier ordering, families with equal scores fall
            // back to newest first.
            filtered = filtered
                .Where(f => CalculateSearchScore(f, query) > 0)
                .OrderByDescending(f => CalculateSearchScore(f, query))
                .ThenByDescending(f => f.CreatedAt);
        }

        RenderDynamicFamilyCards(filtered.ToList());
    }

    /// <summary>
    /// The score adds points for name, category and tag matches, using lower-cased text. For the
    /// query "por", a family named "Porta" in category "Portas" with the tag "porta" scores 100 +
    /// 50 + 30 = 180. "Suporte" with no other match scores 80. A family that matches nothing scores
    /// 0 and is filtered out.
    /// </summary>
    private int CalculateSearchScore(BimFamily f, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return 0;
        string q = query.ToLowerInvariant();
        string name = (f.Name ?? "").ToLowerInvariant();
        string category = (f.Category ?? "").ToLowerInvariant();
        string subcategory = (f.Subcategory ?? "").ToLowerInvariant();

        int score = 0;
        // A name that starts with the query earns 100 and skips the 80 for containing it, so a
        // name match adds at most 100.
        if (name.StartsWith(q)) score += 100;
        else if (name.Contains(q)) score += 80;

        if (category.Contains(q) || subcategory.Contains(q)) score += 50;

        // Each field adds its points only once, even if several tags match.
        if (f.Tags != null && f.Tags.Any(t => !string.IsNullOrEmpty(t) && t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
            score += 30;

        return score;
    }

    public void NavigateToFamiliesTab(string filter = "Recentes", string highlightAssetCode = null)
    {
        SwitchTab("Families");
        // The filter and the highlighted asset are set before rendering, so the chip styles and
        // the card list both reflect the new filter.
        _selectedFilter = filter;
        _expandedAssetCode = highlightAssetCode;
        UpdateFilterChipStyles();
        RenderFilteredCatalog();

        // Scroll para o card destacado
        if (!string.IsNullOrEmpty(highlightAssetCode) && ViewFamilies != null)
        {
            // This looks for the first card whose Tag equals the highlighted asset code and
            // scrolls it into view. If that family is not in the filtered list, nothing scrolls.
            foreach (var child in FamiliesGridContainer.Children)
            {
                if (child is FrameworkElement fe && fe.Tag as string == highlightAssetCode)
                {
                    fe.BringIntoView();
                    break;
                }
            }
        }
    }

    private void FamiliesGridContainer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only width changes matter for card sizes, and changes under 4 pixels since the last
        // adjustment are ignored. For example, going from 800 to 802 is skipped, while 805 resizes
        // the cards and becomes the new reference width.
        if (!e.WidthChanged) return;
        if (Math.Abs(e.NewSize.Width - _lastAdjustedWidth) < 4) return;
        _lastAdjustedWidth = e.NewSize.Width;
        AdjustCardSizes(e.NewSize.Width);
    }
}
