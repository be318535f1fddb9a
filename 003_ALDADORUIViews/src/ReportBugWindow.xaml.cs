/*
 * Runs a single bug-report dialog. The static entry point creates or reuses one window, which
 * shows who is signed in and the host version, collects a description and up to three screenshots,
 * and files a support ticket. Screenshots come from Ctrl+V or a file picker. They pass through
 * ImageCompressor to JPEG bytes and are held in one list that drives the thumbnail strip, the
 * counter text and the add button. On submit, each stored image is uploaded in order through
 * SupportService, and the returned URLs go into the ticket with the description. Theme changes are
 * reapplied live until the window closes, when it unsubscribes and clears the single instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ALDADOR.Core.Services;
using ALDADOR.UI.Utils;

namespace ALDADOR.UI.Views
{
    public partial class ReportBugWindow
    {
        /// <summary>
        /// Holds the open window, or null. ShowOrActivate sets it and the Closed handler clears it,
        /// so the next call builds a fresh window.
        /// </summary>
        private static ReportBugWindow? _instance = null;
        /// <summary>
        /// Holds the compressed image bytes in the order they were added. Its Count is the only
        /// attachment counter, every adding path caps it at 3, and each index matches both the
        /// thumbnail position and the print_N upload name.
        /// </summary>
        private readonly List<byte[]> _attachmentBytesList = new();

        public static void ShowOrActivate()
        {
            // A window that is still loaded is restored from minimized and brought forward instead
            // of opening a second one.
            if (_instance != null && _instance.IsLoaded)
            {
                if (_instance.WindowState == WindowState.Minimized)
                    _instance.WindowState = WindowState.Normal;

                _instance.Activate();
                _instance.Focus();
                return;
            }

            _instance = new ReportBugWindow();
            
            try
            {
                // Uses the process's main window as owner so the CenterOwner placement set in the
                // XAML applies. When the handle is zero no owner is set, and any failure is
                // swallowed so the dialog still opens without an owner.
                IntPtr parentHwnd = Process.GetCurrentProcess().MainWindowHandle;
                if (parentHwnd != IntPtr.Zero)
                {
                    var helper = new System.Windows.Interop.WindowInteropHelper(_instance);
                    helper.Owner = parentHwnd;
                }
            }
            catch { }
            
            _instance.ShowDialog();
        }

        public ReportBugWindow()
        {
            InitializeComponent();
            // Applies the theme before subscribing, so the window starts in the current theme even
            // if no change event ever fires.
            ApplyThemeColors();

            Core.Services.ThemeService.Instance.ThemeChanged += OnThemeChanged;
            // ThemeService is a shared instance, so unsubscribing here stops it from holding the
            // closed window. Clearing _instance lets ShowOrActivate create a new one.
            Closed += (s, e) =>
            {
                Core.Services.ThemeService.Instance.ThemeChanged -= OnThemeChanged;
                _instance = null;

                // Restore Revit's modality when closing
                Utils.RevitWindowHelper.EnsureRevitEnabled();
            };

            LoadSystemInfo();

            KeyDown += OnWindowKeyDown;
        }

        private void OnThemeChanged(object? sender, Core.Enums.AppTheme e)
        {
            // ThemeChanged may be raised off the UI thread; in that case the repaint is queued to
            // this window's dispatcher instead of touching controls directly.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ApplyThemeColors));
            }
            else
            {
                ApplyThemeColors();
            }
        }

        private void ApplyThemeColors()
        {
            var theme = Core.Services.ThemeService.Instance.CurrentTheme;
            ThemeManager.ApplyTheme(this, theme);
        }

        private void LoadSystemInfo()
        {
            // Nome e Email
            var profile = Core.Services.UserService.Instance.CurrentUser;
            // A missing profile or a blank email shows the anonymous label. Only the email is
            // displayed, never the full name.
            if (profile != null && !string.IsNullOrWhiteSpace(profile.Email))
            {
                TxtUserEmail.Text = profile.Email;
            }
            else
            {
                TxtUserEmail.Text = "Usuário não conectado (Anônimo)";
            }

            // Informações do ambiente
            int revitVersion = RevitBridge.Current?.RevitVersion ?? 0;
            // A version of 0 means there is no bridge or no version was reported, so a generic
            // host label is used. BtnSubmit_Click builds the same string again for the ticket.
            string revitVer = revitVersion > 0 ? $"Revit {revitVersion}" : "Autodesk Revit";

            TxtEnvironmentInfo.Text = $"{revitVer} • ALDADOR {Core.AldadorInfo.DisplayVersion}";
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // WindowStyle is None, so this header is the only drag handle. DragMove runs only with
            // the left button down because it throws otherwise.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Catches Ctrl+V at window level when focus is outside the description box. The
            // Control test uses a mask, so Ctrl+Shift+V also matches.
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                TryPasteImageFromClipboard();
            }
        }

        private void TxtDescription_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Only image clipboards are taken over. Marking the event handled stops the
                // TextBox from pasting and keeps the window's KeyDown handler from adding the same
                // image a second time. Text pastes pass through untouched.
                if (Clipboard.ContainsImage())
                {
                    TryPasteImageFromClipboard();
                    e.Handled = true;
                }
            }
        }

        private void TryPasteImageFromClipboard()
        {
            if (_attachmentBytesList.Count >= 3)
            {
                ShowStatus("Limite máximo de 3 capturas atingido.", true);
                return;
            }

            try
            {
                if (Clipboard.ContainsImage())
                {
                    var img = Clipboard.GetImage();
                    if (img != null)
                    {
                        // The clipboard bitmap is re-encoded to PNG in memory because this
                        // compressor overload takes bytes. Its JPEG output, not the PNG, is what
                        // gets stored.
                        using var ms = new MemoryStream();
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(img));
                        enc.Save(ms);
                        
                        byte[] compressed = ImageCompressor.CompressImageTo2KJpeg(ms.ToArray(), 80);
                        AddAttachmentBytes(compressed);
                        ShowStatus("Captura da área de transferência colada com sucesso!", false);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowStatus($"Erro ao colar imagem: {ex.Message}", true);
            }
        }

        private void BtnAddAttachment_Click(object sender, RoutedEventArgs e)
        {
            if (_attachmentBytesList.Count >= 3)
            {
                ShowStatus("Limite máximo de 3 capturas atingido.", true);
                return;
            }

            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Selecione uma imagem ou print de erro",
                Filter = "Imagens (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|Todos os Arquivos (*.*)|*.*",
                Multiselect = true
            };

            // Multiselect files are added only until the list holds 3. For example, with one image
            // already attached and five files picked, the first two readable files are kept and
            // the rest are skipped without a message.
            if (ofd.ShowDialog() == true)
            {
                foreach (var file in ofd.FileNames)
                {
                    if (_attachmentBytesList.Count >= 3) break;
                    try
                    {
                        byte[] compressed = ImageCompressor.CompressImageTo2KJpeg(file, 80);
                        AddAttachmentBytes(compressed);
                    }
                    catch (Exception ex)
                    {
                        // A failing file only reports its name and error, and the loop moves on to
                        // the next file.
                        ShowStatus($"Falha ao ler {Path.GetFileName(file)}: {ex.Message}", true);
                    }
                }
            }
        }

        private void AddAttachmentBytes(byte[] bytes)
        {
            // Final limit guard, covering any caller that skipped its own check.
            if (_attachmentBytesList.Count >= 3) return;
            _attachmentBytesList.Add(bytes);
            RenderThumbnails();
        }

        private void RenderThumbnails()
        {
            // Rebuilds the whole strip from the list on every change, so the cards always match
            // the stored bytes.
            AttachmentsPanel.Children.Clear();
            TxtAttachmentsCount.Text = $"Até 3 imagens ({_attachmentBytesList.Count}/3 adicionadas) • Otimização para até 2K";

            // The add button is disabled at 3 and enabled again after a delete. Ctrl+V stays live
            // and relies on the count checks instead.
            BtnAddAttachment.IsEnabled = _attachmentBytesList.Count < 3;

            for (int i = 0; i < _attachmentBytesList.Count; i++)
            {
                // Copies the loop variable for the delete closure. After RemoveAt the strip is
                // rebuilt, so every new closure's index again matches its list position.
                int index = i;
                var bytes = _attachmentBytesList[i];

                var card = new System.Windows.Controls.Border
                {
                    Width = 90,
                    Height = 70,
                    CornerRadius = new CornerRadius(8),
                    BorderBrush = TryFindResource("BorderBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Background = System.Windows.Media.Brushes.Black,
                    Margin = new Thickness(0, 0, 10, 8),
                    ClipToBounds = true
                };

                var grid = new System.Windows.Controls.Grid();

                var img = new System.Windows.Controls.Image
                {
                    Stretch = System.Windows.Media.Stretch.UniformToFill
                };

                try
                {
                    using var ms = new System.IO.MemoryStream(bytes);
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes everything during EndInit, which lets the using block dispose
                    // the stream, and Freeze makes the bitmap read-only. Bytes that fail to decode
                    // leave an empty card that can still be deleted.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                    img.Source = bmp;
                }
                catch { }

                grid.Children.Add(img);

                var btnDelete = new System.Windows.Controls.Button
                {
                    Content = "✕",
                    Width = 20,
                    Height = 20,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 0, 0, 0)),
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 4, 4, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                btnDelete.Click += (s, e) =>
                {
                    _attachmentBytesList.RemoveAt(index);
                    RenderThumbnails();
                };

                grid.Children.Add(btnDelete);
                card.Child = grid;

                AttachmentsPanel.Children.Add(card);
            }
        }

        private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // The description is trimmed before the blank check, and the trimmed text is what gets
            // sent.
            string desc = TxtDescription.Text.Trim();
            if (string.IsNullOrWhiteSpace(desc))
            {
                ShowStatus("Por favor, descreva o problema ocorrido antes de enviar.", true);
                TxtDescription.Focus();
                return;
            }

            // Both buttons stay disabled while the awaits run, so repeated Submit clicks cannot
            // start a second send. Every failure path below enables them again.
            BtnSubmit.IsEnabled = false;
            BtnClose.IsEnabled = false;
            ShowStatus("Enviando relato e fotos para a equipe ALDADOR...", false);

            try
            {
                var profile = Core.Services.UserService.Instance.CurrentUser;
                // Missing profile data falls back to placeholder sender values, so users who are
                // not signed in can still file a ticket.
                string email = !string.IsNullOrWhiteSpace(profile?.Email) ? profile!.Email : "anonimo@suporte.example";
                string name = !string.IsNullOrWhiteSpace(profile?.FullName) ? profile!.FullName : "Usuário ALDADOR";
                int revitVersion = RevitBridge.Current?.RevitVersion ?? 0;
                string revitVer = revitVersion > 0 ? $"Revit {revitVersion}" : "Autodesk Revit";

                var uploadedUrls = new List<string>();

                // Uploads run one at a time in list order, named print_1.jpg, print_2.jpg and so
                // on. If one throws, the catch below runs and no ticket is filed. The loop reads a
                // copy taken now, so a thumbnail deleted or an image pasted meanwhile cannot shift
                // it.
                var attachments = new List<byte[]>(_attachmentBytesList);
                for (int i = 0; i < attachments.Count; i++)
                {
                    ShowStatus($"Enviando print {i + 1} de {attachments.Count}...", false);
                    string url = await SupportService.UploadAttachmentAsync(attachments[i], $"print_{i + 1}.jpg");
                    uploadedUrls.Add(url);
                }

                ShowStatus("Registrando chamado de suporte...", false);
                // The ticket carries a fixed app version string and the uploaded URLs; an empty
                // list means no screenshots.
                bool success = await SupportService.SubmitTicketAsync(
                    email, 
                    name, 
                    revitVer, 
                    Core.AldadorInfo.Version, 
                    desc, 
                    uploadedUrls);

                // A false result keeps the window open with the text and images intact so the user
                // can retry. Success closes the window after the confirmation box.
                if (success)
                {
                    MessageBox.Show(
                        "Seu relato foi enviado com sucesso!\n\nNossa equipe analisará o ocorrido e você receberá uma notificação assim que a correção estiver pronta.",
                        "ALDADOR Suporte",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    Close();
                }
                else
                {
                    ShowStatus("Não foi possível enviar o ticket. Verifique sua conexão.", true);
                    BtnSubmit.IsEnabled = true;
                    BtnClose.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                ShowStatus($"Erro ao enviar: {ex.Message}", true);
                BtnSubmit.IsEnabled = true;
                BtnClose.IsEnabled = true;
            }
        }

        /// <summary>
        /// All steps share this one status line, so each call overwrites the last message. Errors
        /// use a fixed red brush; other messages use the AccentBrush resource, or dark green when
        /// that resource is missing.
        /// </summary>
        private void ShowStatus(string msg, bool isError = false)
        {
            TxtStatusMessage.Visibility = Visibility.Visible;
            TxtStatusMessage.Text = msg;
            TxtStatusMessage.Foreground = isError 
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)) 
                : TryFindResource("AccentBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.DarkGreen;
        }
    }
}
