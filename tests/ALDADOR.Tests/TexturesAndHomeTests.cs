/*
 * Exercises the texture, texture-usage, favourites, productivity-tip and featured-card services
 * against the backend's seeded tables. Rows are read as detached copies under State.Sync, and rows
 * are added or removed to set up each case. Four seeded texture ids are fixed constants. Tests
 * that change counters or ratings use fresh rows from NewTexture, so the values the browsing and
 * download tests read stay stable. Background usage calls are waited for by polling the row.
 * Failures are produced by removing a table or an RPC, expiring tokens, or serving a truncated
 * HTTP response from a local listener; table and RPC removals are put back in finally.
 */
using ALDADOR.Core.Models;
using ALDADOR.Core.Services;
using ALDADOR.Stubs.Backend;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ALDADOR.Tests;

/// <summary>Texture jobs (browse, download the maps, usage, rating, favourites) and the home tip and featured tool card.</summary>
public class TexturesAndHomeTests
{
    /// <summary>
    /// Ids of seeded textures rows. OldBrick is seeded but never returned by GetTexturesAsync, and
    /// Marble carries its own metadata file.
    /// </summary>
    private const string Oak = "3b0f6c1e-5d1a-4c0e-9a61-0a1d2c3e4f01", Concrete = "3b0f6c1e-5d1a-4c0e-9a61-0a1d2c3e4f02",
        Marble = "3b0f6c1e-5d1a-4c0e-9a61-0a1d2c3e4f03", OldBrick = "3b0f6c1e-5d1a-4c0e-9a61-0a1d2c3e4f04";

    private static BackendState State => TestEnvironment.Backend.State;
    /// <summary>
    /// Public URL prefix of the textures bucket. A folder that does not exist in the bucket, such
    /// as nao-existe, gives a missing map.
    /// </summary>
    private static string Maps => TestEnvironment.Backend.BaseUrl + "/storage/v1/object/public/textures/";

    private static JObject Row(string id)
    {
        // DeepClone returns a detached copy, so callers can read or edit it after the lock is
        // released without touching the table. Single throws if the id is absent or appears twice.
        lock (State.Sync) return (JObject)State.Table("textures").Single(r => (string?)r["id"] == id).DeepClone();
    }

    /// <summary>A fresh active textures row (a copy of the oak with zeroed counters) only the calling test uses.</summary>
    private static string NewTexture(double ratingAvg = 5.0, int ratingCount = 0)
    {
        // Starting from the oak's row keeps every map URL and metadata field valid for downloads.
        // The new id, name and category Amostras keep the row out of the Pedra and Madeira
        // filters, from which the browse test expects single results.
        var row = Row(Oak);
        string id = Guid.NewGuid().ToString();
        row["id"] = id;
        row["name"] = "Amostra " + id;
        row["category"] = "Amostras";
        row["created_at"] = BackendState.Now();
        // Zeroed counters give usage assertions a known start, such as (1, 1) after the first use.
        foreach (var counter in new[] { "downloads_count", "views_count", "unique_users_count" }) row[counter] = 0;
        (row["rating_avg"], row["rating_count"]) = (ratingAvg, ratingCount);
        lock (State.Sync) State.Table("textures").Add(row);
        return id;
    }

    private static async Task<string> SignInAsync()
    {
        string email = $"t{Guid.NewGuid():N}@teste.example";
        // Creates a new confirmed user on each call. Its sign-in becomes the session later service
        // calls act on, and the returned profile id is matched against rating rows.
        State.CreateUser(email, "segredo1", null, confirmed: true);
        var signIn = await SupabaseAuthService.SignInAsync(email, "segredo1");
        Assert.True(signIn.Success, signIn.ErrorMessage);
        return signIn.Profile.Id;
    }

    /// <summary>Waits for the background usage call to reach the row.</summary>
    private static async Task<(int Downloads, int Users)> CountersWhenAsync(string id, int downloads)
    {
        // Polls up to 100 times at 50 ms, about five seconds, until downloads_count reaches the
        // target. On timeout it still returns the row's values, so the caller's equality check
        // shows what was reached.
        for (int i = 0; i < 100 && (int)Row(id)["downloads_count"]! < downloads; i++) await Task.Delay(50);
        var row = Row(id);
        return ((int)row["downloads_count"]!, (int)row["unique_users_count"]!);
    }

