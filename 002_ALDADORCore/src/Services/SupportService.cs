/*
 * Sends support reports to a Supabase backend and turns handled reports into in-app notifications.
 * Attachments are uploaded first to get public URLs, and those URLs go into the ticket row that
 * SubmitTicketAsync inserts. CheckForTicketUpdatesAsync later fetches the user's tickets that have
 * left the open status but are not yet flagged. It raises one notification per ticket and flags
 * each one through MarkTicketNotifiedAsync. Every request takes its bearer token from the stored
 * session and goes through one shared static HttpClient.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace ALDADOR.Core.Services
{
    /// <summary>
    /// Row shape of support_tickets as read back by CheckForTicketUpdatesAsync. Properties absent
    /// from the JSON keep their initial values, so Status stays open and CreatedAt stays the time
    /// the object was built.
    /// </summary>
    public class SupportTicketModel
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("user_email")]
        public string UserEmail { get; set; } = string.Empty;

        [JsonProperty("user_name")]
        public string UserName { get; set; } = string.Empty;

        [JsonProperty("revit_version")]
        public string RevitVersion { get; set; } = string.Empty;

        [JsonProperty("plugin_version")]
        public string PluginVersion { get; set; } = string.Empty;

        [JsonProperty("description")]
        public string Description { get; set; } = string.Empty;

        [JsonProperty("image_urls")]
        public List<string> ImageUrls { get; set; } = new List<string>();

        [JsonProperty("status")]
        public string Status { get; set; } = "open";

        /// <summary>
        /// Null when the support team left no notes; the notification appends it only when it is
        /// non-blank.
        /// </summary>
        [JsonProperty("admin_notes")]
        public string AdminNotes { get; set; }

        [JsonProperty("user_notified")]
        public bool UserNotified { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public static class SupportService
    {
        private static readonly string SupabaseUrl = SupabaseConfig.Url;
        private const string SupabaseApiKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

        /// <summary>
        /// Shared by every call so connections are reused instead of opening a client per request.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        /// <summary>
        /// Uploads raw image bytes to the aldador-dist bucket and returns the public URL of the
        /// same object. It throws when no one is signed in and when the server rejects the upload,
        /// so callers must catch before passing URLs to SubmitTicketAsync.
        /// </summary>
        public static async Task<string> UploadAttachmentAsync(byte[] imageBytes, string fileName)
        {
            // The first 10 hex digits of a new GUID keep repeated names apart, e.g. shot.jpg is
            // stored as something like support/a1b2c3d4e5_shot.jpg.
            var uniqueFileName = Guid.NewGuid().ToString("N").Substring(0, 10) + "_" + fileName;
            var storagePath = $"support/{uniqueFileName}";
            var url = $"{SupabaseUrl}/storage/v1/object/aldador-dist/{storagePath}";

            var session = await SessionStorageService.LoadValidSessionAsync();
            if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
            {
                throw new InvalidOperationException("Entre na sua conta ALDADOR antes de enviar um anexo.");
            }

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("apikey", SupabaseApiKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            req.Content = new ByteArrayContent(imageBytes);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");

            var res = await _http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
            {
                var err = await res.Content.ReadAsStringAsync();
                throw new Exception($"Falha ao enviar imagem para o Supabase: {err}");
            }
            
            // The upload used the authenticated object route; the returned link points at the
            // public route for the same bucket and path.
            return $"{SupabaseUrl}/storage/v1/object/public/aldador-dist/{storagePath}";
        }

        /// <summary>
        /// Inserts one ticket row, and only the HTTP status decides the result. It returns false
        /// without sending when the session, token or user id is missing; network errors are not
        /// caught here.
        /// </summary>
        public static async Task<bool> SubmitTicketAsync(string userEmail, string userName, string revitVersion, string pluginVersion, string description, List<string> imageUrls)
        {
            var url = $"{SupabaseUrl}/rest/v1/support_tickets";
            var session = await SessionStorageService.LoadValidSessionAsync();
            if (session == null || string.IsNullOrWhiteSpace(session.AccessToken) || string.IsNullOrWhiteSpace(session.UserId))
            {
                return false;
            }

            // user_id comes from the session, not the parameters, and a new ticket always starts
            // open and unnotified, which is the state the update check filters on.
            var bodyObj = new
            {
                user_id = session.UserId,
                user_email = userEmail,
                user_name = userName,
                revit_version = revitVersion,
                plugin_version = pluginVersion,
                description = description,
                image_urls = imageUrls,
                status = "open",
                user_notified = false
            };

            var json = JsonConvert.SerializeObject(bodyObj);

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("apikey", SupabaseApiKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            req.Headers.Add("Prefer", "return=representation");
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var res = await _http.SendAsync(req);
            return res.IsSuccessStatusCode;
        }

        /// <summary>
        /// A blank email, missing session, failed request or any exception ends the check quietly,
        /// so it can run without internet.
        /// </summary>
        public static async Task CheckForTicketUpdatesAsync(string userEmail)
        {
            if (string.IsNullOrWhiteSpace(userEmail)) return;

            try
            {
                var session = await SessionStorageService.LoadValidSessionAsync();
                if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
                {
                    return;
                }

                // Matches this email, not yet flagged, and any status other than open; select=*
                // returns full rows so Id, Status and AdminNotes are filled.
                var url = $"{SupabaseUrl}/rest/v1/support_tickets?user_email=eq.{Uri.EscapeDataString(userEmail)}&user_notified=eq.false&status=neq.open&select=*";

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Add("apikey", SupabaseApiKey);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);

                var res = await _http.SendAsync(req);
                if (!res.IsSuccessStatusCode) return;

                var json = await res.Content.ReadAsStringAsync();
                var tickets = JsonConvert.DeserializeObject<List<SupportTicketModel>>(json);

                if (tickets != null && tickets.Count > 0)
                {
                    foreach (var ticket in tickets)
                    {
                        // Only the exact status resolved gets the finished-fix text; every other
                        // non-open status gets the in-progress text.
                        string statusMessage = ticket.Status == "resolved"
                           ? "Seu relato foi analisado e a correção já foi concluída! A melhoria estará disponível na próxima versão do plugin."
                           : "Nossa equipe já está trabalhando no problema que você reportou e na próxima versão estará atualizado!";

                        if (!string.IsNullOrWhiteSpace(ticket.AdminNotes))
                        {
                            statusMessage += " Mensagem do suporte: " + ticket.AdminNotes;
                        }

                        // The notification is added before the flag is written, so a ticket whose
                        // PATCH fails still matches the filter and is announced again on the next
                        // check.
                        NotificationService.Instance.AddNotification(new Models.NotificationItem
                        {
                            Title = "🔧 Suporte ALDADOR — Relato Atendido",
                            Message = statusMessage,
                            Category = Models.NotificationCategory.Announcement,
                            ActionText = "Entendido",
                            ActionType = "dismiss"
                        });

                        // Marcar o relato como notificado com sucesso
                        await MarkTicketNotifiedAsync(ticket.Id);
                    }
                }
            }
            catch
            {
                // Ignora silenciosamente sem internet
            }
        }

        /// <summary>
        /// Sets user_notified to true on the row with this id; a missing session, a failed response
        /// or an exception is ignored, as the PATCH status is never checked.
        /// </summary>
        private static async Task MarkTicketNotifiedAsync(long ticketId)
        {
            try
            {
                var session = await SessionStorageService.LoadValidSessionAsync();
                if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
                {
                    return;
                }

                var url = $"{SupabaseUrl}/rest/v1/support_tickets?id=eq.{ticketId}";
                var bodyObj = new { user_notified = true };
                var json = JsonConvert.SerializeObject(bodyObj);

                using var req = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                req.Headers.Add("apikey", SupabaseApiKey);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                
                await _http.SendAsync(req);
            }
            catch
            {
                // ignora erro silenciosamente
            }
        }
    }
}
