/*
 * Runs the support and update services end to end against the backend that TestEnvironment starts.
 * Setup and checks go straight into the BackendState tables, under State.Sync whenever a row is
 * added, changed or removed. Each test that needs a session signs in a new confirmed user, so that
 * user's tickets and stored session belong to that test alone. The bug-report test uploads
 * attachments, files a ticket and then breaks the session in two ways. The ticket test changes
 * ticket statuses and reads the shared notification inbox. The update tests read plugin_versions,
 * then download, stage and apply the release zip into a temporary install folder.
 */
using System.Text.RegularExpressions;
using ALDADOR.Core;
using ALDADOR.Core.Services;
using ALDADOR.Stubs.Backend;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ALDADOR.Tests;

/// <summary>Support and update jobs: report a bug, ticket-status notifications, check for and install plugin updates.</summary>
public class SupportAndUpdateTests
{
    /// <summary>
    /// One client with no headers is enough to fetch uploaded attachments back by their public URL,
    /// which shows that the stored objects can be read without a session.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Read on each access rather than captured, so it always reaches the server that
    /// TestEnvironment created in its module initializer.
    /// </summary>
    private static BackendState State => TestEnvironment.Backend.State;
    /// <summary>
    /// The public storage URL of the 1.40 release zip on the backend. The update tests expect it
    /// both as the offered download URL and as the file the install is extracted from.
    /// </summary>
    private static readonly string ReleaseZipUrl = SupabaseConfig.Url + "/storage/v1/object/public/aldador-dist/releases/ALDADOR_1.40.zip";

    private static async Task<AuthUser> SignedInUserAsync()
    {
        // A unique address on each call keeps one test's users and tickets apart from another's.
        // confirmed: true lets the sign-in succeed at once, and that sign-in stores the session
        // the support calls and ExpireStoredSession later load.
        var user = State.CreateUser($"u{Guid.NewGuid():N}@teste.example", "segredo1", new JObject { ["full_name"] = "Rita Alves" }, confirmed: true);
        Assert.True((await SupabaseAuthService.SignInAsync(user.Email, "segredo1")).Success);
        return user;
    }

    private static List<JObject> TicketsOf(AuthUser user)
    {
        // Filters the shared table by user id inside the lock. The list holds the same row objects
        // as the table, so a caller that edits them, as the ticket test does under the lock,
        // changes the table itself.
        lock (State.Sync) return State.Table("support_tickets").Where(r => r["user_id"]?.ToString() == user.Id).ToList();
    }

    /// <summary>
    /// Name, host application and AldadorInfo.Version are fixed, so only the description and the
    /// attachment URLs differ between calls.
    /// </summary>
    private static Task<bool> FileTicketAsync(AuthUser user, string description, List<string> urls) =>
        SupportService.SubmitTicketAsync(user.Email, "Rita Alves", "Revit 2025", AldadorInfo.Version, description, urls);

