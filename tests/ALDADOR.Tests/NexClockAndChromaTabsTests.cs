/*
 * Exercises the NexClock time tracker, its day report and the ChromaTabs colour settings against
 * the in-process backend stub. Each test signs in a fresh user, so account metadata, per-user
 * local files and cloud copies never mix between tests. Cloud pushes run in the background, so
 * tests poll the account's metadata through EventuallyAsync. PushedAsync ties each wait to the
 * UpdatedAt stamp of the change just made. The day report test swaps process-wide environment
 * variables and the current culture and restores them in a finally block.
 */
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;
using ALDADOR.Stubs.Backend;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ALDADOR.Tests;

/// <summary>Tools jobs: NexClock time tracking and its day report, ChromaTabs colour configuration.</summary>
public class NexClockAndChromaTabsTests
{
    /// <summary>
    /// Shared stub state; user metadata is read and written under its Sync lock because the
    /// services' background pushes change it concurrently.
    /// </summary>
    private static BackendState State => TestEnvironment.Backend.State;

    private static async Task<AuthUser> SignedInUserAsync(JObject metadata)
    {
        // A unique address per call keeps tests from sharing an account, and the account is
        // created already confirmed so the sign-in below can succeed.
        var user = State.CreateUser($"u{Guid.NewGuid():N}@teste.example", "segredo1", metadata, confirmed: true);
        Assert.True((await SupabaseAuthService.SignInAsync(user.Email, "segredo1")).Success);
        return user;
    }

    private static async Task<bool> EventuallyAsync(Func<bool> condition)
    {
        // Polls up to 200 times at 25 ms each, about five seconds, then checks once more so a
        // condition that turns true during the last wait is still reported.
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        return condition();
    }

    private static JToken? Metadata(AuthUser user, string key)
    {
        // Clones under the lock so the caller holds a snapshot that later backend writes can't
        // change; a missing key gives null.
        lock (State.Sync) return user.UserMetadata[key]?.DeepClone();
    }

    /// <summary>Makes a NexClock change and waits until the summary it pushed is on the account.</summary>
    private static async Task<JObject> PushedAsync(AuthUser user, Action change)
    {
        change();
        // Read right after the change, so the wait below accepts only the summary stamped by this
        // change and not one left from an earlier push.
        var stamp = NexClockService.Instance.CurrentConfig.UpdatedAt;
        JObject? summary = null;
        // The summary is stored on the account as a JSON string, not an object, so it is parsed
        // before its updated_at is compared.
        Assert.True(await EventuallyAsync(() => Metadata(user, "nexclock_summary") is JValue { Type: JTokenType.String } v
            && (summary = JObject.Parse(v.ToString())).Value<DateTime>("updated_at") == stamp));
        return summary!;
    }

