/*
 * Congratulates the user after a payment in one of two layouts: a one-off family purchase when a
 * family is passed, otherwise a monthly plan derived from the plan name. The constructor stores
 * its arguments, applies the theme and fills every text block, the initials and the avatar once
 * from the current user; nothing is refreshed afterwards. Cursor overrides are cleared on
 * creation, load and close. Double-click, the ✕ border, Enter, Escape and Space all close the
 * window through CloseSafely.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ALDADOR.Core.Enums;
using ALDADOR.Core.Services;
using ALDADOR.Core.Models;

namespace ALDADOR.UI.Views
{
    public partial class PaymentSuccessWindow : Window
    {
        private readonly string _planName;
        /// <summary>
        /// When non-null, selects the family layout and _planName is ignored.
        /// </summary>
        private readonly BimFamily _purchasedFamily;

        /// <summary>
        /// planName must be non-null when no family is given, because the plan layout calls ToUpper
        /// on it.
        /// </summary>
        public PaymentSuccessWindow(string planName = "BIM Pro", BimFamily purchasedFamily = null)
        {
            InitializeComponent();
            _planName = planName;
            _purchasedFamily = purchasedFamily;

            // Mouse.OverrideCursor applies to the whole application, so clearing it restores the
            // normal pointer over this window.
            Mouse.OverrideCursor = null;
            Cursor = Cursors.Arrow;

            Loaded += (s, e) =>
            {
                Mouse.OverrideCursor = null;
                Cursor = Cursors.Arrow;
                Activate();
                Focus();
                ALDADOR.UI.Utils.RevitWindowHelper.EnsureRevitEnabled();
            };

            Closed += (s, e) =>
            {
                Mouse.OverrideCursor = null;
                Cursor = Cursors.Arrow;
                ALDADOR.UI.Utils.RevitWindowHelper.EnsureRevitEnabled();
            };

            // Runs after InitializeComponent and the field assignments, because LoadUserData reads
            // _purchasedFamily and writes to named elements that exist only after loading the
            // markup.
            ApplyThemeColors();
            LoadUserData();
        }

        public PaymentSuccessWindow(BimFamily purchasedFamily) : this("BIM Pro", purchasedFamily) { }

        private void BtnClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseSafely();
        }

        private void ApplyThemeColors()
        {
            var theme = ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, theme);
        }

        private void LoadUserData()
        {
            var userService = UserService.Instance;
            var user = userService.CurrentUser;

            if (_purchasedFamily != null)
            {
                // UI customizada para compra da familia
                TxtHeaderBadge.Text = "FAMÍLIA LIBERADA";
                
                if (user != null && !string.IsNullOrWhiteSpace(user.FirstName))
                {
                    TxtCongratulations.Text = $"Parabéns {user.FirstName}, a família {_purchasedFamily.Name} é sua para sempre!";
                }
                else
                {
                    TxtCongratulations.Text = $"Parabéns, a família {_purchasedFamily.Name} é sua para sempre!";
                }

                TxtItemLabel.Text = "Item liberado:";
                TxtPlanBadge.Text = _purchasedFamily.Name;
                
                TxtPeriodLabel.Text = "Modalidade:";
                TxtPeriodValue.Text = "Pagamento Único (Acesso Vitalício)";

                TxtStatusValue.Text = "✓ Liberada no seu Revit";
                TxtReceiptNote.Text = "Pagamento aprovado. A família foi vinculada de forma definitiva à sua conta.";
                TxtFooterNote.Text = "Família liberada permanentemente para inserção direta nos seus projetos no Revit.";
            }
            else
            {
                // UI original de plano mensal
                TxtHeaderBadge.Text = "PAGAMENTO CONFIRMADO";
                
                // Any name containing "PREMIUM" in any case maps to the premium texts; everything
                // else maps to the pro texts. For example, "bim premium" shows "ALDADOR PREMIUM"
                // and "BIM Premium Mensal", and "BIM Pro" shows "ALDADOR PRO" and "BIM Pro
                // Mensal".
                string cleanPlanUpper = _planName.ToUpper();
                string cleanPlanDisplay = cleanPlanUpper.Contains("PREMIUM") ? "ALDADOR PREMIUM" : "ALDADOR PRO";
                string planDesc = "BIM Pro Mensal";
                if (cleanPlanUpper.Contains("PREMIUM"))
                    planDesc = "BIM Premium Mensal";
                
                TxtItemLabel.Text = "Plano ativado:";
                TxtPlanBadge.Text = planDesc;
                
                TxtPeriodLabel.Text = "Período de acesso:";
                TxtPeriodValue.Text = "30 dias de acesso ilimitado";
                
                TxtStatusValue.Text = "✓ Aprovado e Sincronizado";
                TxtReceiptNote.Text = "Enviamos o comprovante e os detalhes para o seu e-mail cadastrado.";
                TxtFooterNote.Text = "Famílias e texturas exclusivas liberadas no seu Revit.";

                if (user != null && !string.IsNullOrWhiteSpace(user.FirstName))
                {
                    TxtCongratulations.Text = $"Parabéns {user.FirstName}, agora você é {cleanPlanDisplay}!";
                }
                else
                {
                    TxtCongratulations.Text = $"Parabéns, agora você é {cleanPlanDisplay}!";
                }
            }

            // Iniciais
            string initials = "NB";
            // Initials come from the first letters of the first and last words. For example, "ana
            // maria souza" gives "AS" and "ana" gives "A"; with no usable name, "NB" stays.
            if (user != null && !string.IsNullOrWhiteSpace(user.FullName))
            {
                var parts = user.FullName.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 1)
                {
                    initials = $"{parts[0][0]}{parts[parts.Length - 1][0]}".ToUpper();
                }
                else if (parts.Length == 1 && parts[0].Length > 0)
                {
                    initials = parts[0][0].ToString().ToUpper();
                }
            }
            TxtHeroInitials.Text = initials;

            // Foto de perfil
            if (user != null)
            {
                // A loaded image replaces the initials circle; otherwise the initials stay
                // visible. With no user this block is skipped and the markup defaults apply: photo
                // collapsed, initials shown.
                var bmp = Utils.AvatarImageHelper.LoadBitmap(user.AvatarUrl, user.AvatarImagePath);
                if (bmp != null)
                {
                    ImgHeroPhoto.Source = bmp;
                    ImgHeroPhoto.Visibility = Visibility.Visible;
                    BorderInitials.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ImgHeroPhoto.Visibility = Visibility.Collapsed;
                    BorderInitials.Visibility = Visibility.Visible;
                }
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click closes the window before any drag is attempted; a single press starts
            // a drag instead.
            if (e.ClickCount == 2)
            {
                CloseSafely();
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { }
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Escape || e.Key == Key.Space)
            {
                CloseSafely();
            }
        }

        /// <summary>
        /// Clears the cursor override before closing, and swallows any exception from Close so
        /// EnsureRevitEnabled still runs afterwards.
        /// </summary>
        private void CloseSafely()
        {
            Mouse.OverrideCursor = null;
            Cursor = Cursors.Arrow;
            try { Close(); } catch { }
            ALDADOR.UI.Utils.RevitWindowHelper.EnsureRevitEnabled();
        }
    }
}