    /// <summary>Runs the action while the table is gone from the backend (every read of it fails).</summary>
    private static async Task WithoutTableAsync(string table, Func<Task> action)
    {
        List<JObject> rows;
        // Remove with out keeps the list itself, so finally puts the same list back, along with
        // any rows added to it meanwhile. The lock covers only the swaps, not the awaited action.
        lock (State.Sync) State.Tables.Remove(table, out rows!);
        try { await action(); }
        finally { lock (State.Sync) State.Tables[table] = rows; }
    }

    [Fact]
    public async Task BrowseTextures_ActiveOnlyNewestFirst_ByCategoryAndName_AndExpandingCountsAView()
    {
        var service = TextureService.Instance;
        var seeded = new[] { Oak, Concrete, Marble, OldBrick };
        var all = await service.GetTexturesAsync();
        // Where(seeded.Contains) ignores rows other tests add. The expected sequence checks both
        // the order of the seeded textures and that OldBrick is left out.
        Assert.Equal(new[] { Oak, Concrete, Marble }, all.Select(t => t.Id).Where(seeded.Contains));
        var oak = all.Single(t => t.Id == Oak);
        // Columns map onto typed properties, including the nested metadata's base file name.
        Assert.Equal(("Duratex", 0.4, 1.2, 4.5, "velletro_carvalho_natural"), (oak.Manufacturer, oak.BumpAmount, oak.RealScaleX, oak.RatingAvg, oak.Metadata!.NomeArquivoBase));
        Assert.Equal(Maps + "carvalho-natural/albedo.png", oak.EffectiveThumbnailUrl);

        Assert.Equal(Marble, Assert.Single(await service.GetTexturesAsync("Pedra")).Id);
        Assert.Equal(all.Count, (await service.GetTexturesAsync("Todos")).Count);
        Assert.Equal(Marble, Assert.Single(await service.GetTexturesAsync(searchQuery: "mármore")).Id);
        Assert.Equal(Oak, Assert.Single(await service.GetTexturesAsync("Madeira", "o NAT")).Id);
        Assert.Empty(await service.GetTexturesAsync("Pedra", "carvalho"));
        Assert.Empty(await service.GetTexturesAsync(searchQuery: "tijolo"));

        await TextureUsageService.Instance.RecordTextureViewAsync(Oak);
        await TextureUsageService.Instance.RecordTextureViewAsync(Oak);
        // Each recorded view adds one to views_count. A new browse call is compared with the count
        // from the first snapshot.
        Assert.Equal(oak.ViewsCount + 2, (await service.GetTexturesAsync("Madeira")).Single(t => t.Id == Oak).ViewsCount);
    }