    [Fact]
    public async Task ReportBug_UploadsPublicScreenshotsAndFilesTheTicket_AndIsRefusedWithoutAValidSession()
    {
        var user = await SignedInUserAsync();
        // A small byte array whose only role is to come back unchanged after the upload.
        byte[] jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
        // Revit stayed open past the token's hour: the session is renewed before the report is sent.
        TestEnvironment.ExpireStoredSession();
        var urls = new List<string> { await SupportService.UploadAttachmentAsync(jpeg, "print_1.jpg"), await SupportService.UploadAttachmentAsync(jpeg, "print_1.jpg") };
        // The pattern requires a prefix of 10 lowercase hex characters before the original file
        // name. Two uploads of print_1.jpg must therefore end at different URLs, which the next
        // assertion checks.
        Assert.All(urls, u => Assert.Matches("^" + Regex.Escape(SupabaseConfig.Url + "/storage/v1/object/public/aldador-dist/support/") + "[0-9a-f]{10}_print_1\\.jpg$", u));
        Assert.NotEqual(urls[0], urls[1]);
        // The second URL is fetched with a client that has no session, so the object is publicly
        // readable and its bytes match what was sent.
        Assert.Equal(jpeg, await Http.GetByteArrayAsync(urls[1]));

        Assert.True(await FileTicketAsync(user, "A janela fecha sozinha.", urls));
        // A single row shows that the uploads themselves filed nothing. The new ticket starts open
        // and not yet notified, records AldadorInfo.Version (expected to be 1.36), and keeps the
        // image URLs in upload order.
        var row = Assert.Single(TicketsOf(user));
        Assert.Equal((user.Email, "open", false, "1.36", "A janela fecha sozinha."),
            (row["user_email"]!.ToString(), row["status"]!.ToString(), (bool)row["user_notified"]!, row["plugin_version"]!.ToString(), row["description"]!.ToString()));
        Assert.Equal(urls, row["image_urls"]!.ToObject<List<string>>());

        // The server no longer takes a token the session still counts as valid: the upload throws with its answer.
        State.ExpireAccessToken(SessionStorageService.LoadSession()!.AccessToken);
        // The stored ExpiresAt still lies in the future, so the client keeps using the token and
        // the server's refusal comes out as a plain Exception with this Portuguese prefix.
        Assert.StartsWith("Falha ao enviar imagem para o Supabase: ", (await Assert.ThrowsAsync<Exception>(() => SupportService.UploadAttachmentAsync(jpeg, "print_1.jpg"))).Message);

        File.Delete(Path.Combine(TestEnvironment.AldadorDir, "session.dat"));
        // With session.dat deleted there is no session at all: the upload throws
        // InvalidOperationException with a sign-in message, filing returns false, and the user
        // still has only the one ticket.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => SupportService.UploadAttachmentAsync(jpeg, "print_1.jpg"));
        Assert.Equal("Entre na sua conta ALDADOR antes de enviar um anexo.", refused.Message);
        Assert.False(await FileTicketAsync(user, "Sem sessão.", new List<string>()));
        Assert.Single(TicketsOf(user));
    }

    [Fact]
    public async Task TicketUpdates_NotifyEachHandledTicketOnce_ResolvedOrInProgress_WithTheSupportNotes()
    {
        var user = await SignedInUserAsync();
        foreach (var description in new[] { "Erro A", "Erro B", "Erro C" })
            Assert.True(await FileTicketAsync(user, description, new List<string>()));
        // The support team handles the first two; the third stays open.
        lock (State.Sync)
        {
            var rows = TicketsOf(user);
            rows[0]["status"] = "resolved";
            rows[0]["admin_notes"] = "Corrigido na 1.40.";
            rows[1]["status"] = "in_progress";
        }

        // The check runs twice on purpose. Each handled ticket must be notified once, so the
        // second run must find user_notified already true and add nothing.
        await SupportService.CheckForTicketUpdatesAsync(user.Email);
        await SupportService.CheckForTicketUpdatesAsync(user.Email);

        // Filters by the support title because the notification inbox is a shared singleton. The
        // expected sequence puts the in-progress message before the resolved one, and only the
        // resolved message carries the admin notes.
        var messages = NotificationService.Instance.GetNotifications().Where(n => n.Title == "🔧 Suporte ALDADOR — Relato Atendido").Select(n => n.Message);
        Assert.Equal(new[]
        {
            "Nossa equipe já está trabalhando no problema que você reportou e na próxima versão estará atualizado!",
            "Seu relato foi analisado e a correção já foi concluída! A melhoria estará disponível na próxima versão do plugin. Mensagem do suporte: Corrigido na 1.40."
        }, messages);
        // Only the handled tickets are marked as notified; the open ticket stays false.
        Assert.Equal(new[] { true, true, false }, TicketsOf(user).Select(r => (bool)r["user_notified"]!));
    }

