/*
 * Builds a printable one-day activity report and opens it. The list overload adds up the day's
 * active and idle seconds, merges every session's file records, fills in defaults for a missing
 * name, e-mail or user id, and passes all of this to the parameter overload. That overload writes
 * an A4 HTML page from BuildReportHtml into a report folder on the desktop, asks ConvertHtmlToPdf
 * to print it to PDF with headless Edge, and opens whichever file ends up available. The only
 * shared state is the single lazily created instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using ALDADOR.Core.Models;

namespace ALDADOR.Core.Services
{
    /// <summary>
    /// Gerador de Relatórios Diários e Sessões de Trabalho (PDF/Professional HTML reports)
    /// Responsável por formatar e exportar os registros locais detalhados e suportar auditoria nas empresas.
    /// </summary>
    public class NexClockReportService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode runs the factory once, even when several
        /// threads read Instance for the first time at the same moment.
        /// </summary>
        private static readonly Lazy<NexClockReportService> _instance = new Lazy<NexClockReportService>(() => new NexClockReportService());
        public static NexClockReportService Instance => _instance.Value;

        /// <summary>
        /// Helper de roteamento inteligente: interpreta a lista de sessões detalhadas do dia, identifica o usuário
        /// e o total de horas consolidadas, delegando a geração do relatório ao método principal de execução.
        /// </summary>
        public string GenerateAndOpenDayReportPdf(DateTime dayDate, List<ALDADOR.Core.Models.NexClockWorkSession> daySessions, string? userName = null, string? userEmail = null)
        {
            // A null or empty list returns an empty string and writes no file, so callers must
            // read an empty result as "no report" rather than as a path.
            if (daySessions == null || daySessions.Count == 0)
            {
                return string.Empty;
            }

            // Calcula o total de ativo / idle do dia somando todos os blocos de sessões
            long totalActiveSec = 0;
            // The sums are long because they add seconds across many sessions. For example,
            // sessions of 1800 and 1200 active seconds and 300 and 600 idle seconds give 3000
            // active and 900 idle.
            long totalIdleSec = 0;
            var allFiles = new List<NexClockFileRecord>();
            // The first non-blank AutodeskUser in list order wins and later values are ignored. If
            // no session has one, the Windows login name from Environment.UserName is used
            // instead.
            string autodeskUser = string.Empty;

            foreach (var session in daySessions)
            {
                totalActiveSec += session.ActiveSeconds;
                totalIdleSec += session.IdleSeconds;
                
                if (string.IsNullOrEmpty(autodeskUser) && !string.IsNullOrWhiteSpace(session.AutodeskUser))
                {
                    autodeskUser = session.AutodeskUser;
                }

                // Une extensões e documentos de todas as sessões do dia em uma lista única
                if (session.FileRecords != null)
                {
                    // Records are appended in session order without sorting or removing
                    // duplicates. A file that appears in two sessions therefore produces two table
                    // rows and is counted twice in the files card.
                    allFiles.AddRange(session.FileRecords);
                }
            }

            // Delega para o método principal com os parâmetros extraídos inteligentemente
            return GenerateAndOpenDayReportPdf(
                dayDate,
                userName ?? "Usuário ALDADOR",
                userEmail ?? "contato@aldador.example",
                string.IsNullOrEmpty(autodeskUser) ? Environment.UserName : autodeskUser,
                totalActiveSec,
                totalIdleSec,
                allFiles);
        }

        /// <summary>
        /// Gera um relatório completo e polido contendo todos os projetos e arquivos
        /// do Revit trabalhados naquele dia, listados com início/fim, tempo ativo e standby.
        /// Salva como HTML na Área de Trabalho e o converte para PDF nativo.
        /// </summary>
        public string GenerateAndOpenDayReportPdf(
            DateTime dayDate, 
            string userName, 
            string userEmail, 
            string autodeskUser, 
            long dayActiveSeconds, 
            long dayIdleSeconds,
            List<NexClockFileRecord> fileRecords)
        {
            // Errors from finding the desktop, creating the folder or writing the HTML propagate
            // to the caller. Failures in PDF conversion or in opening the file are absorbed below
            // and only change which path is returned.
            try
            {
                var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var reportDir = Path.Combine(desktopDir, "Relatorios_ALDADOR");

                if (!Directory.Exists(reportDir))
                {
                    Directory.CreateDirectory(reportDir);
                }

                // The name depends only on the date, formatted as yyyy-MM-dd. Generating the same
                // day again overwrites that day's HTML, and ConvertHtmlToPdf deletes the earlier
                // PDF first.
                string fileNameBase = $"Relatorio_NexClock_{dayDate:yyyy-MM-dd}";
                string htmlPath = Path.Combine(reportDir, fileNameBase + ".html");
                string pdfPath = Path.Combine(reportDir, fileNameBase + ".pdf");

                // Constrói o conteúdo HTML profissional do relatório
                string html = BuildReportHtml(dayDate, userName, userEmail, autodeskUser, dayActiveSeconds, dayIdleSeconds, fileRecords);
                // The HTML must be on disk before conversion because Edge reads the page from this
                // path. It also stays behind as the fallback result.
                File.WriteAllText(htmlPath, html, Encoding.UTF8);

                // The result starts as the HTML path and switches to the PDF only when conversion
                // reports success and the file is actually present.
                string finalFilePathToOpen = htmlPath;

                // Tenta converter para PDF via Edge Headless
                bool isPdfGenerated = ConvertHtmlToPdf(htmlPath, pdfPath);
                if (isPdfGenerated && File.Exists(pdfPath))
                {
                    finalFilePathToOpen = pdfPath;
                }

                // Abre automaticamente o relatório gerado para revisão do usuário
                try
                {
                    // UseShellExecute = true asks Windows to open the file with its associated
                    // viewer. If that throws, the error is ignored so the path is still returned.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = finalFilePathToOpen,
                        UseShellExecute = true
                    });
                }
                catch (Exception) { /* Ignora erro local ao tentar disparar o Reader PDF automaticamente */ }
                
                return finalFilePathToOpen;
            }
            catch (Exception)
            {
                throw; // Repassa o erro ao chamador
            }
        }

        /// <summary>
        /// Tenta converter o HTML gerado para PDF utilizando o Microsoft Edge em modo headless.
        /// </summary>
        private static bool ConvertHtmlToPdf(string htmlPath, string pdfPath)
        {
            try
            {
                // Only these two fixed install locations are checked, and the first one that
                // exists is used. When Edge is in neither, the method returns false and the caller
                // keeps the HTML.
                string[] edgePaths = new[]
                {
                    @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                    @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
                };

                string? edgeExePath = null;
                foreach (var path in edgePaths)
                {
                    if (File.Exists(path))
                    {
                        edgeExePath = path;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(edgeExePath))
                {
                    return false;
                }

                // Se já existe PDF antigo, remove antes de gerar
                if (File.Exists(pdfPath))
                {
                    // A stale PDF is removed first so that the existence and size check at the end
                    // reflects this run. A failure to delete it is ignored.
                    try { File.Delete(pdfPath); } catch { }
                }

                // --headless renders without a window, --print-to-pdf writes the page to the
                // quoted PDF path, and --no-pdf-header-footer removes the browser's own page
                // header and footer so only the report's footer prints. Both paths are quoted so
                // folders with spaces still work.
                string args = $"--headless --disable-gpu --run-all-compositor-stages-before-draw --no-pdf-header-footer --print-to-pdf=\"{pdfPath}\" \"{htmlPath}\"";

                var psi = new ProcessStartInfo
                {
                    FileName = edgeExePath,
                    Arguments = args,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                using (var proc = Process.Start(psi))
                {
                    if (proc != null)
                    {
                        // WaitForExit waits at most 7000 ms. If Edge is still running after that,
                        // the process is left alone and the file check below decides the result.
                        proc.WaitForExit(7000); // Aguarda até 7 segundos
                    }
                }

                // Valida que o PDF foi realmente criado com tamanho válido
                return File.Exists(pdfPath) && new FileInfo(pdfPath).Length > 0;
            }
            catch
            {
                // Any exception, for example Edge failing to start, becomes false, and the caller
                // falls back to the HTML.
                return false;
            }
        }

        /// <summary>
        /// Constrói o conteúdo HTML/CSS estilizado com métricas detalhadas e tabela cronológica.
        /// </summary>
        private static string BuildReportHtml(
            DateTime dayDate, 
            string userName, 
            string userEmail, 
            string autodeskUser, 
            long dayActiveSeconds, 
            long dayIdleSeconds,
            List<NexClockFileRecord> fileRecords)
        {
            // All three figures come from the two inputs. For example, 3000 active and 900 idle
            // seconds give a total of 3900, about 76.9% active and 23.1% idle. A zero total sets
            // both percentages to 0 instead of dividing by zero.
            long totalDaySec = dayActiveSeconds + dayIdleSeconds;
            double actPercent = totalDaySec > 0 ? (double)dayActiveSeconds / totalDaySec * 100.0 : 0.0;
            double idlePercent = totalDaySec > 0 ? (double)dayIdleSeconds / totalDaySec * 100.0 : 0.0;

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"pt-BR\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"UTF-8\">");
            sb.AppendLine("<title>ALDADOR • Relatório Diário de Atividades</title>");
            sb.AppendLine("<style>");
            // Edge's print-to-PDF uses the @page rule for paper size and margins.
            // print-color-adjust: exact on the next line keeps the card and bar backgrounds, which
            // printing would otherwise leave out.
            sb.AppendLine("@page { size: A4 portrait; margin: 12mm 12mm 14mm 12mm; }");
            sb.AppendLine("* { box-sizing: border-box; -webkit-print-color-adjust: exact; print-color-adjust: exact; }");
            sb.AppendLine("body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; background: #ffffff; color: #0f172a; margin: 0; padding: 0; font-size: 11px; line-height: 1.4; }");
            
            // Cabeçalho ALDADOR
            sb.AppendLine(".header { display: flex; justify-content: space-between; align-items: center; border-bottom: 2px solid #10b981; padding-bottom: 14px; margin-bottom: 18px; }");
            sb.AppendLine(".brand-title { font-size: 20px; font-weight: 800; color: #0f172a; letter-spacing: -0.5px; }");
            sb.AppendLine(".brand-sub { font-size: 11px; color: #64748b; font-weight: 500; }");
            sb.AppendLine(".report-badge { background: #ecfdf5; border: 1px solid #10b981; color: #059669; font-weight: 700; font-size: 11px; padding: 4px 10px; border-radius: 6px; }");

            // Cartões de Resumo / Metadados do Usuário
            sb.AppendLine(".meta-grid { display: grid; grid-template-columns: repeat(4, 1fr); gap: 10px; margin-bottom: 18px; }");
            sb.AppendLine(".meta-card { background: #f8fafc; border: 1px solid #e2e8f0; border-radius: 8px; padding: 10px 12px; }");
            sb.AppendLine(".meta-label { font-size: 9.5px; font-weight: 600; text-transform: uppercase; color: #64748b; margin-bottom: 4px; }");
            sb.AppendLine(".meta-val { font-size: 12.5px; font-weight: 700; color: #0f172a; }");

            // Hero Stats (Total Diário)
            sb.AppendLine(".hero-stats { background: linear-gradient(135deg, #0f172a 0%, #1e293b 100%); color: #ffffff; border-radius: 10px; padding: 16px 20px; margin-bottom: 20px; }");
            sb.AppendLine(".hero-title { font-size: 10.5px; font-weight: 700; text-transform: uppercase; letter-spacing: 0.5px; color: #34d399; margin-bottom: 6px; }");
            sb.AppendLine(".hero-total { font-size: 32px; font-weight: 800; line-height: 1; margin-bottom: 10px; }");
            // The track is a flex row that clips its children. The active and idle segments are
            // sized by the percentage widths set later, so together they fill the bar whenever the
            // total is non-zero.
            sb.AppendLine(".prog-track { height: 10px; background: rgba(255,255,255,0.15); border-radius: 5px; overflow: hidden; display: flex; margin-bottom: 10px; }");
            sb.AppendLine(".prog-act { background: #10b981; }");
            sb.AppendLine(".prog-idle { background: #f59e0b; }");
            sb.AppendLine(".prog-labels { display: flex; justify-content: space-between; font-size: 10.5px; font-weight: 600; }");

            // Tabela Principal
            sb.AppendLine(".section-title { font-size: 13px; font-weight: 700; color: #0f172a; margin-bottom: 10px; border-left: 3px solid #10b981; padding-left: 8px; }");
            sb.AppendLine("table { width: 100%; border-collapse: collapse; margin-bottom: 24px; font-size: 10.5px; }");
            sb.AppendLine("th { background: #f1f5f9; color: #475569; font-weight: 700; text-align: left; padding: 8px 10px; border-bottom: 1px solid #cbd5e1; font-size: 10px; text-transform: uppercase; }");
            sb.AppendLine("td { padding: 8px 10px; border-bottom: 1px solid #e2e8f0; vertical-align: middle; }");
            sb.AppendLine("tr:nth-child(even) { background: #fafafa; }");
            
            // Pills / Badges
            sb.AppendLine(".badge-act { display: inline-block; padding: 2px 6px; border-radius: 4px; font-size: 9.5px; font-weight: 700; }");
            sb.AppendLine(".act-model { background: #ecfdf5; color: #059669; }");
            sb.AppendLine(".act-doc { background: #eef2ff; color: #4f46e5; }");
            sb.AppendLine(".badge-ver { display: inline-block; padding: 2px 6px; border-radius: 4px; font-size: 9.5px; font-weight: 600; background: #f1f5f9; color: #334155; border: 1px solid #cbd5e1; }");
            sb.AppendLine(".time-pill { font-family: monospace; font-weight: 600; color: #0f172a; }");
            
            // Rodapé e Assinaturas
            sb.AppendLine(".signature-block { margin-top: 30px; display: flex; justify-content: space-between; page-break-inside: avoid; }");
            sb.AppendLine(".sig-line { width: 45%; border-top: 1px solid #94a3b8; text-align: center; padding-top: 6px; font-size: 10px; color: #475569; }");
            sb.AppendLine(".footer { margin-top: 24px; border-top: 1px solid #e2e8f0; padding-top: 10px; font-size: 9.5px; color: #94a3b8; display: flex; justify-content: space-between; }");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");

            // Cabeçalho
            sb.AppendLine("<div class=\"header\">");
            sb.AppendLine("  <div>");
            sb.AppendLine("    <div class=\"brand-title\">ALDADOR • NexClock</div>");
            sb.AppendLine("    <div class=\"brand-sub\">Relatório Executivo de Produtividade e Sessões BIM</div>");
            sb.AppendLine("  </div>");
            // The date uses day/month/year order, matching the pt-BR language set on the html
            // element.
            sb.AppendLine($"  <div class=\"report-badge\">DATA: {dayDate:dd/MM/yyyy}</div>");
            sb.AppendLine("</div>");

            // Grid de Informações do Usuário e Máquina
            sb.AppendLine("<div class=\"meta-grid\">");
            sb.AppendLine($"  <div class=\"meta-card\"><div class=\"meta-label\">Projetista / Usuário</div><div class=\"meta-val\">{userName}</div></div>");
            sb.AppendLine($"  <div class=\"meta-card\"><div class=\"meta-label\">E-mail Cadastrado</div><div class=\"meta-val\" style=\"font-size:11px;\">{userEmail}</div></div>");
            sb.AppendLine($"  <div class=\"meta-card\"><div class=\"meta-label\">Autodesk ID</div><div class=\"meta-val\">{autodeskUser}</div></div>");
            // A null list shows 0. The number counts records, not distinct files.
            sb.AppendLine($"  <div class=\"meta-card\"><div class=\"meta-label\">Arquivos Trabalhados</div><div class=\"meta-val\">{fileRecords?.Count ?? 0}</div></div>");
            sb.AppendLine("</div>");

            // Sumário diário
            sb.AppendLine("<div class=\"hero-stats\">");
            sb.AppendLine("  <div class=\"hero-title\">TEMPO TOTAL DE TRABALHO NO REVIT</div>");
            sb.AppendLine($"  <div class=\"hero-total\">{NexClockSession.FormatMinutesAndSeconds(totalDaySec)}</div>");
            sb.AppendLine("  <div class=\"prog-track\">");
            sb.AppendLine(FormattableString.Invariant($"    <div class=\"prog-act\" style=\"width: {actPercent:F1}%;\"></div>"));
            sb.AppendLine(FormattableString.Invariant($"    <div class=\"prog-idle\" style=\"width: {idlePercent:F1}%;\"></div>"));
            sb.AppendLine("  </div>");
            sb.AppendLine("  <div class=\"prog-labels\">");
            // The same percentages that set the bar widths are printed beside each duration, so
            // the labels and the bar always agree.
            sb.AppendLine($"    <span style=\"color:#34d399;\">● Produtivo: {NexClockSession.FormatMinutesAndSeconds(dayActiveSeconds)} ({actPercent:F1}%)</span>");
            sb.AppendLine($"    <span style=\"color:#fbbf24;\">● Standby: {NexClockSession.FormatMinutesAndSeconds(dayIdleSeconds)} ({idlePercent:F1}%)</span>");
            sb.AppendLine("  </div>");
            sb.AppendLine("</div>");

            // Tabela cronológica de atividades
            sb.AppendLine("<div class=\"section-title\">Detalhamento Cronológico de Arquivos e Atividades</div>");
            sb.AppendLine("<table>");
            sb.AppendLine("  <thead>");
            sb.AppendLine("    <tr>");
            sb.AppendLine("      <th style=\"width: 28%;\">Arquivo Trabalhado</th>");
            sb.AppendLine("      <th style=\"width: 14%;\">Atividade</th>");
            sb.AppendLine("      <th style=\"width: 16%;\">Vista Ativa</th>");
            sb.AppendLine("      <th style=\"width: 10%;\">Revit</th>");
            sb.AppendLine("      <th style=\"width: 12%;\">Horário</th>");
            sb.AppendLine("      <th style=\"width: 10%; text-align: right;\">Produtivo</th>");
            sb.AppendLine("      <th style=\"width: 10%; text-align: right;\">Standby</th>");
            sb.AppendLine("      <th style=\"width: 10%; text-align: right;\">Total</th>");
            sb.AppendLine("    </tr>");
            sb.AppendLine("  </thead>");
            sb.AppendLine("  <tbody>");

            // With no records, one row spans all eight header columns so the table still shows its
            // structure.
            if (fileRecords == null || fileRecords.Count == 0)
            {
                sb.AppendLine("    <tr><td colspan=\"8\" style=\"text-align: center; color: #94a3b8; padding: 20px;\">Nenhuma atividade registrada neste dia.</td></tr>");
            }
            else
            {
                foreach (var record in fileRecords)
                {
                    // Only an ActivityGroup equal to "Documentando", compared ignoring case, gets
                    // the documenting badge. Any other value, including null or empty, is shown as
                    // modelling.
                    bool isDoc = string.Equals(record.ActivityGroup, "Documentando", StringComparison.OrdinalIgnoreCase);
                    string actBadgeClass = isDoc ? "act-doc" : "act-model";
                    string actBadgeLabel = isDoc ? "📄 Documentando" : "📐 Modelando";

                    // Vista ativa no momento (pode estar vazia)
                    string viewFormatted = string.IsNullOrWhiteSpace(record.ViewName) ? "—" : record.ViewName;

                    sb.AppendLine("    <tr>");
                    sb.AppendLine($"      <td><b>{record.FileName}</b><br><span style=\"color: #64748b; font-size: 9.5px;\">{record.DocType}</span></td>");
                    sb.AppendLine($"      <td><span class=\"badge-act {actBadgeClass}\">{actBadgeLabel}</span></td>");
                    // The view name stays on one line and long names are cut off with an ellipsis
                    // at 140px, so the row keeps its height.
                    sb.AppendLine($"      <td style=\"max-width: 140px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap;\">{viewFormatted}</td>");
                    sb.AppendLine($"      <td><span class=\"badge-ver\">{record.RevitVersion}</span></td>");
                    // The interval and the three duration columns use text already formatted by
                    // the record's Formatted* properties; nothing is computed here.
                    sb.AppendLine($"      <td><span class=\"time-pill\">{record.FormattedTimeInterval}</span></td>");
                    sb.AppendLine($"      <td style=\"text-align: right; color: #10b981; font-weight: 600;\">{record.FormattedDetailedActiveDuration}</td>");
                    sb.AppendLine($"      <td style=\"text-align: right; color: #d97706;\">{record.FormattedDetailedIdleDuration}</td>");
                    sb.AppendLine($"      <td style=\"text-align: right; font-weight: 700;\">{record.FormattedDetailedDuration}</td>");
                    sb.AppendLine("    </tr>");
                }
            }

            sb.AppendLine("  </tbody>");
            sb.AppendLine("</table>");

            // Assinaturas e controle de aprovação
            sb.AppendLine("<div class=\"signature-block\">");
            // The first signature line repeats userName. The second is a fixed approval line for
            // coordination.
            sb.AppendLine($"  <div class=\"sig-line\"><b>{userName}</b><br>Projetista / Responsável BIM</div>");
            sb.AppendLine("  <div class=\"sig-line\"><b>Coordenação / Gestão de Projeto</b><br>Aprovação de Horas e Produtividade</div>");
            sb.AppendLine("</div>");

            // Rodapé corporativo
            sb.AppendLine("<div class=\"footer\">");
            // The footer stamp uses the local clock at the time of generation, so it can differ
            // from dayDate when a past day is reported.
            sb.AppendLine($"  <div>Gerado automaticamente em {DateTime.Now:dd/MM/yyyy HH:mm:ss} pelo Plugin ALDADOR para Revit</div>");
            sb.AppendLine("  <div>ALDADOR • Todos os direitos reservados</div>");
            sb.AppendLine("</div>");

            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            return sb.ToString();
        }
    }
}
