/*
 * Drives the family catalog services against the test backend's tables and storage bucket. Rows
 * are seeded or edited under State.Sync before the test checks what the services read or write
 * back. SignInAsync creates a confirmed user directly in backend state with a chosen plan and then
 * signs in, which stores the session the singleton services work from. Tests that switch users
 * sign in again or restore a saved session, then call InitializeForCurrentUser. Background effects
 * are polled with WaitUntil, and rows a test adds are removed in finally so other tests see only
 * the seeded families.
 */
using ALDADOR.Core.Models;
using ALDADOR.Core.Security;
using ALDADOR.Core.Services;
using ALDADOR.Stubs.Backend;
using AldaDor.AdmRfa.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ALDADOR.Tests;

/// <summary>Family catalog jobs: browse, details, download for insertion, purchase rule, usage, rating, favourites, purchases, new families.</summary>
public class FamilyCatalogTests
{
    private static BackendState State => TestEnvironment.Backend.State;
    private static FamilyDistributionService Catalog => FamilyDistributionService.Instance;
    private const string ProMessage = "Esta família é exclusiva do plano Pro. Assine o plano Pro ou compre esta família para baixá-la.";
    private const string AlreadyVoted = "Você já avaliou esta família anteriormente (limite de 1 avaliação por usuário).";

    /// <summary>Creates a confirmed user with the given plan and signs in, which stores the session.</summary>
    private static async Task<string> SignInAsync(string plan = "Free", string? expiresAt = null)
    {
        string email = $"f{Guid.NewGuid():N}@teste.example";
        // The user is created directly with confirmed: true, which skips the mailed link that the
        // account tests follow.
        var user = State.CreateUser(email, "segredo1", new JObject { ["full_name"] = "Ana Teste" }, confirmed: true);
        // State.Sync guards the shared tables, and every access to them in these tests takes it. A
        // null expiresAt leaves the plan with no end date.
        lock (State.Sync)
        {
            var profile = State.Table("profiles").Single(p => (string?)p["id"] == user.Id);
            profile["plan_type"] = plan;
            profile["plan_expires_at"] = expiresAt;
        }
        Assert.True((await SupabaseAuthService.SignInAsync(email, "segredo1")).Success);
        return user.Id;
    }

    /// <summary>
    /// This builds an active, free-tier row with every counter at zero. Callers pass a unique code
    /// so it never clashes with the seeded families.
    /// </summary>
    private static JObject NewFamily(string code, string category) => new()
    {
        ["id"] = Guid.NewGuid().ToString(), ["asset_code"] = code, ["name"] = "Família " + code, ["category"] = category, ["subcategory"] = "Teste",
        ["revit_version_min"] = 2023, ["file_size_bytes"] = 0, ["plan_tier"] = "free", ["downloads_count"] = 0, ["views_count"] = 0,
        ["unique_users_count"] = 0, ["rating_avg"] = 0, ["rating_count"] = 0, ["is_active"] = true, ["unit_price"] = 0, ["created_at"] = BackendState.Now()
    };

