/*
 * Loads a personal-library family into the open project through the host bridge, and reports each
 * outcome to the user with message boxes, a chime and a notification. The load method checks the
 * cached file first. It then locks the button that started it while the asynchronous bridge call
 * runs, and restores that button afterwards on every path. A separate mouse handler opens the
 * bug-report window and turns any failure into a warning.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

// Alias para evitar conflito de tipos 'Page' entre os namespaces de Revit e WPF
using WpfPage = System.Windows.Controls.Page;

namespace ALDADOR.UI.Views
{
    public partial class MainDockablePageView : WpfPage
    {
        /// <summary>
        /// Carrega e situa uma família da Biblioteca Pessoal do usuário no Revit.
        /// </summary>
        private async Task LoadAndPlacePersonalFamilyAsync(
            ALDADOR.Core.Models.PersonalLibrary.PersonalFamilyItem item,
            System.Windows.Controls.Button button)
        {
            // A missing cached file ends the method here, before the button is changed, so nothing
            // needs restoring.
            if (!System.IO.File.Exists(item.LocalCachedFilePath))
            {
                System.Windows.MessageBox.Show(
                    $"O arquivo da família não foi localizado no disco:\n{item.LocalCachedFilePath}",
                    "ALDADOR",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The original content is kept so the finally block can put it back; disabling the
            // button stops a second click from starting another load while the await is pending.
            var originalText = button.Content;
            button.Content   = "Carregando...";
            button.IsEnabled = false;

            try
            {
                // Executa o carregamento na thread do Revit via RevitBridge
                if (ALDADOR.Core.Services.RevitBridge.Current != null)
                {
                    bool success = await ALDADOR.Core.Services.RevitBridge.Current
                        .LoadAndPlaceFamilyAsync(item.LocalCachedFilePath, null, item.Name);

                    // A false result gives no sound, notification or message; the only visible
                    // effect is the button being restored.
                    if (success)
                    {
                        Services.AudioService.PlayNotificationChime(
                            ALDADOR.Core.Services.SoundNotificationCategory.Success);

                        ALDADOR.Core.Services.NotificationService.Instance.AddNotification(
                            new ALDADOR.Core.Models.NotificationItem
                            {
                                Title    = "Família Pessoal Carregada",
                                Message  = $"{item.Name} ({item.Category}) foi inserida com sucesso no projeto.",
                                Category = ALDADOR.Core.Models.NotificationCategory.Success,
                            });
                    }
                }
                else
                {
                    // Fora do Revit: informa o caminho para que o usuário use manualmente
                    System.Windows.MessageBox.Show(
                        "A ponte do Revit não está ativa. Abra o ALDADOR dentro do Autodesk Revit para carregar a família diretamente.",
                        "ALDADOR",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by the bridge call are caught here so they do not escape the
                // async method; only the message text is shown.
                System.Windows.MessageBox.Show(
                    $"Erro durante a inserção: {ex.Message}",
                    "ALDADOR - Erro",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Runs after every path through the try, including the inactive-bridge branch and
                // failures, so the button never stays disabled.
                button.Content   = originalText;
                button.IsEnabled = true;
            }
        }
        /// <summary>
        /// Handler explícito do clique nativo no componente "Reportar Bug" no rodapé.
        /// </summary>
        private void OnReportBugClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Any exception from opening the window is shown as a warning instead of leaving
                // the mouse handler.
                ReportBugWindow.ShowOrActivate();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Não foi possível abrir o formulário de suporte: {ex.Message}",
                    "ALDADOR",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
    }
}
