/*
 * Runs a single settings window with two sections, theme cards and notification-sound checkboxes,
 * kept in one static instance. ShowOrActivate either reuses the open window or builds a new one
 * owned by the current process's main window. The Closed handler clears the instance so the next
 * call builds a fresh one. Theme clicks and checkbox clicks write straight to ThemeService and
 * SoundSettingsService, and the window then redraws from what those services hold. _activeSection,
 * set by SwitchSection, decides which section the reset button restores.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ALDADOR.Core.Enums;
using ALDADOR.Core.Services;
using ALDADOR.UI.Utils;
using ALDADOR.UI.Services;

namespace ALDADOR.UI.Views
{
    public partial class ThemeSettingsWindow : Window
    {
        /// <summary>
        /// Holds the one open window; set in ShowOrActivate and cleared to null when the window
        /// closes.
        /// </summary>
        private static ThemeSettingsWindow _instance;
        /// <summary>
        /// OnResetDefaultClicked compares this with "Sounds"; any other value means the theme
        /// section.
        /// </summary>
        private string _activeSection = "Themes";

        public static void ShowOrActivate(string initialSection = "Themes")
        {
            // A window that exists but is not loaded is not reused, and a new one replaces it.
            if (_instance != null && _instance.IsLoaded)
            {
                // Activate alone does not restore a minimized window, so the state is set back to
                // Normal first.
                if (_instance.WindowState == WindowState.Minimized)
                {
                    _instance.WindowState = WindowState.Normal;
                }

                // Reuse still honours the requested section: ShowOrActivate("Sounds") on an open
                // window showing themes switches it to sounds.
                _instance.SwitchSection(initialSection);

                _instance.Activate();
                _instance.Focus();
                return;
            }

            _instance = new ThemeSettingsWindow();

            // Any failure while reading the process handle or setting the owner is swallowed, so
            // the window still opens, just without an owner.
            try
            {
                IntPtr revitHandle = Process.GetCurrentProcess().MainWindowHandle;
                // A zero handle means there is no main window to own this one, so it is left
                // unowned.
                if (revitHandle != IntPtr.Zero)
                {
                    var helper = new WindowInteropHelper(_instance);
                    helper.Owner = revitHandle;
                }
            }
            catch { }

            // The section is chosen before Show, so the window first appears already on the
            // requested tab.
            _instance.SwitchSection(initialSection);

            _instance.Show();
        }

        public ThemeSettingsWindow()
        {
            InitializeComponent();
            // UpdateSelectionVisuals calls ApplyThemeColors again, so colours are applied twice
            // during construction.
            ApplyThemeColors();
            UpdateSelectionVisuals();
            // The sound checkboxes are filled even while the theme section shows, so a later
            // switch finds them already set.
            LoadSoundSettingsVisuals();

            // Clearing _instance lets ShowOrActivate build a new window next time;
            // EnsureRevitEnabled runs on every close.
            this.Closed += (s, e) =>
            {
                _instance = null;
                RevitWindowHelper.EnsureRevitEnabled();
            };
        }

        private void ApplyThemeColors()
        {
            var theme = ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, theme);
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so presses of other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// Handles the footer Fechar button; the overload below takes MouseButtonEventArgs and
        /// handles the header close cross.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnClose_Click(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void TabBtnThemes_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SwitchSection("Themes");
        }

        private void TabBtnSounds_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SwitchSection("Sounds");
        }

        public void SwitchSection(string section)
        {
            _activeSection = section;

            // Safeguard: if user clicks Sounds header button, show Sounds section
            if (section.Equals("Sounds", StringComparison.OrdinalIgnoreCase))
            {
                ViewThemesSection.Visibility = Visibility.Collapsed;
                ViewSoundsSection.Visibility = Visibility.Visible;

                // Resource references keep the tab colours following a later theme change without
                // rerunning this method.
                TabBtnThemes.Background = Brushes.Transparent;
                TxtTabThemes.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                TxtTabThemes.FontWeight = FontWeights.SemiBold;

                TabBtnSounds.SetResourceReference(Border.BackgroundProperty, "AccentLightBrush");
                TxtTabSounds.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                TxtTabSounds.FontWeight = FontWeights.Bold;

                // Reloading from the service shows any settings that changed since the window
                // opened.
                LoadSoundSettingsVisuals();
            }
            else
            {
                ViewThemesSection.Visibility = Visibility.Visible;
                ViewSoundsSection.Visibility = Visibility.Collapsed;

                TabBtnThemes.SetResourceReference(Border.BackgroundProperty, "AccentLightBrush");
                TxtTabThemes.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                TxtTabThemes.FontWeight = FontWeights.Bold;

                TabBtnSounds.Background = Brushes.Transparent;
                TxtTabSounds.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
                TxtTabSounds.FontWeight = FontWeights.SemiBold;

                UpdateSelectionVisuals();
            }
        }

        private void OnSelectThemeAldador(object sender, MouseButtonEventArgs e)
        {
            // Each card handler saves the theme through the service and then redraws all five
            // cards, so only the chosen card shows as active.
            ThemeService.Instance.SetTheme(AppTheme.Aldador);
            UpdateSelectionVisuals();
        }

        private void OnSelectThemeAbyss(object sender, MouseButtonEventArgs e)
        {
            ThemeService.Instance.SetTheme(AppTheme.Abyss);
            UpdateSelectionVisuals();
        }

        private void OnSelectThemeMagma(object sender, MouseButtonEventArgs e)
        {
            ThemeService.Instance.SetTheme(AppTheme.Magma);
            UpdateSelectionVisuals();
        }

        private void OnSelectThemeDuna(object sender, MouseButtonEventArgs e)
        {
            ThemeService.Instance.SetTheme(AppTheme.Duna);
            UpdateSelectionVisuals();
        }

        private void OnSelectThemeNebula(object sender, MouseButtonEventArgs e)
        {
            ThemeService.Instance.SetTheme(AppTheme.Nebula);
            UpdateSelectionVisuals();
        }

        private void OnResetDefaultClicked(object sender, RoutedEventArgs e)
        {
            // Only the visible section is reset; the other section keeps its values.
            if (_activeSection == "Sounds")
            {
                // A newly built SoundSettings is saved whole as the default set, then the
                // checkboxes are reloaded from the service.
                var defaults = new SoundSettings();
                SoundSettingsService.Instance.SaveSettings(defaults);
                LoadSoundSettingsVisuals();
            }
            else
            {
                ThemeService.Instance.ResetToDefault();
                UpdateSelectionVisuals();
            }
        }

        private void UpdateSelectionVisuals()
        {
            // Reapplying the theme first makes a new choice repaint the whole window, not just
            // move the highlight.
            ApplyThemeColors();

            var current = ThemeService.Instance.CurrentTheme;

            // Each card uses its own fixed accent colour for the active border and status text,
            // whatever the current theme.
            SetCardState(CardThemeAldador, TxtStatusAldador, current == AppTheme.Aldador, "#2E7D4F");
            SetCardState(CardThemeAbyss, TxtStatusAbyss, current == AppTheme.Abyss, "#007FFF");
            SetCardState(CardThemeMagma, TxtStatusMagma, current == AppTheme.Magma, "#FF6B00");
            SetCardState(CardThemeDuna, TxtStatusDuna, current == AppTheme.Duna, "#D97706");
            SetCardState(CardThemeNebula, TxtStatusNebula, current == AppTheme.Nebula, "#8B5CF6");
        }

        private void SetCardState(Border card, TextBlock status, bool isActive, string accentHex)
        {
            // Missing elements are skipped instead of throwing.
            if (card == null || status == null) return;

            if (isActive)
            {
                card.BorderBrush = ParseBrush(accentHex);
                card.BorderThickness = new Thickness(2);
                status.Text = "✓ ativo";
                status.Foreground = ParseBrush(accentHex);
            }
            else
            {
                // Inactive cards return to the theme's BorderBrush resource and the 1.5 thickness
                // set in the markup. The status foreground is left as it was, but the text is
                // emptied, so nothing shows.
                card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                card.BorderThickness = new Thickness(1.5);
                status.Text = "";
            }
        }

        private static Brush ParseBrush(string hex)
        {
            try
            {
                // Blank input and any string ColorConverter rejects both give Transparent instead
                // of an exception. A bare value such as "2E7D4F" first becomes "#2E7D4F".
                if (string.IsNullOrWhiteSpace(hex)) return Brushes.Transparent;
                if (!hex.StartsWith("#")) hex = "#" + hex;
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                // Once frozen, the brush cannot be modified and can be shared.
                brush.Freeze();
                return brush;
            }
            catch
            {
                return Brushes.Transparent;
            }
        }

        // --- SOUND SETTINGS MANAGEMENT ---

        private void LoadSoundSettingsVisuals()
        {
            // Setting IsChecked in code does not raise Click, so loading these values does not
            // send them back through the handlers.
            var settings = SoundSettingsService.Instance.Settings;
            ChkMasterSounds.IsChecked = settings.MasterEnabled;
            ChkSoundBilling.IsChecked = settings.BillingEnabled;
            ChkSoundNewFamily.IsChecked = settings.NewFamilyEnabled;
            ChkSoundAnnouncement.IsChecked = settings.AnnouncementEnabled;
            ChkSoundAuth.IsChecked = settings.AuthEnabled;
            ChkSoundFamilyLoaded.IsChecked = settings.FamilyLoadedEnabled;
            ChkSoundTutorial.IsChecked = settings.TutorialEnabled;
            ChkSoundOther.IsChecked = settings.OtherEnabled;

            UpdateSubCategoriesState(settings.MasterEnabled);
        }

        private void UpdateSubCategoriesState(bool masterEnabled)
        {
            if (PanelSubSoundCategories != null)
            {
                PanelSubSoundCategories.IsEnabled = masterEnabled;
                // Turning the master switch off disables and dims the category boxes; this method
                // changes no saved values, and the boxes keep their checked state.
                PanelSubSoundCategories.Opacity = masterEnabled ? 1.0 : 0.45;
            }
        }

        private void ChkMasterSounds_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) state counts as off.
            bool isChecked = ChkMasterSounds.IsChecked ?? false;
            SoundSettingsService.Instance.UpdateCategory(SoundNotificationCategory.Master, isChecked);
            // The panel is updated from the new value at once, so the categories grey out as soon
            // as the box is clicked.
            UpdateSubCategoriesState(isChecked);
        }

        private void OnSoundOptionChanged(object sender, RoutedEventArgs e)
        {
            // One handler serves all seven category checkboxes: the sender picks the category, and
            // a sender that matches none is ignored.
            if (sender == ChkSoundBilling)
                SoundSettingsService.Instance.UpdateCategory(SoundNotificationCategory.Billing, ChkSoundBilling.IsChecked ?? false);
            else if (sender == ChkSoundNewFamily)
                SoundSettingsService.Instance.UpdateCategory(SoundNotificationCategory.NewFamily, ChkSoundNewFamily.IsChecked ?? false);
            else if (sender == ChkSoundAnnouncement)
                SoundSettingsService.Instance.UpdateCategory(SoundNotificationCategory.Announcement, ChkSoundAnnouncement.IsChecked ?? false);
            else if (sender == ChkSoundAuth)
                SoundSettingsService.Instance.UpdateCategory(SoundNotificationCategory.Auth, ChkSoundAuth.IsChecked ?? false);
            else if (sender == ChkSoundFamilyLoaded)
                SoundSettingsService.Instance.UpdateCategory(SoundNotificationCategory.FamilyLoaded, ChkSoundFamilyLoaded.IsChecked ?? false);
            else if (sender == ChkSoundTutorial)
                SoundSettingsService.Instance.UpdateCategory(SoundNotificationCategory.Tutorial, ChkSoundTutorial.IsChecked ?? false);
            else if (sender == ChkSoundOther)
                SoundSettingsService.Instance.UpdateCategory(SoundNotificationCategory.Other, ChkSoundOther.IsChecked ?? false);
        }

        private void BtnTestChime_Click(object sender, RoutedEventArgs e)
        {
            // Always plays the Other category's chime; whether sound settings can silence it
            // depends on AudioService.
            AudioService.PlayNotificationChime(SoundNotificationCategory.Other);
        }
    }
}