    [Fact]
    public async Task NexClock_EnablePauseLiveTimeAndWorkSessions_PerUserFile_AndCloudSummary()
    {
        // The same account already pushed a larger total from another computer: it is adopted at start.
        var user = await SignedInUserAsync(new JObject { ["nexclock_summary"] = "{\"is_enabled\":true,\"total_active_seconds\":3600,\"total_idle_seconds\":600,\"updated_at\":\"2025-01-01T00:00:00Z\"}" });
        var clock = NexClockService.Instance;
        // The seeded summary is larger than the fresh local state, so after the start the clock is
        // expected to show 3600 active, 600 idle and enabled.
        clock.InitializeForCurrentUser();
        Assert.True(await EventuallyAsync(() => (clock.CurrentConfig.TotalActiveSeconds, clock.CurrentConfig.TotalIdleSeconds, clock.CurrentConfig.IsEnabled) == (3600, 600, true)));

        clock.SetPaused(true);
        Assert.True(clock.CurrentConfig.IsPaused);
        var summary = await PushedAsync(user, () => clock.SetEnabled(false));
        // Disabling also clears the pause, and the pushed totals stay at 3600 and 600.
        Assert.False(clock.CurrentConfig.IsPaused);
        Assert.Equal((false, 3600L, 600L), (summary.Value<bool>("is_enabled"), summary.Value<long>("total_active_seconds"), summary.Value<long>("total_idle_seconds")));
        await PushedAsync(user, () => clock.SetEnabled(true));

        // What the tracker does: a file period is recorded at zero, the ticks add live time, the work session is saved.
        var work = new NexClockWorkSession { RevitVersion = "Revit 2025", IsActiveSession = true, FileRecords = { new NexClockFileRecord { FileName = "Casa.rvt" } } };
        var period = new NexClockSession { RevitVersion = "Revit 2025", FileName = "Casa.rvt" };
        await PushedAsync(user, () => clock.RecordSession(period));
        await PushedAsync(user, () => clock.SaveOrUpdateWorkSession(work));
        // The three ticks add 120 active and 30 idle. The lower-case label still lands in the same
        // version stats, and the zero tick adds nothing. Totals become 3600+120=3720 and
        // 600+30=630.
        clock.AccumulateLiveTime("Revit 2025", true, 120);
        clock.AccumulateLiveTime("revit 2025", false, 30);
        clock.AccumulateLiveTime("Revit 2025", true, 0);
        // The same work session object is saved again with its counts, so its entry is updated
        // rather than added, as the id list below shows.
        work.ActiveSeconds = 120;
        work.IdleSeconds = 30;
        summary = await PushedAsync(user, () => clock.SaveOrUpdateWorkSession(work));
        Assert.Equal((3720L, 630L), (summary.Value<long>("total_active_seconds"), summary.Value<long>("total_idle_seconds")));
        var stats = clock.CurrentConfig.VersionStats["Revit 2025"];
        Assert.Equal((120L, 30L, 1), (stats.ActiveSeconds, stats.IdleSeconds, stats.TotalSessionsCount));

        // Clearing today keeps yesterday's session and every total.
        var yesterday = new NexClockWorkSession { StartTime = DateTime.UtcNow.AddDays(-1), ActiveSeconds = 50 };
        await PushedAsync(user, () => clock.SaveOrUpdateWorkSession(yesterday));
        // Yesterday's session comes first although it was saved last, so the list is expected in
        // start-time order.
        Assert.Equal(new[] { yesterday.Id, work.Id }, clock.CurrentConfig.WorkSessions.Select(w => w.Id));
        summary = await PushedAsync(user, () => clock.DeleteWorkSessionsForDate(DateTime.Today));
        Assert.Equal(new[] { yesterday.Id }, clock.CurrentConfig.WorkSessions.Select(w => w.Id));
        Assert.Equal(3720L, summary.Value<long>("total_active_seconds"));

        // The per-user file must carry the same totals, only yesterday's work session and the one
        // recorded file period.
        var file = JObject.Parse(File.ReadAllText(Path.Combine(TestEnvironment.AldadorDir, $"nexclock_{user.Id}.json")));
        Assert.Equal((3720L, 630L, yesterday.Id, period.Id), (file.Value<long>("total_active_seconds"), file.Value<long>("total_idle_seconds"), (string?)file["work_sessions"]!.Single()["id"], (string?)file["sessions"]!.Single()["id"]));

        // A smaller cloud total is not adopted.
        lock (State.Sync) user.UserMetadata["nexclock_summary"] = "{\"is_enabled\":false,\"total_active_seconds\":10,\"total_idle_seconds\":0}";
        await clock.SyncWithCloudAsync();
        Assert.Equal((3720L, true), (clock.CurrentConfig.TotalActiveSeconds, clock.CurrentConfig.IsEnabled));

        // A start that finds the file locked for a moment reads it again once it is free, and saves nothing over it meanwhile.
        string filePath = Path.Combine(TestEnvironment.AldadorDir, $"nexclock_{user.Id}.json");
        NexClockService reopened;
        // FileShare.None blocks every other open of the file while the new instance starts and is
        // paused.
        using (new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            reopened = new NexClockService();
            reopened.SetPaused(true);
        }
        // Checked after the lock is released: the new instance has the real totals, and the file
        // still holds 3720 rather than a default config.
        Assert.Equal((3720L, 630L), (reopened.CurrentConfig.TotalActiveSeconds, reopened.CurrentConfig.TotalIdleSeconds));
        Assert.Equal(3720L, JObject.Parse(File.ReadAllText(filePath)).Value<long>("total_active_seconds"));
    }

