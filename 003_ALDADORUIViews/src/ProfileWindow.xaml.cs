/*
 * Code-behind for the profile window. ShowOrActivate keeps a single shared instance, and
 * PopulateUserData is the one place that copies a UserProfile into the hero card, the read-only
 * data panel, the plan card and the edit fields. Theme, profile and personal-library events from
 * singleton services are moved onto the UI thread and re-run the matching refresh, and those
 * subscriptions are removed when the window closes. Saving copies the edit fields into the current
 * user, pushes them to the account service when a stored session has an access token, and
 * repopulates the view. The avatar, password-reset and cloud-unlink actions each follow the same
 * pattern of dialog, service call and UI refresh.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Microsoft.Win32;
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;
using ALDADOR.UI.Utils;

namespace ALDADOR.UI.Views
{
    public partial class ProfileWindow : Window
    {
        /// <summary>
        /// Holds the open window, if any. ShowOrActivate sets it when it creates a window, and the
        /// Closed handler clears it, so this entry point never has two profile windows open at
        /// once.
        /// </summary>
        private static ProfileWindow _instance;

        /// <summary>
        /// Entry point for showing the window. It reuses a loaded instance by restoring and
        /// focusing it, and otherwise creates a new window owned by the process main window.
        /// </summary>
        public static void ShowOrActivate()
        {
            // The returned task is not awaited, so the window opens with whatever CurrentUser
            // holds at this moment.
            ALDADOR.Core.Services.UserService.Instance.RefreshProfileAsync();
            // Only a loaded window is reused; anything else falls through to creating a new one.
            if (_instance != null && _instance.IsLoaded)
            {
                // A minimized window is restored before activation so that it becomes visible
                // again.
                if (_instance.WindowState == WindowState.Minimized)
                    _instance.WindowState = WindowState.Normal;
                _instance.Activate();
                _instance.Focus();
                return;
            }

            _instance = new ProfileWindow();
            try
            {
                // The current process's main window handle becomes the owner, so the profile
                // window stays above that window and minimizes with it. A zero handle means there
                // is no such window, and the profile window is shown without an owner.
                var hwnd = Process.GetCurrentProcess().MainWindowHandle;
                if (hwnd != IntPtr.Zero)
                    new WindowInteropHelper(_instance).Owner = hwnd;
            }
            catch { /* ignorar se não for possível resolver a janela dona */ }
            // Show is modeless, so the caller continues at once and the owner window stays usable.
            _instance.Show();
        }

        /// <summary>
        /// Builds the UI, applies the current theme and fills every field from CurrentUser before
        /// subscribing to anything, so the first render does not wait for an event.
        /// </summary>
        public ProfileWindow()
        {
            InitializeComponent();
            ApplyThemeColors();
            PopulateUserData(UserService.Instance.CurrentUser);
            // These three handlers are attached to long-lived singletons. The Closed handler below
            // detaches the same three, which stops the services from holding a closed window and
            // calling into its controls.
            ThemeService.Instance.ThemeChanged += OnThemeChanged;
            UserService.Instance.ProfileChanged += OnProfileChanged;
            ALDADOR.Core.Services.PersonalLibrary.PersonalLibraryService.Instance.LibraryChanged += OnPersonalLibraryChanged;
            Closed += (s, e) =>
            {
                ThemeService.Instance.ThemeChanged -= OnThemeChanged;
                UserService.Instance.ProfileChanged -= OnProfileChanged;
                ALDADOR.Core.Services.PersonalLibrary.PersonalLibraryService.Instance.LibraryChanged -= OnPersonalLibraryChanged;
                // Clearing the shared reference lets the next ShowOrActivate create a fresh window
                // instead of trying to activate a closed one.
                _instance = null;
                // Restaura o estado do host Revit (reabilita a janela principal se estiver desabilitada)
                ALDADOR.UI.Utils.RevitWindowHelper.EnsureRevitEnabled();
            };
        }

        private void OnThemeChanged(object sender, Core.Enums.AppTheme e)
        {
            // The event may be raised off the UI thread. CheckAccess decides whether to refresh
            // now or to queue the refresh with BeginInvoke, which returns without waiting.
            if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke(new System.Action(ApplyThemeColors));
            else ApplyThemeColors();
        }

        private void OnProfileChanged(UserProfile profile)
        {
            // The window shows the profile carried by the event, not a fresh read of CurrentUser.
            if (!Dispatcher.CheckAccess()) Dispatcher.BeginInvoke(new System.Action(() => PopulateUserData(profile)));
            else PopulateUserData(profile);
        }

        private void ApplyThemeColors()
        {
            var currentTheme = ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, currentTheme);
        }

        /// <summary>
        /// The single refresh routine for every view of the profile. It derives display text with
        /// fallbacks, fills the edit controls with the raw values, chooses between avatar and
        /// initials, and finally refreshes the cloud card. A null profile leaves everything
        /// unchanged.
        /// </summary>
        private void PopulateUserData(UserProfile user)
        {
            if (user == null) return;

            // Blank values become placeholders for display only. The edit boxes below receive the
            // raw values, so a blank name shows the placeholder on screen but leaves the edit box
            // empty.
            string heroName = string.IsNullOrWhiteSpace(user.FullName) ? "Projetista ALDADOR" : user.FullName;
            string heroEmail = string.IsNullOrWhiteSpace(user.Email) ? "Não conectado" : user.Email;
            // A blank plan is treated as Free, which also selects the free-plan description
            // further down.
            string plan = string.IsNullOrWhiteSpace(user.PlanType) ? "Free" : user.PlanType;

            // Atualiza a aba de Dados do Usuário (em modo visualização)
            TxtHeroFullName.Text = heroName;
            if (TxtHeroProfession != null)
            {
                if (!string.IsNullOrWhiteSpace(user.Profession))
                {
                    TxtHeroProfession.Text = user.Profession.Trim();
                    TxtHeroProfession.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtHeroProfession.Visibility = Visibility.Collapsed;
                }
            }
            TxtHeroEmail.Text = heroEmail;

            TxtFullName.Text = heroName;
            TxtEmail.Text = heroEmail;

            TxtBadgePlan.Text = "Plano: " + plan;
            TxtPlanTitle.Text = "Plano Ativo: " + plan;

            // Campos Informativos
            TxtCpfCnpj.Text = user.MaskedCpfCnpj;
            TxtPhone.Text = string.IsNullOrWhiteSpace(user.Phone) ? "Não cadastrado" : user.Phone;
            TxtProfession.Text = string.IsNullOrWhiteSpace(user.Profession) ? "Não informada" : user.Profession;

            string location = "";
            // Location is built only when a city exists. For example, city "Recife" with state
            // "PE" gives "Recife - PE", and a city alone gives just the city. A state without a
            // city shows the placeholder.
            if (!string.IsNullOrWhiteSpace(user.City))
            {
                location = string.IsNullOrWhiteSpace(user.State) ? user.City : $"{user.City} - {user.State}";
            }
            TxtLocation.Text = string.IsNullOrWhiteSpace(location) ? "Não informado" : location;

            string fullAddress = "";
            string rawStreet = user.Street ?? "";
            // A street value that begins with an image data URI is discarded for both the address
            // line and the street edit box. It is never rendered as text, and a save from the form
            // writes an empty street.
            if (rawStreet.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
            {
                rawStreet = "";
            }
            // The other parts are appended only when a street exists. For example, street "Rua A",
            // number "10", no complement, neighborhood "Centro" and CEP "01000-000" give "Rua A,
            // 10 - Centro • CEP: 01000-000".
            if (!string.IsNullOrWhiteSpace(rawStreet))
            {
                fullAddress = rawStreet;
                if (!string.IsNullOrWhiteSpace(user.AddressNumber)) 
                    fullAddress += $", {user.AddressNumber}";
                if (!string.IsNullOrWhiteSpace(user.Complement)) 
                    fullAddress += $" - {user.Complement}";
                if (!string.IsNullOrWhiteSpace(user.Neighborhood)) 
                    fullAddress += $" - {user.Neighborhood}";
                if (!string.IsNullOrWhiteSpace(user.PostalCode)) 
                    fullAddress += $" • CEP: {user.PostalCode}";
            }
            TxtAddress.Text = string.IsNullOrWhiteSpace(fullAddress) ? "Não informado" : fullAddress;

            // Atualização do painel de plano
            BtnUpgradePlan.Visibility = Visibility.Visible;
            // Plan names are matched in two spellings each, ignoring case. Any other value,
            // including unknown plan names, falls through to the free-plan text.
            if (plan.Equals("Premium", StringComparison.OrdinalIgnoreCase) || plan.Equals("BIM Premium", StringComparison.OrdinalIgnoreCase))
            {
                BtnUpgradePlan.Content     = "👑  Gerenciar Assinatura";
                TxtPlanDescription.Text    = "Você possui o plano BIM Premium ativo com acesso VIP completo a todas as famílias, automações de IA e suporte prioritário.";
            }
            else if (plan.Equals("Pro", StringComparison.OrdinalIgnoreCase) || plan.Equals("BIM Pro", StringComparison.OrdinalIgnoreCase))
            {
                BtnUpgradePlan.Content     = "⭐  Gerenciar Assinatura";
                TxtPlanDescription.Text    = "Você possui o plano BIM Pro ativo. Acesso liberado a todas as famílias paramétricas BIM, texturas e materiais de alta resolução.";
            }
            else
            {
                BtnUpgradePlan.Content     = "⭐  Gerenciar Assinatura";
                TxtPlanDescription.Text    = "Você está no plano gratuito (Free). Faça upgrade para o plano Pro ou Premium e desbloqueie o acervo completo de famílias e ferramentas.";
            }

            // Preencher campos do modo de edição com os dados reais
            TxtEditFullName.Text = user.FullName;
            TxtEditEmailDisplay.Text = string.IsNullOrWhiteSpace(user.Email) ? "Não informado" : user.Email;
            // Seleção da profissão em edição
            // Cleared first, so a blank or unlisted profession leaves no earlier selection behind
            // to be saved.
            CmbEditProfession.SelectedItem = null;
            if (!string.IsNullOrWhiteSpace(user.Profession))
            {
                // Selects the combo item whose text equals the stored profession, ignoring case. A
                // profession that is not in the list selects nothing, so the combo stays empty.
                foreach (var item in CmbEditProfession.Items)
                {
                    if (item is System.Windows.Controls.ComboBoxItem comboItem && 
                        string.Equals(comboItem.Content?.ToString(), user.Profession, StringComparison.OrdinalIgnoreCase))
                    {
                        CmbEditProfession.SelectedItem = comboItem;
                        break;
                    }
                }
            }

            TxtEditCpfCnpj.Text = user.CpfCnpj;
            TxtEditPhone.Text = user.Phone;
            TxtEditPostalCode.Text = user.PostalCode;
            // The street box receives the filtered rawStreet rather than user.Street.
            TxtEditStreet.Text = rawStreet;
            TxtEditNumber.Text = user.AddressNumber;
            TxtEditComplement.Text = user.Complement;
            TxtEditNeighborhood.Text = user.Neighborhood;
            TxtEditCity.Text = user.City;
            TxtEditState.Text = user.State;

            // Atualizar iniciais no hero circle
            string initials = "N";
            // Initials are the first letters of the first and last words, so "alpha beta gamma"
            // gives "AG" and a single word gives its first letter. heroName is never blank here
            // because of the placeholder: a blank profile name yields "PS", and "N" is only the
            // starting value.
            if (!string.IsNullOrWhiteSpace(heroName))
            {
                var parts = heroName.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 1)
                    initials = $"{parts[0][0]}{parts[parts.Length - 1][0]}".ToUpper();
                else if (parts.Length == 1 && parts[0].Length > 0)
                    initials = parts[0][0].ToString().ToUpper();
            }
            TxtHeroInitials.Text = initials;

            // Carregar e aplicar foto de perfil (se houver)
            var bitmap = AvatarImageHelper.LoadBitmap(user.AvatarUrl, user.AvatarImagePath);
            // LoadBitmap receives both the stored URL and the local file path. A null result shows
            // the initials instead of the photo.
            if (bitmap != null)
            {
                ImgHeroPhoto.Source = bitmap;
                ImgHeroPhoto.Visibility = Visibility.Visible;
                TxtHeroInitials.Visibility = Visibility.Collapsed;
            }
            else
            {
                ImgHeroPhoto.Visibility = Visibility.Collapsed;
                TxtHeroInitials.Visibility = Visibility.Visible;
            }

            // Atualizar a seção de Nuvem Vinculada
            UpdateLinkedAccountSection();
        }

        private void OnPersonalLibraryChanged(object sender, EventArgs e)
        {
            // Refreshes the cloud card on the UI thread, in the same way as the other event
            // handlers.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateLinkedAccountSection));
            }
            else
            {
                UpdateLinkedAccountSection();
            }
        }

        /// <summary>
        /// Mirrors the library service's connection into the cloud card. Exactly one of the
        /// connected and disconnected panels is visible, the provider selects the icon and label,
        /// and a blank account e-mail shows a generic label. Any exception is swallowed, which
        /// leaves the panels as they were.
        /// </summary>
        private void UpdateLinkedAccountSection()
        {
            try
            {
                var lib = ALDADOR.Core.Services.PersonalLibrary.PersonalLibraryService.Instance;
                if (lib.IsConnected)
                {
                    PanelLinkedAccountConnected.Visibility = Visibility.Visible;
                    PanelLinkedAccountDisconnected.Visibility = Visibility.Collapsed;

                    if (lib.Provider == ALDADOR.Core.Models.PersonalLibrary.CloudProviderType.GoogleDrive)
                    {
                        TxtLinkedAccountIcon.Text = "📁";
                        TxtLinkedAccountProvider.Text = "Google Drive";
                    }
                    else if (lib.Provider == ALDADOR.Core.Models.PersonalLibrary.CloudProviderType.Dropbox)
                    {
                        TxtLinkedAccountIcon.Text = "📦";
                        TxtLinkedAccountProvider.Text = "Dropbox";
                    }
                    else
                    {
                        TxtLinkedAccountIcon.Text = "☁️";
                        TxtLinkedAccountProvider.Text = "Nuvem Vinculada";
                    }

                    TxtLinkedAccountEmail.Text = !string.IsNullOrWhiteSpace(lib.AccountEmail) 
                        ? lib.AccountEmail 
                        : "Conta Conectada";
                }
                else
                {
                    PanelLinkedAccountConnected.Visibility = Visibility.Collapsed;
                    PanelLinkedAccountDisconnected.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // Falha silenciosa de update de UI
            }
        }

        private void BtnDisconnectAccount_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation first. Only Yes disconnects, and the card is refreshed right
            // after.
            var res = MessageBox.Show(
                "Deseja realmente desvincular sua conta em nuvem?\n\n" +
                "As famílias sincronizadas deixarão de ser exibidas na aba Famílias.",
                "Desvincular Nuvem",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (res == MessageBoxResult.Yes)
            {
                ALDADOR.Core.Services.PersonalLibrary.PersonalLibraryService.Instance.Disconnect();
                UpdateLinkedAccountSection();
            }
        }

        // =============================================================
        // MOSTRAR MODO DE EDIÇÃO DO PAINEL DE DADOS
        // =============================================================
        private void BtnToggleEdit_Click(object sender, RoutedEventArgs e)
        {
            // Switches to edit mode. The edit boxes already hold the current values because
            // PopulateUserData fills them on every refresh, and any status line from an earlier
            // save is hidden.
            PanelDataView.Visibility = Visibility.Collapsed;
            PanelDataEdit.Visibility = Visibility.Visible;
            BtnToggleEdit.Visibility = Visibility.Collapsed;
            TxtEditStatus.Visibility = Visibility.Collapsed;

            TxtEditFullName.Focus();
        }

        // =============================================================
        // CANCELAR EDIÇÃO DE DADOS
        // =============================================================
        private void BtnCancelEdit_Click(object sender, RoutedEventArgs e)
        {
            // Typed changes are discarded by repopulating every control from CurrentUser, which
            // resets the edit boxes to the stored values.
            PanelDataEdit.Visibility = Visibility.Collapsed;
            PanelDataView.Visibility = Visibility.Visible;
            BtnToggleEdit.Visibility = Visibility.Visible;

            // Reverter campos de edição para os dados atuais
            PopulateUserData(UserService.Instance.CurrentUser);
        }

        // =============================================================
        // SALVAR ALTERAÇÕES DE DADOS DO USUÁRIO (OFFLINE & ONLINE)
        // =============================================================
        private async void BtnSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            var editName = TxtEditFullName.Text.Trim();
            // A name that is blank after trimming stops the save before anything is changed.
            if (string.IsNullOrWhiteSpace(editName))
            {
                MessageBox.Show("O Nome Completo não pode ficar em branco.", "ALDADOR", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtEditFullName.Focus();
                return;
            }

            // The button stays disabled across the await, so a second click cannot start an
            // overlapping save. It is enabled again at the end.
            BtnSaveProfile.IsEnabled = false;
            TxtEditStatus.Text = "Salvando alterações no Supabase...";
            TxtEditStatus.Visibility = Visibility.Visible;

            // The edited values are written onto the CurrentUser object. Every text field is
            // trimmed, the profession comes from the selected combo item or is empty when nothing
            // is selected, and the state is upper-cased.
            var user = UserService.Instance.CurrentUser;
            user.FullName = editName;
            user.Profession = ((CmbEditProfession.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "");
            user.CpfCnpj = TxtEditCpfCnpj.Text.Trim();
            user.Phone = TxtEditPhone.Text.Trim();
            user.PostalCode = TxtEditPostalCode.Text.Trim();
            user.Street = TxtEditStreet.Text.Trim();
            user.AddressNumber = TxtEditNumber.Text.Trim();
            user.Complement = TxtEditComplement.Text.Trim();
            user.Neighborhood = TxtEditNeighborhood.Text.Trim();
            user.City = TxtEditCity.Text.Trim();
            user.State = TxtEditState.Text.Trim().ToUpper();

            // Sincronizar com Supabase Auth se estiver online
            StoredSession session = await SessionStorageService.LoadValidSessionAsync();
            // Only a stored session with an access token triggers the remote update; without one,
            // the change stays local.
            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
            {
                // Atualização do perfil completo
                var success = await SupabaseAuthService.UpdateProfileAsync(
                    session.UserId,
                    session.AccessToken,
                    user.FullName,
                    user.CpfCnpj,
                    user.Phone,
                    user.PostalCode,
                    user.Street,
                    user.AddressNumber,
                    user.Complement,
                    user.Neighborhood,
                    user.City,
                    user.State,
                    user.AvatarUrl,
                    user.PlanType,
                    user.Profession);

                // A failed sync only changes the status text; the local update below runs either
                // way.
                if (!success)
                {
                    // Ainda permitir salvar localmente caso falhe na nuvem
                    TxtEditStatus.Text = "Aviso: Não foi possível sincronizar em nuvem no momento, dados salvos localmente.";
                }
            }

            // Atualizar UserService globalmente
            UserService.Instance.CurrentUser = user;

            // Repopulate the form display
            PopulateUserData(user);

            // Revert back to data view
            PanelDataEdit.Visibility = Visibility.Collapsed;
            // Returns to view mode, which now shows the values PopulateUserData just wrote.
            PanelDataView.Visibility = Visibility.Visible;
            BtnToggleEdit.Visibility = Visibility.Visible;
            BtnSaveProfile.IsEnabled = true;
        }

        // =============================================================
        // CLICK PARA ATUALIZAR PLANO
        // =============================================================
        private void BtnUpgradePlan_Click(object sender, RoutedEventArgs e)
        {
            SubscriptionPlansWindow.ShowOrActivate();
        }

        // =============================================================
        // CLICK PARA ABRIR HISTÓRICO DE PAGAMENTOS
        // =============================================================
        private void BtnPaymentHistory_Click(object sender, RoutedEventArgs e)
        {
            PaymentHistoryWindow.ShowOrActivate(this);
        }

        // =============================================================
        // UPLOAD E RECORTE CIRCULAR DE FOTO DE PERFIL (AVATAR)
        // =============================================================
        private async void AvatarCircle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A single-file picker. Its last filter entry allows any file to be chosen, so
            // decoding failures are caught below and reported.
            var dlg = new OpenFileDialog
            {
                Title = "ALDADOR — Selecionar Foto de Perfil",
                Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.webp|Todos os Arquivos (*.*)|*.*",
                Multiselect = false
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Ler os bytes em memória para não manter o arquivo aberto
                    byte[] bytes = File.ReadAllBytes(dlg.FileName);
                    using (MemoryStream ms = new MemoryStream(bytes))
                    {
                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        // OnLoad makes EndInit decode the whole image, so the memory stream can be
                        // disposed when the using block ends. Freeze then makes the bitmap
                        // immutable and usable from other threads.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = ms;
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();

                        // The crop window is modal, and only an OK result with a cropped bitmap
                        // continues, so cancelling leaves the avatar untouched. A failure when
                        // setting its owner is ignored, and the dialog still opens.
                        var cropWindow = new AvatarCropWindow(bitmapImage);
                        try { cropWindow.Owner = this; } catch { }

                        if (cropWindow.ShowDialog() == true && cropWindow.ResultCroppedBitmap != null)
                        {
                            var user = UserService.Instance.CurrentUser;

                            // 1) Salvar arquivo local (persistente, fora de AppData\Temp)
                            string avatarDir = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "ALDADOR",
                                "avatars");
                            // The file is named after the user Id, so each new upload for the same
                            // user replaces the previous file.
                            string avatarFilePath = Path.Combine(avatarDir, $"{user.Id}.png");
                            // The helper writes the cropped bitmap to that path and returns the
                            // string that is stored as AvatarUrl and sent to the account service.
                            string base64DataUri = AvatarImageHelper.SaveBitmapToFileAndBase64(
                                cropWindow.ResultCroppedBitmap, avatarFilePath);

                            // 2) Atualiza os campos do usuário em memória
                            user.AvatarImagePath = avatarFilePath;
                            user.AvatarUrl = base64DataUri;

                            // 3) Exibe no hero circle imediatamente via bitmap em memória
                            ImgHeroPhoto.Source = cropWindow.ResultCroppedBitmap;
                            ImgHeroPhoto.Visibility = Visibility.Visible;
                            TxtHeroInitials.Visibility = Visibility.Collapsed;

                            // 4) Notificar o serviço de usuários
                            UserService.Instance.CurrentUser = user;

                            // 5) Salvar em background no Supabase com Base64
                            var session = await SessionStorageService.LoadValidSessionAsync();
                            // As in the save handler, the remote update runs only with a stored
                            // access token. It receives the new avatar string and null for
                            // profession.
                            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
                            {
                                // Task.Run moves the request off the UI thread. Because it is
                                // awaited inside the try, any exception it throws is shown by the
                                // catch below.
                                await System.Threading.Tasks.Task.Run(async () =>
                                {
                                    await SupabaseAuthService.UpdateProfileAsync(
                                        session.UserId,
                                        session.AccessToken,
                                        user.FullName,
                                        user.CpfCnpj,
                                        user.Phone,
                                        user.PostalCode,
                                        user.Street,
                                        user.AddressNumber,
                                        user.Complement,
                                        user.Neighborhood,
                                        user.City,
                                        user.State,
                                        base64DataUri,
                                        user.PlanType,
                                        null);
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A single warning covers read, decode, crop and save failures.
                    MessageBox.Show("Erro ao carregar ou processar imagem: " + ex.Message, "ALDADOR", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        // =============================================================
        // Drag / fechar janela
        // =============================================================
        private void Header_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, so other buttons are ignored. With
            // WindowStyle None, this header is the only way to move the window.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Overload for the header close glyph, which is a Border raising MouseDown rather than a
        /// Button raising Click.
        /// </summary>
        private void BtnClose_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Close();
        }

        // =============================================================
        // RESETAR SENHA (FORGOT PASSWORD) DIRETAMENTE DA WINDOW
        // =============================================================
        private async void BtnResetPassword_Click(object sender, RoutedEventArgs e)
        {
            var user = UserService.Instance.CurrentUser;
            // Sending needs an e-mail address; a blank one is reported and nothing is sent.
            if (string.IsNullOrWhiteSpace(user.Email))
            {
                MessageBox.Show("Nenhum e-mail de usuário identificado para redefinição.", "ALDADOR — Redefinição de Senha", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var promptResult = MessageBox.Show(
                "Deseja enviar instruções de redefinição de senha para:\n" + user.Email + "?",
                "ALDADOR — Confirmar Redefinição",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (promptResult == MessageBoxResult.Yes)
            {
                try
                {
                    // The service's boolean result selects the success or retry message.
                    // Exceptions, such as connection failures, are reported separately as errors.
                    var success = await SupabaseAuthService.SendPasswordResetEmailAsync(user.Email);
                    if (success)
                    {
                        MessageBox.Show(
                            "Um e-mail com instruções para redefinir sua senha foi enviado para:\n" + user.Email + "\n\nVerifique também a sua caixa de spam se necessário.",
                            "ALDADOR — E-mail Enviado",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            "Não foi possível enviar o e-mail de redefinição no momento. Tente novamente em alguns instantes.",
                            "ALDADOR — Aviso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erro ao conectar com o serviço de autenticação: " + ex.Message, "ALDADOR — Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