    [Fact]
    public async Task CheckForUpdates_OffersTheNewestActiveRelease_OnlyWhenNewerThanThisVersion()
    {
        var update = await UpdateService.Instance.CheckForUpdateAsync();
        // The seeded rows make 1.40 the offer. DisplayVersion adds the "V " prefix, and the
        // download URL is the release zip.
        Assert.Equal(("1.40", "V 1.40", ReleaseZipUrl), (update!.Version, update.DisplayVersion, update.DownloadUrl));
        // Every start checks again; the inbox keeps one card per version.
        NotificationService.Instance.AddUpdateAvailableNotification(update);
        NotificationService.Instance.AddUpdateAvailableNotification((await UpdateService.Instance.CheckForUpdateAsync())!);
        // Assert.Single with a predicate fails if the second add created another download_update
        // card; the card's payload is the zip URL.
        var card = Assert.Single(NotificationService.Instance.GetNotifications(), n => n.ActionType == "download_update");
        Assert.Equal(("🚀 Nova versão disponível: V 1.40", "download_update", ReleaseZipUrl), (card.Title, card.ActionType, card.ActionPayload));

        // Later rows: a withdrawn 1.50 and an active re-release of this very version; neither is offered.
        var later = new[]
        {
            new JObject { ["version"] = "1.50", ["download_url"] = ReleaseZipUrl, ["published_at"] = DateTime.UtcNow.AddMinutes(2).ToString("o"), ["is_active"] = false },
            new JObject { ["version"] = AldadorInfo.Version, ["download_url"] = ReleaseZipUrl, ["published_at"] = DateTime.UtcNow.AddMinutes(1).ToString("o"), ["is_active"] = true }
        };
        // Both rows carry a published_at in the future, which puts them ahead of every seeded row.
        // They are added under the lock and removed by reference in finally, so plugin_versions is
        // restored for other tests even when the assertion fails.
        lock (State.Sync) State.Table("plugin_versions").AddRange(later);
        try
        {
            // Null means there is nothing to offer. The check does not fall back to the older
            // 1.40: the newest active row is this version itself, and the newer 1.50 is inactive.
            Assert.Null(await UpdateService.Instance.CheckForUpdateAsync());
        }
        finally
        {
            lock (State.Sync) State.Table("plugin_versions").RemoveAll(r => later.Contains(r));
        }
    }

    [Fact]
    public async Task DownloadAndInstall_ExtractsTheBackendZip_ThenCopiesItOverTheInstallFolder_AndRefusesOtherHosts()
    {
        var updates = UpdateService.Instance;
        // The install folder sits under the temporary AppDataRoot. versao.txt starts at 1.36 so
        // the test can see when the update overwrites it.
        string install = Directory.CreateDirectory(Path.Combine(TestEnvironment.AppDataRoot, "Addins", "ALDADOR")).FullName;
        File.WriteAllText(Path.Combine(install, "versao.txt"), "1.36\n");
        updates.SaveInstallPath(install); // as the add-in's start does

        // A URL on another host is refused by message. A URL on the right host whose file does not
        // exist raises HttpRequestException. Neither attempt leaves a pending update.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAndPrepareAsync("https://outro-servidor.example/releases/ALDADOR_1.40.zip"));
        Assert.Equal("URL de download invalida.", refused.Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => updates.DownloadAndPrepareAsync(ReleaseZipUrl.Replace("1.40", "9.99")));
        Assert.False(updates.HasPendingUpdate());

        await updates.DownloadAndPrepareAsync(ReleaseZipUrl);
        // Preparing only stages the update: a pending update now exists, while the installed
        // versao.txt is still untouched.
        Assert.True(updates.HasPendingUpdate());
        Assert.Equal("1.36\n", File.ReadAllText(Path.Combine(install, "versao.txt")));

        // Applying copies the extracted files over the install folder, nested Recursos included,
        // and removes the pending_update staging folder under AldadorDir.
        updates.ApplyPendingUpdate();
        Assert.False(updates.HasPendingUpdate());
        Assert.False(Directory.Exists(Path.Combine(TestEnvironment.AldadorDir, "pending_update")));
        Assert.Equal(("1.40\n", "ALDADOR 1.40\n"), (File.ReadAllText(Path.Combine(install, "versao.txt")), File.ReadAllText(Path.Combine(install, "Recursos", "leiame.txt"))));
    }
}
