/*
 * Edits the Google Drive client id and secret and the Dropbox app key and secret. The constructor
 * fills four text boxes from the stored keys. Save trims the values, stores them and sets Saved,
 * and every other way out closes without storing. The window repaints on live theme changes
 * through a subscription that is released when it closes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using ALDADOR.Core.Enums;
using ALDADOR.Core.Services;
using ALDADOR.Core.Services.PersonalLibrary;
using ALDADOR.UI.Utils;

namespace ALDADOR.UI.Views;

public partial class CloudApiKeysWindow : Window
{
    /// <summary>
    /// True only after BtnSave_Click has stored the keys; closing any other way leaves it false, so
    /// a caller can tell a save from a dismissal.
    /// </summary>
    public bool Saved { get; private set; }

    public CloudApiKeysWindow()
    {
        InitializeComponent();
        ApplyThemeColors();

        ThemeService.Instance.ThemeChanged += OnThemeChanged;

        // Unsubscribing here stops the singleton ThemeService from keeping this closed window
        // alive and calling into it.
        Closed += (_, _) =>
        {
            ThemeService.Instance.ThemeChanged -= OnThemeChanged;
            RevitWindowHelper.EnsureRevitEnabled();
        };

        // Set Revit Process main window handle as owner for legal parenting and modal disabling
        try
        {
            var revitHandle = Process.GetCurrentProcess().MainWindowHandle;
            // A zero handle means the process has no main window, so the window opens unowned; any
            // exception has the same result.
            if (revitHandle != IntPtr.Zero)
            {
                _ = new WindowInteropHelper(this) { Owner = revitHandle };
            }
        }
        catch { }

        LoadKeys();
    }

    private void OnThemeChanged(object? sender, AppTheme e)
    {
        if (Dispatcher.CheckAccess())
        {
            ApplyThemeColors();
        }
        else
        {
            // ThemeChanged may be raised from another thread, so BeginInvoke queues the repaint on
            // this window's dispatcher without blocking the raiser.
            Dispatcher.BeginInvoke(ApplyThemeColors);
        }
    }

    private void ApplyThemeColors()
    {
        var theme = ThemeService.Instance.CurrentTheme;
        ThemeManager.ApplyTheme(this, theme);
    }

    private void LoadKeys()
    {
        var keys = CloudOAuthKeys.Load();
        TxtGoogleClientId.Text = keys.GoogleClientId;
        TxtGoogleClientSecret.Text = keys.GoogleClientSecret;
        TxtDropboxAppKey.Text = keys.DropboxAppKey;
        TxtDropboxAppSecret.Text = keys.DropboxAppSecret;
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

    private void OnOpenGoogleConsoleClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true on .NET 8 to open a URL in the default browser, because
            // its default there is false.
            Process.Start(new ProcessStartInfo("https://console.cloud.google.com/apis/credentials") { UseShellExecute = true });
        }
        catch { }
    }

    private void OnOpenDropboxConsoleClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://www.dropbox.com/developers/apps") { UseShellExecute = true });
        }
        catch { }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Trimming drops stray spaces picked up when a key is pasted; an empty box becomes an
        // empty string.
        var keys = new CloudOAuthKeys
        {
            GoogleClientId = TxtGoogleClientId.Text.Trim(),
            GoogleClientSecret = TxtGoogleClientSecret.Text.Trim(),
            DropboxAppKey = TxtDropboxAppKey.Text.Trim(),
            DropboxAppSecret = TxtDropboxAppSecret.Text.Trim()
        };

        CloudOAuthKeys.Save(keys);
        Saved = true;
        Close();
    }
}