    private static JObject Asset(string code)
    {
        // A deep copy is taken under the lock, so assertions read a snapshot that later backend
        // writes cannot change.
        lock (State.Sync) return (JObject)State.Table("assets").Single(a => (string?)a["asset_code"] == code).DeepClone();
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // This polls every 25 ms, up to 200 times (about five seconds). It then asserts once more,
        // so a timeout fails on the condition's final value.
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    private static string[] Codes(List<BimFamily> families) => families.Select(f => f.AssetCode).ToArray();

    [Fact]
    public async Task Browse_PagesBy20_SearchesNameCategoryAndSubcategory_FiltersByCategory()
    {
        // A unique category name keeps the 21 added rows apart from everything else in the table.
        string category = "Paginação " + Guid.NewGuid().ToString("N").Substring(0, 6);
        var rows = Enumerable.Range(0, 21).Select(i => NewFamily($"PAG-{category}-{i}", category)).ToList();
        lock (State.Sync) State.Table("assets").AddRange(rows);
        try
        {
            // With 21 rows at 20 per page, the pages hold 20 and 1. The union has 21 distinct
            // codes, so paging neither repeats nor skips a row.
            var first = await Catalog.GetCatalogAsync(category, null, 20, 0);
            var last = await Catalog.GetCatalogAsync(category, null, 20, 20);
            Assert.Equal((20, 1), (first.Count, last.Count));
            Assert.Equal(21, Codes(first).Concat(Codes(last)).Distinct().Count());

            var categories = await Catalog.GetDistinctCategoriesAsync();
            // Categories come back as (category, subcategory) pairs. The new category appears once
            // even though it has 21 rows.
            Assert.Single(categories, c => c.category == category);
            Assert.Contains(("Mobiliário", "Cadeiras"), categories);
        }
        finally
        {
            // This removes exactly the rows added above, leaving the seeded ones.
            lock (State.Sync) State.Table("assets").RemoveAll(rows.Contains);
        }

        // Each query finds one seeded family through a different field. The uppercase MOBILI,
        // which still finds both furniture families, shows that search ignores case.
        Assert.Equal(new[] { "FAM-CADEIRA-003" }, Codes(await Catalog.GetCatalogAsync(searchQuery: "cadeira", limit: 20)));
        Assert.Equal(new[] { "FAM-PORTA-001" }, Codes(await Catalog.GetCatalogAsync(searchQuery: "pivotantes", limit: 20)));
        Assert.Equal(new[] { "FAM-JANELA-002" }, Codes(await Catalog.GetCatalogAsync(searchQuery: "de correr", limit: 20)));
        Assert.Equal(new[] { "FAM-MESA-004", "FAM-CADEIRA-003" }, Codes(await Catalog.GetCatalogAsync(searchQuery: "MOBILI", limit: 20)));
        Assert.Equal(new[] { "FAM-MESA-004", "FAM-CADEIRA-003" }, Codes(await Catalog.GetCatalogAsync("Mobiliário", limit: 20)));
        // Todas applies no category filter, so every seeded family comes back, fewer than a page.
        var all = await Catalog.GetCatalogAsync("Todas", limit: 20);
        Assert.True(all.Count is >= 4 and < 20);
        var chair = all.Single(f => f.AssetCode == "FAM-CADEIRA-003");
        // The seeded chair is Pro-only and has a price; the purchase-rule test depends on this.
        Assert.Equal((true, 19.90m, 2024), (chair.IsProOnly, chair.UnitPrice, chair.RevitVersionMin));
    }

    [Fact]
    public async Task ViewDetails_CountsAView()
    {
        long before = Asset("FAM-JANELA-002").Value<long>("views_count");
        await FamilyUsageService.Instance.RecordAssetViewAsync("FAM-JANELA-002");
        // Recording the view raises views_count on the server by exactly one.
        Assert.Equal(before + 1, Asset("FAM-JANELA-002").Value<long>("views_count"));
    }

    [Fact]
    public async Task DownloadForInsertion_RefreshesAnExpiredToken_RecordsTheDistribution_AndBuildsTheIdentity()
    {
        string userId = await SignInAsync();
        var stale = SessionStorageService.LoadSession()!;
        // Only the server-side token is expired, so RequestDistributionAsync must refresh it. The
        // changed token in the saved session below proves that it did.
        State.ExpireAccessToken(stale.AccessToken);

        var dist = (await Catalog.RequestDistributionAsync("FAM-PORTA-001", 2025, "1.0.0"))!;
        Assert.True(dist.Success, dist.ErrorMessage);
        Assert.NotEqual(stale.AccessToken, SessionStorageService.LoadSession()!.AccessToken);
        // Version 1.1.0 is handed out. Its master URL is the bucket name followed by the object
        // key, as the bucket lookup below shows.
        Assert.Equal(("FAM-PORTA-001", "1.1.0", "families/FAM-PORTA-001/porta-pivotante-1.1.0.rfa", "free"),
            (dist.AssetCode, dist.AssetVersion, dist.MasterFileUrl, dist.PlanTier));
        lock (State.Sync)
            Assert.Equal(userId, (string?)State.Table("family_distributions").Single(d => (string?)d["id"] == dist.DistributionId)["user_id"]);

        // The downloaded file must match the stored object byte for byte and hash to the
        // fingerprint the distribution reported.
        string file = await Catalog.DownloadMasterFileAsync(dist.MasterFileUrl, dist.DistributionId, "Porta Pivotante Madeira");
        Assert.Equal(State.Bucket("families")["FAM-PORTA-001/porta-pivotante-1.1.0.rfa"].Data, File.ReadAllBytes(file));
        Assert.Equal(dist.MasterFingerprint, ForensicSignatureVerifier.ComputeFileSha256(file));

        var identity = new AssetIdentity
        {
            AssetCode = dist.AssetCode, AssetVersion = dist.AssetVersion, DistributionId = dist.DistributionId, IssuedAtUtc = dist.IssuedAt,
            MasterFingerprint = dist.MasterFingerprint, Signature = dist.Signature,
            DerivedHash = ForensicSignatureVerifier.ComputeDerivedHash(dist.AssetCode, dist.DistributionId)
        };
        // The derived hash of code and distribution id must equal the marker the server returned.
        Assert.Equal(dist.DistributionMarker, identity.DerivedHash);
        Assert.True(VelletroAssetIdentityContract.ValidateDistributionMarker(identity.DerivedHash, "FAM-PORTA-001", dist.DistributionId));
        // The server's signature over this identity checks out against the catalog API's public
        // key.
        Assert.True(ForensicSignatureVerifier.VerifyIdentity(identity, FamilyCatalogApi.PublicKeyPem));

        // Confirming an event works for a known distribution but fails for an unknown id.
        Assert.True(await Catalog.ConfirmEventAsync(dist.DistributionId, "placed", new { revit_version = 2025 }));
        Assert.False(await Catalog.ConfirmEventAsync("01UNKNOWN", "placed"));
    }

    [Fact]
    public async Task PurchaseRule_RefusesProToFreeAndExpiredPlans_GrantsToProAndToTheBuyer()
    {
        const string Code = "FAM-CADEIRA-003", Master = "families/FAM-CADEIRA-003/cadeira-eames-1.0.0.rfa";

        // Free, and Pro expired: the RPC refuses, the asset_versions(*) fallback finds nothing, storage refuses.
        foreach (var (plan, expires) in new[] { ("Free", (string?)null), ("Pro", DateTime.UtcNow.AddDays(-1).ToString("o")) })
        {
            await SignInAsync(plan, expires);
            var refused = (await Catalog.RequestDistributionAsync(Code))!;
            Assert.Equal((false, ProMessage), (refused.Success, refused.ErrorMessage));
            // A direct download of the master is also refused with an HTTP error, here under a
            // made-up distribution id.
            await Assert.ThrowsAsync<HttpRequestException>(() => Catalog.DownloadMasterFileAsync(Master, "01REFUSED"));
        }

        // Pro in force, and a Free user who bought this family.
        await SignInAsync("Pro", DateTime.UtcNow.AddDays(30).ToString("o"));
        var pro = (await Catalog.RequestDistributionAsync(Code))!;
        // An unexpired Pro plan gets the pro tier and the same master path.
        Assert.Equal((true, "pro", Master), (pro.Success, pro.PlanTier, pro.MasterFileUrl));
        Assert.True(File.Exists(await Catalog.DownloadMasterFileAsync(pro.MasterFileUrl, pro.DistributionId)));

        string buyer = await SignInAsync();
        // A purchase row alone unlocks this family for a Free user. The purchase covers only its
        // own family, so FAM-MESA-004 is still refused.
        lock (State.Sync) State.Table("purchases").Add(new JObject { ["id"] = Guid.NewGuid().ToString(), ["user_id"] = buyer, ["asset_code"] = Code });
        var bought = (await Catalog.RequestDistributionAsync(Code))!;
        Assert.True(bought.Success, bought.ErrorMessage);
        Assert.True(File.Exists(await Catalog.DownloadMasterFileAsync(bought.MasterFileUrl, bought.DistributionId)));
        Assert.False((await Catalog.RequestDistributionAsync("FAM-MESA-004"))!.Success);
    }

    [Fact]
    public async Task RecordUsage_MarksTheFamilyLocally_AndCountsDownloadsAndNewUsers()
    {
        const string Code = "FAM-MESA-004";
        await SignInAsync();
        var usage = FamilyUsageService.Instance;
        // The local used-families cache is cleared so this user's first mark counts as a new user.
        usage.ResetLocalCache();
        var before = Asset(Code);
        long downloads = before.Value<long>("downloads_count"), users = before.Value<long>("unique_users_count");

        // MarkFamilyAsUsed reports in the background, hence WaitUntil. Each call adds a download,
        // but only the first adds a unique user.
        usage.MarkFamilyAsUsed(Code);
        await WaitUntil(() => Asset(Code).Value<long>("downloads_count") == downloads + 1);
        usage.MarkFamilyAsUsed(Code);
        await WaitUntil(() => Asset(Code).Value<long>("downloads_count") == downloads + 2);
        Assert.Equal(users + 1, Asset(Code).Value<long>("unique_users_count"));
        // A new instance reads used_assets.json, so the mark persists on this machine.
        Assert.True(new FamilyUsageService().IsFamilyUsed(Code));
        Assert.Contains(Code, File.ReadAllText(Path.Combine(TestEnvironment.AldadorDir, "used_assets.json")));
    }

    [Fact]
    public async Task Rating_OnlyAfterUse_OneVotePerUser_RecomputesTheAverage()
    {
        const string Code = "FAM-CADEIRA-003";
        await SignInAsync();
        var usage = FamilyUsageService.Instance;
        usage.ResetLocalCache();
        var before = Asset(Code);
        // This is the expected average after one more vote of 3, rounded to two places. For
        // example, an average of 4.5 over 2 votes gives (9 + 3) / 3 = 4.0.
        double avg = Math.Round((before.Value<double>("rating_avg") * before.Value<long>("rating_count") + 3) / (before.Value<long>("rating_count") + 1), 2);
        int count = before.Value<int>("rating_count") + 1;

        // Rating is refused until the family has been marked as used locally.
        Assert.Equal("Você precisa inserir esta família no projeto antes de avaliá-la.", (await usage.SubmitRatingAsync(Code, 3)).Message);
        usage.MarkFamilyAsUsed(Code);
        var vote = await usage.SubmitRatingAsync(Code, 3);
        Assert.Equal((true, avg, count), (vote.Success, vote.RatingAvg, vote.RatingCount));
        Assert.Equal((avg, (long)count), (Asset(Code).Value<double>("rating_avg"), Asset(Code).Value<long>("rating_count")));
        // After voting, the user's own rating is known locally.
        Assert.Equal(3, usage.GetUserRating(Code));

        // With the local record gone (another machine), the server still holds the one vote.
        usage.ResetLocalCache();
        usage.MarkFamilyAsUsed(Code);
        var again = await usage.SubmitRatingAsync(Code, 1);
        // The reply to the refused vote still carries the current average and count, which the
        // refused 1 did not change.
        Assert.Equal((false, avg, count, AlreadyVoted), (again.Success, again.RatingAvg, again.RatingCount, again.Message));
    }

    [Fact]
    public async Task Favourites_ArePerUser_ReloadedWhenTheUserChanges_AndAnnounced()
    {
        var favorites = FavoritesService.Instance;
        string userId = await SignInAsync();
        var session = SessionStorageService.LoadSession()!;
        // This loads the favourites of the user whose session is stored.
        favorites.InitializeForCurrentUser();
        int families = 0, materials = 0;
        EventHandler onFamilies = (_, _) => families++, onMaterials = (_, _) => materials++;
        favorites.FavoritesChanged += onFamilies;
        favorites.MaterialFavoritesChanged += onMaterials;
        try
        {
            Assert.True(await favorites.ToggleFavoriteAsync("FAM-PORTA-001"));
            Assert.True(await favorites.ToggleFavoriteAsync("FAM-MESA-004"));
            Assert.False(await favorites.ToggleFavoriteAsync("FAM-MESA-004"));
            Assert.True(await favorites.ToggleMaterialFavoriteAsync("tex-42"));
            // IsFavorite ignores the case of the asset code. Toggling MESA twice leaves it off.
            Assert.True(favorites.IsFavorite("fam-porta-001") && !favorites.IsFavorite("FAM-MESA-004") && favorites.IsMaterialFavorite("tex-42"));

            await SignInAsync();
            favorites.InitializeForCurrentUser();
            // After signing in as a new user and initialising again, the favourites set is empty.
            Assert.False(favorites.IsFavorite("FAM-PORTA-001") || favorites.IsMaterialFavorite("tex-42"));

            SessionStorageService.SaveSession(session);
            favorites.InitializeForCurrentUser();
            // Restoring the first user's session reloads that user's favourites from their own
            // favorites file.
            Assert.True(favorites.IsFavorite("FAM-PORTA-001") && favorites.IsMaterialFavorite("tex-42"));
            // Families see three toggles plus the two re-initialisations, making 5. Materials see
            // one toggle plus the same two, making 3.
            Assert.Equal((5, 3), (families, materials));
            Assert.True(File.Exists(Path.Combine(TestEnvironment.AldadorDir, $"favorites_{userId}.json")));
        }
        finally
        {
            favorites.FavoritesChanged -= onFamilies;
            favorites.MaterialFavoritesChanged -= onMaterials;
        }
    }

    [Fact]
    public async Task Purchases_ReadFromTheBackend_CachedPerUser()
    {
        var purchases = PurchasesService.Instance;
        string buyer = await SignInAsync();
        var session = SessionStorageService.LoadSession()!;
        // The purchase is added straight to the backend, so the service learns of it only through
        // SyncWithCloudAsync.
        lock (State.Sync) State.Table("purchases").Add(new JObject { ["id"] = Guid.NewGuid().ToString(), ["user_id"] = buyer, ["asset_code"] = "FAM-MESA-004" });
        int changes = 0;
        EventHandler onChange = (_, _) => changes++;
        purchases.PurchasesChanged += onChange;
        try
        {
            purchases.InitializeForCurrentUser();
            await purchases.SyncWithCloudAsync();
            Assert.True(purchases.IsPurchased("FAM-MESA-004") && !purchases.IsPurchased("FAM-CADEIRA-003"));
            // This is only a lower bound, because initialising and syncing may each raise
            // PurchasesChanged.
            Assert.True(changes >= 2);

            await SignInAsync();
            purchases.InitializeForCurrentUser();
            await purchases.SyncWithCloudAsync();
            Assert.False(purchases.IsPurchased("FAM-MESA-004"));

            // Back to the buyer: the cached set answers before any sync.
            SessionStorageService.SaveSession(session);
            purchases.InitializeForCurrentUser();
            Assert.True(purchases.IsPurchased("FAM-MESA-004"));
        }
        finally
        {
            purchases.PurchasesChanged -= onChange;
        }
    }

    [Fact]
    public async Task CatalogWatcher_NotifiesAFamilyItHadNotSeen_AndRaisesCatalogChanged()
    {
        await SignInAsync();
        // The catalog is fetched before the watcher starts. The quiet second below shows that
        // these families raise nothing.
        await Catalog.GetCatalogAsync(limit: 20);
        // RunContinuationsAsynchronously keeps the test's continuation from running inside the
        // watcher's event callback.
        var changed = new TaskCompletionSource<List<BimFamily>>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<List<BimFamily>> onChange = (_, families) => changed.TrySetResult(families);
        var watcher = FamilyCatalogWatcherService.Instance;
        watcher.CatalogChanged += onChange;
        // A 100 ms poll keeps the test short. The interval is static, so finally puts back five
        // minutes.
        FamilyCatalogWatcherService.PollInterval = TimeSpan.FromMilliseconds(100);
        watcher.Start();
        var row = NewFamily("FAM-NOVA-" + Guid.NewGuid().ToString("N").Substring(0, 8), "Portas");
        try
        {
            // About ten polls with nothing new must not raise CatalogChanged.
            await Task.Delay(1000);
            Assert.False(changed.Task.IsCompleted);
            lock (State.Sync) State.Table("assets").Add(row);

            // The test waits up to ten seconds for the watcher to notice the added row.
            var families = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains(families, f => f.AssetCode == (string?)row["asset_code"]);
            // The watcher also posts a Families notification whose payload is the new asset code.
            var note = NotificationService.Instance.GetNotifications().Single(n => n.ActionPayload == (string?)row["asset_code"]);
            Assert.Equal((NotificationCategory.Families, "open_tab_families"), (note.Category, note.ActionType));
        }
        finally
        {
            watcher.CatalogChanged -= onChange;
            FamilyCatalogWatcherService.PollInterval = TimeSpan.FromMinutes(5);
            lock (State.Sync) State.Table("assets").Remove(row);
        }
    }
}
