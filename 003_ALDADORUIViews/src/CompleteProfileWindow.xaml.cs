/*
 * Collects the billing profile (tax id, phone and address), prefilled from the current user. On
 * save it validates the required fields, copies them onto the user profile and pushes them to the
 * online account when a stored session has an access token. It then publishes the profile as the
 * current user. The theme is applied once at construction and does not follow later theme changes,
 * and the outcome is reported through DialogResult, so the window must be opened with ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ALDADOR.Core.Enums;
using ALDADOR.Core.Services;

namespace ALDADOR.UI.Views
{
    public partial class CompleteProfileWindow : Window
    {
        public CompleteProfileWindow()
        {
            InitializeComponent();

            ApplyThemeColors();
            LoadCurrentData();
        }

        private void ApplyThemeColors()
        {
            var theme = ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, theme);
        }

        private void LoadCurrentData()
        {
            var user = UserService.Instance.CurrentUser;
            // With no current user the boxes start empty, and saving later builds a new profile.
            if (user != null)
            {
                TxtCpf.Text = user.CpfCnpj;
                TxtPhone.Text = user.Phone;
                TxtPostalCode.Text = user.PostalCode;
                TxtStreet.Text = user.Street;
                TxtNumber.Text = user.AddressNumber;
                TxtComplement.Text = user.Complement;
                TxtNeighborhood.Text = user.Neighborhood;
                TxtCity.Text = user.City;
                TxtState.Text = user.State;
            }
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press starts DragMove, which throws when the left button is not
            // down.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void BtnClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // False tells the caller that the profile was not completed, the same as Cancel.
            DialogResult = false;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void BtnSaveAndContinue_Click(object sender, RoutedEventArgs e)
        {
            // Validações
            var cpf = TxtCpf.Text.Trim();
            var phone = TxtPhone.Text.Trim();
            var street = TxtStreet.Text.Trim();
            var number = TxtNumber.Text.Trim();
            var city = TxtCity.Text.Trim();
            // State is trimmed before it is upper-cased, so " sp" is saved as "SP"; the box's
            // two-character limit caps its length.
            var state = TxtState.Text.Trim().ToUpper();

            if (string.IsNullOrWhiteSpace(cpf))
            {
                ShowError("Por favor, preencha o seu CPF ou CNPJ para emissão da cobrança.");
                TxtCpf.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(phone))
            {
                ShowError("Informe o seu WhatsApp com DDD para receber as confirmações e lembretes de renovação.");
                TxtPhone.Focus();
                return;
            }

            // Postal code, complement and neighborhood are optional. This single message covers
            // all four required address parts and, unlike the two checks above, moves focus
            // nowhere.
            if (string.IsNullOrWhiteSpace(street) || string.IsNullOrWhiteSpace(number) ||
                string.IsNullOrWhiteSpace(city) || string.IsNullOrWhiteSpace(state))
            {
                ShowError("Por favor, complete as informações obrigatórias do endereço (Rua, Nº, Cidade e UF).");
                return;
            }

            // Disabling the button blocks a second click while the awaited sync is running.
            BtnSaveAndContinue.IsEnabled = false;
            TxtStatus.Text = "Salvando dados cadastrais...";
            // Progress uses the theme's accent brush, while ShowError uses a fixed color, so the
            // two states look different.
            TxtStatus.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
            TxtStatus.Visibility = Visibility.Visible;

            // Salvar localmente
            var user = UserService.Instance.CurrentUser ?? new ALDADOR.Core.Models.UserProfile();
            user.CpfCnpj = cpf;
            user.Phone = phone;
            user.PostalCode = TxtPostalCode.Text.Trim();
            user.Street = street;
            user.AddressNumber = number;
            user.Complement = TxtComplement.Text.Trim();
            user.Neighborhood = TxtNeighborhood.Text.Trim();
            user.City = city;
            user.State = state;

            // Sincronizar com Supabase
            var session = await SessionStorageService.LoadValidSessionAsync();
            // Without a stored session or access token the sync is skipped and the data is kept
            // only locally; FullName, AvatarUrl and PlanType are sent as they already are on the
            // profile.
            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
            {
                await SupabaseAuthService.UpdateProfileAsync(
                    session.UserId, session.AccessToken,
                    user.FullName, user.CpfCnpj, user.Phone,
                    user.PostalCode, user.Street, user.AddressNumber, user.Complement,
                    user.Neighborhood, user.City, user.State,
                    user.AvatarUrl, user.PlanType);
            }

            // This is assigned only after the await, so the current user is replaced once the sync
            // call has finished; the continuation resumes on the UI thread, which the control
            // updates here need.
            UserService.Instance.CurrentUser = user;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Reuses the status line that also shows the save progress text; the message stays until
        /// the next save attempt replaces it.
        /// </summary>
        private void ShowError(string message)
        {
            TxtStatus.Text = message;
            TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            TxtStatus.Visibility = Visibility.Visible;
        }
    }
}
