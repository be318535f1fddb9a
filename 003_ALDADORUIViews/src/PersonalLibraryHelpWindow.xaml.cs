/*
 * Explains how to link cloud-drive folders to the personal library and opens a tutorial video
 * window on request. The constructor themes the window, subscribes to theme changes for live
 * restyling and unsubscribes on close, which also re-enables the host. It also owns itself to the
 * process main window when that window exists.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace ALDADOR.UI.Views
{
    public partial class PersonalLibraryHelpWindow : Window
    {
        public const string YoutubeTutorialUrl = "https://www.youtube.com/@examplechannel";

        public PersonalLibraryHelpWindow()
        {
            InitializeComponent();
            
            ApplyThemeColors();
            // The service is a long-lived singleton, so this handler is removed again in Closed;
            // otherwise the service would keep the closed window referenced.
            Core.Services.ThemeService.Instance.ThemeChanged += OnThemeChanged;
            
            Closed += (s, e) => 
            {
                Core.Services.ThemeService.Instance.ThemeChanged -= OnThemeChanged;
                Utils.RevitWindowHelper.EnsureRevitEnabled();
            };
            
            try
            {
                // The owner is set through WindowInteropHelper because the main window is known
                // only as a native handle. A zero handle leaves the window unowned, and any
                // failure is swallowed.
                IntPtr revitHandle = Process.GetCurrentProcess().MainWindowHandle;
                if (revitHandle != IntPtr.Zero)
                {
                    var helper = new WindowInteropHelper(this);
                    helper.Owner = revitHandle;
                }
            }
            catch { }
        }

        private void OnThemeChanged(object sender, Core.Enums.AppTheme e)
        {
            // Theme changes may be raised off the UI thread; restyling is then queued on the
            // dispatcher.
            if (Dispatcher.CheckAccess())
                ApplyThemeColors();
            else
                Dispatcher.BeginInvoke(new Action(ApplyThemeColors));
        }

        private void ApplyThemeColors()
        {
            var theme = Core.Services.ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, theme);
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnWatchYoutube_Click(object sender, RoutedEventArgs e)
        {
            // Passes the video URL, a title and a subtitle to the separate video window.
            PersonalLibraryVideoWindow.ShowOrActivate(
                "https://www.youtube.com/watch?v=VIDEO_ID_PLACEHOLDER",
                "TUTORIAL - Biblioteca Pessoal com Google Drive e Dropbox, conheça a nova ferramenta Aldador!",
                "Aprenda a sincronizar Google Drive ou Dropbox no Revit.");
        }
    }
}