    [Fact]
    public async Task DownloadTextureMaps_IntoTheTextureFolder_WithMetadataInlineFromItsFileOrBuilt()
    {
        var service = TextureService.Instance;
        var textures = (await service.GetTexturesAsync()).ToDictionary(t => t.Id);
        string Folder(string id) => Path.Combine(TestEnvironment.AldadorDir, "Textures", id);
        // Downloads land in AldadorDir/Textures/<id>. Stored reads the bucket bytes under the lock
        // for a byte-for-byte comparison.
        byte[] Stored(string path) { lock (State.Sync) return State.Bucket("textures")[path].Data; }
        // Clearing the folders first ensures the maps checked below were written by this download.
        foreach (var id in new[] { Oak, Concrete, Marble })
            if (Directory.Exists(Folder(id))) Directory.Delete(Folder(id), true);

        var full = await service.DownloadTextureBundleAsync(textures[Oak]);
        Assert.True(full.Success, full.ErrorMessage);
        // Pairs each local suffix with its bucket file, so rlv comes from bump.png as
        // velletro_<id>_rlv.png; the map order matches the result's path properties.
        var maps = new[] { ("img", "albedo"), ("rlv", "bump"), ("rough", "roughness"), ("norm", "normal"), ("disp", "displacement") };
        Assert.Equal(maps.Select(m => Path.Combine(Folder(Oak), $"velletro_{Oak}_{m.Item1}.png")),
            new[] { full.AlbedoLocalPath, full.BumpLocalPath, full.RoughnessLocalPath, full.NormalLocalPath, full.DisplacementLocalPath });
        Assert.All(maps, m => Assert.Equal(Stored($"carvalho-natural/{m.Item2}.png"), File.ReadAllBytes(Path.Combine(Folder(Oak), $"velletro_{Oak}_{m.Item1}.png"))));
        var saved = JsonConvert.DeserializeObject<AldaDorMaterialData>(File.ReadAllText(full.MetadataLocalPath))!;
        // The JSON written beside the maps carries the row's metadata, with the bump map listed
        // under Mapas.Relevo.
        Assert.Equal(("velletro_carvalho_natural", "Duratex", 1.2, "bump.png"), (saved.NomeArquivoBase, saved.Fabricante, saved.Escala.LarguraM, saved.Mapas.Relevo));

        var albedoOnly = await service.DownloadTextureBundleAsync(textures[Concrete]);
        Assert.True(albedoOnly.Success, albedoOnly.ErrorMessage);
        Assert.Equal(Stored("concreto-aparente/albedo.png"), File.ReadAllBytes(albedoOnly.AlbedoLocalPath));
        Assert.True(albedoOnly.BumpLocalPath == null && albedoOnly.RoughnessLocalPath == null && albedoOnly.NormalLocalPath == null && albedoOnly.DisplacementLocalPath == null);
        // Concrete has only an albedo, so the other paths stay null and the folder holds exactly
        // the image and the JSON, sorted ordinally for a stable comparison.
        Assert.Equal(new[] { $"velletro_{Concrete}.json", $"velletro_{Concrete}_img.png" }, Directory.GetFiles(Folder(Concrete)).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        var built = JsonConvert.DeserializeObject<AldaDorMaterialData>(File.ReadAllText(albedoOnly.MetadataLocalPath))!;
        // For Concrete the metadata is built from the row. A width of 0.6 m also appears as 60 cm,
        // the height is 1.0 m, the viewport red is 160, and the diffuse names the local albedo
        // file, with no bump map.
        Assert.Equal((Concrete, "Concreto Aparente", "parede_pintura", 0.6, 60.0, 1.0, 160, $"velletro_{Concrete}_img.png", (string?)null),
            (built.MaterialId, built.NomeExibicao, built.TipoAplicacao, built.Escala.LarguraM, built.Escala.LarguraCm, built.Escala.AlturaM,
             built.PropriedadesGraficasViewport.CorRgb.R, built.ParametrosRevitAppearance.GenericDiffuse, built.ParametrosRevitAppearance.GenericBumpMap));

        var fromFile = await service.DownloadTextureBundleAsync(textures[Marble]);
        Assert.True(fromFile.Success, fromFile.ErrorMessage);
        // Marble's metadata is read from its file, so the returned data and the saved JSON both
        // carry its brand.
        Assert.Equal(("velletro_marmore_carrara", "Carrara"), (fromFile.MaterialData.NomeArquivoBase, fromFile.MaterialData.Marca));
        Assert.Equal("Carrara", JsonConvert.DeserializeObject<AldaDorMaterialData>(File.ReadAllText(fromFile.MetadataLocalPath))!.Marca);
    }

    [Fact]
    public async Task DownloadTextureMaps_SkipsAMissingOptionalMap_ButFailsWithoutTheAlbedo()
    {
        var service = TextureService.Instance;
        string id = Guid.NewGuid().ToString();
        // A texture built in code, never stored in the table: its albedo and bump exist in the
        // bucket, its normal does not.
        var partial = await service.DownloadTextureBundleAsync(new BimTexture
        {
            Id = id, Name = "Amostra", AlbedoUrl = Maps + "concreto-aparente/albedo.png",
            BumpUrl = Maps + "carvalho-natural/bump.png", NormalUrl = Maps + "nao-existe/normal.png"
        });
        // A missing optional map is skipped rather than failing the download. It gets no path and
        // no file, and the bump parameter still names the local rlv file that did download.
        Assert.True(partial.Success, partial.ErrorMessage);
        Assert.NotNull(partial.BumpLocalPath);
        Assert.Null(partial.NormalLocalPath);
        Assert.False(File.Exists(Path.Combine(TestEnvironment.AldadorDir, "Textures", id, $"velletro_{id}_norm.png")));
        Assert.Equal($"velletro_{id}_rlv.png", partial.MaterialData.ParametrosRevitAppearance.GenericBumpMap);

        var noAlbedo = await service.DownloadTextureBundleAsync(new BimTexture { Id = Guid.NewGuid().ToString(), AlbedoUrl = Maps + "nao-existe/albedo.png", BumpUrl = Maps + "carvalho-natural/bump.png" });
        // Without the albedo the whole download fails with the prefixed message. An empty
        // AlbedoUrl fails by its own message, and an id of "..", which as a folder name would
        // point above Textures, is rejected as invalid.
        Assert.False(noAlbedo.Success);
        Assert.StartsWith("Falha ao baixar arquivos da textura: ", noAlbedo.ErrorMessage);
        Assert.Equal("Textura inválida ou URL de imagem ausente.", (await service.DownloadTextureBundleAsync(new BimTexture { Id = "x" })).ErrorMessage);
        Assert.Equal("Identificador de textura inválido.", (await service.DownloadTextureBundleAsync(new BimTexture { Id = "..", AlbedoUrl = Maps + "concreto-aparente/albedo.png" })).ErrorMessage);

        // The connection drops part-way through the albedo: no cut file is left to pass as the cached map.
        using var dropping = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        dropping.Start();
        // Answers the first connection with a header promising 1000 bytes and sends only 10.
        // Disposing the client then closes the connection mid-body.
        _ = Task.Run(async () =>
        {
            using var client = await dropping.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096]);
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\n"u8.ToArray().Concat(new byte[10]).ToArray());
        });
        string cutId = Guid.NewGuid().ToString();
        // Port 0 asked the system for a free port; reading it back from LocalEndpoint builds the
        // albedo URL.
        var cut = await service.DownloadTextureBundleAsync(new BimTexture { Id = cutId, AlbedoUrl = $"http://127.0.0.1:{((System.Net.IPEndPoint)dropping.LocalEndpoint).Port}/albedo.png" });
        Assert.False(cut.Success);
        // No truncated file is left under the name the cache would look for.
        Assert.False(File.Exists(Path.Combine(TestEnvironment.AldadorDir, "Textures", cutId, $"velletro_{cutId}_img.png")));
    }

    [Fact]
    public async Task MarkTextureAsUsed_CountsDownloadAndNewUser_ThroughTheRpcOrItsFallback()
    {
        await SignInAsync();
        var usage = TextureUsageService.Instance;
        string id = NewTexture();
        Assert.False(usage.IsTextureUsed(id));
        usage.MarkTextureAsUsed(id);
        // The mark is kept locally and persisted, because a new service instance also sees it.
        Assert.True(usage.IsTextureUsed(id) && new TextureUsageService().IsTextureUsed(id));
        // The first use counts a download and a new unique user. The second, after a session
        // renewal, counts only the download because the user is the same.
        Assert.Equal((1, 1), await CountersWhenAsync(id, 1));
        TestEnvironment.ExpireStoredSession(); // counted after renewing the session
        usage.MarkTextureAsUsed(id);
        Assert.Equal((2, 1), await CountersWhenAsync(id, 2));

        // Without the function the client reads the counters and writes them back itself.
        var rpc = State.Rpcs["record_texture_usage"];
        // The handler is captured before removal so finally can restore it for other tests.
        lock (State.Sync) State.Rpcs.Remove("record_texture_usage");
        try
        {
            usage.MarkTextureAsUsed(id);
            // The fallback keeps the same results: a repeat user adds a download but no user, and
            // a first use of another texture counts (1, 1).
            Assert.Equal((3, 1), await CountersWhenAsync(id, 3));
            string other = NewTexture();
            usage.MarkTextureAsUsed(other);
            Assert.Equal((1, 1), await CountersWhenAsync(other, 1));
        }
        finally
        {
            lock (State.Sync) State.Rpcs["record_texture_usage"] = rpc;
        }
    }

    [Fact]
    public async Task RateTexture_OnlyAfterUse_OneVoteThatUpdatesTheAverage()
    {
        string userId = await SignInAsync();
        var usage = TextureUsageService.Instance;
        string id = NewTexture(ratingAvg: 4.2, ratingCount: 2);
        // Stars are range-checked before prior use, since 6 on an unused texture gets the range
        // message. Only the 5 then fails for lacking use.
        Assert.Equal("A avaliação deve ser entre 1 e 5 estrelas.", (await usage.SubmitTextureRatingAsync(id, 6)).Message);
        Assert.Equal("Você precisa aplicar esta textura no projeto antes de avaliá-la.", (await usage.SubmitTextureRatingAsync(id, 5)).Message);

        usage.MarkTextureAsUsed(id);
        // A vote the server refuses (its token expired there) or answers with an unreadable average fails and may be sent again.
        State.ExpireAccessToken(SessionStorageService.LoadSession()!.AccessToken);
        Assert.False((await usage.SubmitTextureRatingAsync(id, 5)).Success);
        // Renewing the session lets the next vote reach the server, so the non-numeric average
        // alone causes that failure.
        TestEnvironment.ExpireStoredSession();
        string unreadable = NewTexture();
        lock (State.Sync) State.Table("textures").Single(r => (string?)r["id"] == unreadable)["rating_avg"] = "n/d";
        usage.MarkTextureAsUsed(unreadable);
        Assert.False((await usage.SubmitTextureRatingAsync(unreadable, 5)).Success);
        // Neither failed vote stored a local rating (0) or changed the row's average and count.
        Assert.Equal((0, 0), (usage.GetUserRating(id), usage.GetUserRating(unreadable)));
        Assert.Equal((4.2, 2), ((double)Row(id)["rating_avg"]!, (int)Row(id)["rating_count"]!));

        var vote = await usage.SubmitTextureRatingAsync(id, 5);
        double avg = (4.2 * 2 + 5) / 3; // kept unrounded, so later votes still move it
        // Worked: (4.2 × 2 + 5) / 3 = 13.4 / 3 ≈ 4.4667, and the count goes from 2 to 3. The same
        // values are found on the row.
        Assert.Equal((true, avg, 3), (vote.Success, vote.NewAverage, vote.NewCount));
        var row = Row(id);
        Assert.Equal((avg, 3), ((double)row["rating_avg"]!, (int)row["rating_count"]!));
        JObject rating;
        // The vote is stored in asset_ratings with the texture id as asset_code and the voter's
        // profile id.
        lock (State.Sync) rating = State.Table("asset_ratings").Single(r => (string?)r["asset_code"] == id);
        Assert.Equal((5, userId), ((int)rating["stars"]!, (string?)rating["user_id"]));

        // A second vote is refused by message, the stored 5 is read back by a new instance, and
        // the average does not move.
        var again = await usage.SubmitTextureRatingAsync(id, 3);
        Assert.False(again.Success);
        Assert.Equal("Você já avaliou este material anteriormente (limite de 1 avaliação por usuário).", again.Message);
        Assert.Equal(5, new TextureUsageService().GetUserRating(id));
        Assert.Equal(avg, (double)Row(id)["rating_avg"]!);
    }

    [Fact]
    public async Task MaterialFavourites_TogglePerUser_AndSurviveReload()
    {
        await SignInAsync();
        var favorites = FavoritesService.Instance;
        // Loads the signed-in user's favourites; it is called again after switching users.
        favorites.InitializeForCurrentUser();
        int changes = 0;
        EventHandler count = (_, _) => changes++;
        favorites.MaterialFavoritesChanged += count;
        try
        {
            Assert.True(await favorites.ToggleMaterialFavoriteAsync(Oak));
            // Toggle returns the new state. Material favourites are tracked apart from IsFavorite,
            // which stays false for the same id.
            Assert.True(favorites.IsMaterialFavorite(Oak) && !favorites.IsMaterialFavorite(Marble) && !favorites.IsFavorite(Oak));
            Assert.True(new FavoritesService().IsMaterialFavorite(Oak));
            Assert.False(await favorites.ToggleMaterialFavoriteAsync(Oak));
            Assert.False(new FavoritesService().IsMaterialFavorite(Oak));
            Assert.True(await favorites.ToggleMaterialFavoriteAsync(Oak));
            // Each of the three toggles raised MaterialFavoritesChanged exactly once.
            Assert.Equal(3, changes);

            await SignInAsync();
            favorites.InitializeForCurrentUser();
            // A newly signed-in user starts with no material favourites.
            Assert.False(favorites.IsMaterialFavorite(Oak));
        }
        finally
        {
            // Removed in finally because the service is a shared singleton that outlives this
            // test.
            favorites.MaterialFavoritesChanged -= count;
        }
    }

    [Fact]
    public async Task ProductivityTip_NewestActiveTip_CachedAcrossRefreshesAndFailures()
    {
        var tips = ProductivityTipService.Instance;
        int changes = 0;
        EventHandler count = (_, _) => changes++;
        tips.TipChanged += count;
        // An updated_at of now makes this tip newer than the seeded one, so the next refresh must
        // switch to it.
        var newer = new JObject { ["id"] = "tip-" + Guid.NewGuid(), ["title"] = "Nova dica", ["content"] = "Use filtros de vista.", ["image_url"] = null,
            ["action_text"] = "Abrir", ["action_url"] = "https://aldador.example/dicas", ["is_active"] = true, ["updated_at"] = BackendState.Now() };
        try
        {
            await tips.RefreshTipAsync();
            var tip = tips.CurrentTip!;
            Assert.Equal(("tip-texturas", "Texturas prontas", "Abrir Texturas", "textures"), (tip.Id, tip.Title, tip.ActionText, tip.ActionUrl));
            await tips.RefreshTipAsync();
            // A refresh that finds the same tip raises no event, so the count stays at 1.
            Assert.Equal(1, changes);

            lock (State.Sync) State.Table("productivity_tips").Add(newer);
            await tips.RefreshTipAsync();
            Assert.Equal(((string)newer["id"]!, "Use filtros de vista.", 2), (tips.CurrentTip!.Id, tips.CurrentTip.Content, changes));

            await WithoutTableAsync("productivity_tips", tips.RefreshTipAsync);
            // With the table gone the refresh fails, but the cached tip stays and no event fires.
            Assert.Equal(((string)newer["id"]!, 2), (tips.CurrentTip!.Id, changes));
        }
        finally
        {
            tips.TipChanged -= count;
            // Removing the added row lets later refreshes return to the seeded tip.
            lock (State.Sync) State.Table("productivity_tips").Remove(newer);
        }
    }

    [Fact]
    public async Task FeaturedToolCard_NeverNull_ActiveCardFromTheBackend_KeptWhenARefreshFails()
    {
        var cards = FeaturedToolCardService.Instance;
        // Before any refresh the card is the built-in default rather than null.
        Assert.Equal(FeaturedToolCard.CreateDefault().Id, cards.CurrentCard.Id);
        int changes = 0;
        EventHandler count = (_, _) => changes++;
        cards.CardChanged += count;
        try
        {
            var card = await cards.RefreshCardAsync();
            Assert.Same(card, cards.CurrentCard);
            Assert.Equal(("card-chromatabs-2025", "NOVIDADE", "Criar minhas regras →", "ChromaTabs"), (card.Id, card.Badge, card.ButtonText, card.TargetTool));
            // The refresh returns the instance it stores. Refreshing an unchanged card keeps that
            // same instance.
            Assert.Same(card, await cards.RefreshCardAsync());
            await WithoutTableAsync("featured_tool_cards", cards.RefreshCardAsync);
            Assert.Same(card, cards.CurrentCard);
            // A failed refresh keeps the card and fires nothing; only the first refresh changed
            // it.
            Assert.Equal(1, changes);
        }
        finally
        {
            cards.CardChanged -= count;
        }
    }
}
