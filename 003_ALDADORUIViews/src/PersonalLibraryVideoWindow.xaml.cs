/*
 * Shows one reusable help window that displays a tutorial video's title and subtitle and sends the
 * video, or one of two channel pages, to the default browser. ShowOrActivate stores the requested
 * url, title and subtitle in static properties, using the defaults when they are blank. It then
 * either refreshes and raises the open window or builds a new one owned by the host process's main
 * window. The constructor applies the current theme, fills in the text and subscribes to theme
 * changes. The Closed handler removes that subscription, clears the instance field and calls the
 * host-window helper.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using ALDADOR.Core.Services;
using ALDADOR.UI.Utils;

namespace ALDADOR.UI.Views
{
    public partial class PersonalLibraryVideoWindow : Window
    {
        /// <summary>
        /// Holds the one open window. ShowOrActivate sets it and the Closed handler resets it to
        /// null, so the next call builds a fresh window.
        /// </summary>
        private static PersonalLibraryVideoWindow _instance;

        /// <summary>
        /// These properties are static and settable, so a value passed to ShowOrActivate stays in
        /// effect for later calls that pass nothing and for PlayVideoExternally.
        /// </summary>
        public static string VideoTutorialUrl { get; set; } = DefaultVideoUrl;

        public static string VideoTitle { get; set; } = DefaultTitle;

        public static string VideoSubtitle { get; set; } = DefaultSubtitle;

        public const string DefaultVideoUrl = "https://www.youtube.com/watch?v=Xy12AbCd3Ef";

        public const string DefaultTitle = "TUTORIAL - Biblioteca Pessoal com Google Drive e Dropbox, conheça a nova ferramenta Aldador!";

        public const string DefaultSubtitle = "Aprenda a sincronizar Google Drive ou Dropbox no Revit.";

        /// <summary>
        /// A non-blank argument always replaces the stored value. A null or blank argument keeps
        /// the current value, and the default is used only when that value is itself blank. For
        /// example, passing only title "X" keeps the previous url and shows "X".
        /// </summary>
        public static void ShowOrActivate(string url = null, string title = null, string subtitle = null)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                VideoTutorialUrl = url;
            }
            else if (string.IsNullOrWhiteSpace(VideoTutorialUrl))
            {
                VideoTutorialUrl = DefaultVideoUrl;
            }

            if (!string.IsNullOrWhiteSpace(title))
            {
                VideoTitle = title;
            }
            else if (string.IsNullOrWhiteSpace(VideoTitle))
            {
                VideoTitle = DefaultTitle;
            }

            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                VideoSubtitle = subtitle;
            }
            else if (string.IsNullOrWhiteSpace(VideoSubtitle))
            {
                VideoSubtitle = DefaultSubtitle;
            }

            // An existing window is reused only while it is loaded. Because its constructor will
            // not run again, it is restored from minimized, given the new text explicitly and
            // brought to the front.
            if (_instance != null && _instance.IsLoaded)
            {
                if (_instance.WindowState == WindowState.Minimized)
                {
                    _instance.WindowState = WindowState.Normal;
                }

                _instance.UpdateTitleAndSubtitle();
                _instance.Activate();
                _instance.Focus();
                return;
            }

            _instance = new PersonalLibraryVideoWindow();

            try
            {
                // The current process's main window handle is used as the owner, so this window
                // stays above that window. When the handle is zero, the window is shown without an
                // owner.
                var revitMainWindowHandle = Process.GetCurrentProcess().MainWindowHandle;
                if (revitMainWindowHandle != IntPtr.Zero)
                {
                    var interopHelper = new System.Windows.Interop.WindowInteropHelper(_instance);
                    interopHelper.Owner = revitMainWindowHandle;
                }
            }
            catch
            {
            }

            _instance.Show();
        }

        private void UpdateTitleAndSubtitle()
        {
            if (TxtVideoTitle != null)
            {
                TxtVideoTitle.Text = VideoTitle;
                // The title TextBlock trims with an ellipsis, so the full title is repeated in its
                // tooltip.
                TxtVideoTitle.ToolTip = VideoTitle;
            }

            if (TxtVideoSubtitle != null)
            {
                TxtVideoSubtitle.Text = VideoSubtitle;
            }
        }

        public PersonalLibraryVideoWindow()
        {
            InitializeComponent();

            // Both calls need the named elements that InitializeComponent creates, so they must
            // come after it.
            ApplyThemeColors();
            UpdateTitleAndSubtitle();

            // The theme service is a shared instance, and its event keeps this handler reachable
            // until Closed removes it.
            ALDADOR.Core.Services.ThemeService.Instance.ThemeChanged += OnThemeChanged;
            Closed += (s, e) =>
            {
                ALDADOR.Core.Services.ThemeService.Instance.ThemeChanged -= OnThemeChanged;
                _instance = null;
                RevitWindowHelper.EnsureRevitEnabled();
            };
        }

        private void OnThemeChanged(object sender, ALDADOR.Core.Enums.AppTheme e)
        {
            // Theme events may arrive on another thread, so the update is posted asynchronously to
            // this window's dispatcher when needed.
            if (Dispatcher.CheckAccess())
            {
                ApplyThemeColors();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(ApplyThemeColors));
            }
        }

        private void ApplyThemeColors()
        {
            var theme = ALDADOR.Core.Services.ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, theme);
        }

        private void OnPlayVideoCardClicked(object sender, MouseButtonEventArgs e)
        {
            PlayVideoExternally();
        }

        private void BtnOpenExternal_Click(object sender, RoutedEventArgs e)
        {
            PlayVideoExternally();
        }

        private void PlayVideoExternally()
        {
            try
            {
                // A blank url falls back to the default. On .NET, UseShellExecute must be true for
                // a url to open in the default browser instead of being started as a file.
                Process.Start(new ProcessStartInfo(string.IsNullOrWhiteSpace(VideoTutorialUrl) ? DefaultVideoUrl : VideoTutorialUrl)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível abrir o navegador: " + ex.Message, "ALDADOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The window has no system title bar, so the header handles dragging. DragMove is called
        /// only while the left button is down, because it throws otherwise.
        /// </summary>
        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            // The button's glyph and tooltip are switched together with the window state.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                BtnMaximize.Content = "🗖";
                BtnMaximize.ToolTip = "Maximizar";
            }
            else
            {
                WindowState = WindowState.Maximized;
                BtnMaximize.Content = "🗗";
                BtnMaximize.ToolTip = "Restaurar";
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnOpenYoutubeChannel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens a fixed channel page in the default browser, and any failure to start it
                // is silently ignored, as is the Instagram handler's.
                Process.Start(new ProcessStartInfo("https://www.youtube.com/@AldadorBrasil")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private void BtnOpenInstagram_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.instagram.com/aldador/")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
    }
}