    [Fact]
    public void DayReport_WritesTheDaysHtmlWithItsFilesAndTotals_FallingBackFromTheAbsentPdfPrinter()
    {
        // The report is expected under XDG_DESKTOP_DIR, pointed at a desktop folder inside the
        // test's app data root.
        string desktop = Directory.CreateDirectory(Path.Combine(TestEnvironment.AppDataRoot, "Desktop")).FullName;
        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        Environment.SetEnvironmentVariable("PATH", ""); // no program here to open the report with
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("pt-BR"); // a decimal comma
        try
        {
            // Two sessions give 1800+1200=3000 s active (50m) and 300+600=900 s idle (15m), 3900 s
            // in all (1h 05m). Per file, 1800+300 is 35m and 1200+600 is 30m. 3000/3900 rounds to
            // 76.9% and 900/3900 to 23.1%.
            var day = new DateTime(2025, 3, 14);
            var sessions = new List<NexClockWorkSession>
            {
                new() { AutodeskUser = "rita.adsk", ActiveSeconds = 1800, IdleSeconds = 300,
                    FileRecords = { new() { FileName = "Casa.rvt", ViewName = "Planta Térreo", RevitVersion = "Revit 2025", ActiveSeconds = 1800, IdleSeconds = 300 } } },
                new() { ActiveSeconds = 1200, IdleSeconds = 600,
                    FileRecords = { new() { FileName = "Loja.rvt", ActivityGroup = "Documentando", ActiveSeconds = 1200, IdleSeconds = 600 } } }
            };
            // The test expects the HTML file's path back, since no PDF printer is available.
            string report = NexClockReportService.Instance.GenerateAndOpenDayReportPdf(day, sessions, "Rita Alves", "rita@teste.example");

            Assert.Equal(Path.Combine(desktop, "Relatorios_ALDADOR", "Relatorio_NexClock_2025-03-14.html"), report);
            string html = File.ReadAllText(report);
            // Under pt-BR, F1 gives the percentages in the text a decimal comma, while the CSS
            // widths are expected with a dot, so both forms are checked.
            foreach (var part in new[] { $"DATA: {day:dd/MM/yyyy}", ">Rita Alves<", ">rita@teste.example<", ">rita.adsk<", "Arquivos Trabalhados</div><div class=\"meta-val\">2<",
                         "<b>Casa.rvt</b>", "Planta Térreo", "<b>Loja.rvt</b>", "📄 Documentando", ">35m 00s<", ">30m 00s<",
                         ">1h 05m 00s<", $"Produtivo: 50m 00s ({76.9:F1}%)", $"Standby: 15m 00s ({23.1:F1}%)", "width: 76.9%;", "width: 23.1%;" })
                Assert.Contains(part, html);

            // An empty day gives no report (the page then says there is not enough to report).
            Assert.Equal(string.Empty, NexClockReportService.Instance.GenerateAndOpenDayReportPdf(day.AddDays(1), new List<NexClockWorkSession>()));
            Assert.False(File.Exists(report.Replace("14.html", "15.html")));
        }
        finally
        {
            // Restores the process-wide settings so later tests don't see the empty PATH, the
            // desktop override or pt-BR.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task ChromaTabs_PullsANotOlderCloudCopyAtStart_SavesPerUser_AndPushesAfterRefreshingAnExpiredToken()
    {
        // Saved here yesterday, then an hour ago on another computer: the cloud copy wins at start.
        var cloud = new ChromaTabsConfig { ColorSeed = 2024, IsAdvancedActive = true, UpdatedAt = DateTime.UtcNow.AddHours(-1) };
        var user = await SignedInUserAsync(new JObject { ["chromatabs_config"] = JObject.FromObject(cloud) });
        string localFile = Path.Combine(TestEnvironment.AldadorDir, $"chromatabs_{user.Id}.json");
        File.WriteAllText(localFile, JsonConvert.SerializeObject(new ChromaTabsConfig { ColorSeed = 7, UpdatedAt = DateTime.UtcNow.AddDays(-1) }));
        var chroma = ChromaTabsService.Instance;
        chroma.InitializeForCurrentUser();
        Assert.True(await EventuallyAsync(() => chroma.CurrentConfig.ColorSeed == 2024));

        var config = new ChromaTabsConfig
        {
            IsStandardActive = true, StandardStyleMode = "Strip", StripThickness = 6, ColorSeed = 777,
            CategoryColors = { ["Plantas"] = "#112233" },
            AdvancedRules = { new ChromaTabsRule { FilterText = "DEMOLIR", ColorHex = "#FF0000", StyleMode = "Strip", StripThickness = 3, IsEnabled = false } }
        };
        // The stored session's token is expired in the stub before the save, so the push has to
        // refresh it; storage must then hold a different token.
        string expired = SessionStorageService.LoadSession()!.AccessToken;
        State.ExpireAccessToken(expired);
        await chroma.SaveAndSyncConfigAsync(config);

        Assert.NotEqual(expired, SessionStorageService.LoadSession()!.AccessToken);
        var pushed = Assert.IsType<JObject>(Metadata(user, "chromatabs_config"));
        var expected = JObject.FromObject(config);
        Assert.Equal(("Strip", "DEMOLIR"), (pushed.Value<string>("standard_style_mode"), pushed["advanced_rules"]![0]!.Value<string>("filter_text")));
        // updated_at is left out of the comparison; every other field, including the disabled rule
        // and the category colour, must match the pushed copy exactly.
        expected.Remove("updated_at");
        pushed.Remove("updated_at");
        Assert.True(JToken.DeepEquals(expected, pushed), pushed.ToString());
        // The per-user local file holds the saved config as well.
        Assert.Equal(777, JsonConvert.DeserializeObject<ChromaTabsConfig>(File.ReadAllText(localFile))!.ColorSeed);

        // An older cloud copy (here in its string form) is not adopted.
        lock (State.Sync) user.UserMetadata["chromatabs_config"] = JsonConvert.SerializeObject(new ChromaTabsConfig { ColorSeed = 1, UpdatedAt = DateTime.UtcNow.AddDays(-2) });
        await chroma.SyncWithCloudAsync();
        // Same instance: the two-day-old cloud copy left the current config untouched.
        Assert.Same(config, chroma.CurrentConfig);

        // The next start reads this user's rules back; a new computer takes the account's copy, however old.
        Assert.Equal("DEMOLIR", new ChromaTabsService().CurrentConfig.AdvancedRules.Single().FilterText);
        File.Delete(localFile);
        // With the local file gone, the account's copy is taken even though it is two days old.
        var fresh = new ChromaTabsService();
        Assert.True(await EventuallyAsync(() => fresh.CurrentConfig.ColorSeed == 1));
    }
}
