using ALDADOR.Core.Models.PersonalLibrary;
using ALDADOR.Core.Services.PersonalLibrary;
using ALDADOR.Stubs.Backend;
using Xunit;

namespace ALDADOR.Tests;

/// <summary>
/// Personal Library jobs: set the cloud API keys, connect Google Drive or Dropbox through the
/// browser and the loopback listener, sync the .rfa files, disconnect (page and profile window).
/// </summary>
public class PersonalLibraryTests
{
    private static PersonalLibraryService Library => PersonalLibraryService.Instance;
    private static GoogleDriveStandIn.Drive Drive => GoogleDriveStandIn.For(TestEnvironment.Backend.State);
    private static DropboxStandIn.Account Dropbox => DropboxStandIn.For(TestEnvironment.Backend.State);

    /// <summary>
    /// The user's browser: opens the authorise address and follows its redirect to the loopback
    /// address, where the service starts listening just after opening the browser. Like a user
    /// pressing reload, it tries again until the loopback page answers, for up to a minute.
    /// </summary>
    private static void Browser(string url) => _ = Task.Run(async () =>
    {
        // Redirects are turned off so the Location header can be read and the loopback address
        // requested directly.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        // Retries every 100 ms for up to a minute; the delay is the loop's step, so it runs after
        // each failed try.
        for (var until = DateTime.UtcNow.AddMinutes(1); DateTime.UtcNow < until; await Task.Delay(100))
        {
            // Errors such as a refused connection while the listener isn't up yet are swallowed,
            // and the loop tries again.
            try
            {
                var redirect = (await http.GetAsync(url)).Headers.Location!;
                // Stops at the first successful answer from the loopback page.
                if ((await http.GetAsync(redirect)).IsSuccessStatusCode) return;
            }
            catch (Exception) { }
        }
    });

    /// <summary>
    /// All four keys are set; only the Dropbox app key can be varied, which the Dropbox test
    /// blanks.
    /// </summary>
    private static void SaveKeys(string dropboxAppKey = "db-app-key") => CloudOAuthKeys.Save(new CloudOAuthKeys
    {
        GoogleClientId = "g-client-id", GoogleClientSecret = "g-secret", DropboxAppKey = dropboxAppKey, DropboxAppSecret = "db-secret"
    });

    [Fact]
    public void CloudApiKeys_AreSavedAndReloaded()
    {
        SaveKeys("db-key-1");
        // Load must give back what Save wrote.
        var keys = CloudOAuthKeys.Load();
        Assert.Equal(("g-client-id", "g-secret", "db-key-1", "db-secret"), (keys.GoogleClientId, keys.GoogleClientSecret, keys.DropboxAppKey, keys.DropboxAppSecret));
    }

    [Fact]
    public async Task ConnectGoogleDrive_StoresAccountAndEnsuresTheFolderOnce()
    {
        SaveKeys();
        // True once the browser step reached the loopback page and the account was stored.
        Assert.True(await Library.StartBrowserOAuthAsync(CloudProviderType.GoogleDrive, Browser));

        Assert.Equal((CloudProviderType.GoogleDrive, Drive.Email, Drive.Name), (Library.Provider, Library.AccountEmail, Library.Config.AccountName));
        Assert.NotEmpty(Library.Config.RefreshToken);
        var folder = Drive.Files[Library.Config.RootFolderId];
        // The folder has the default name, sits under root and carries the folder MIME type.
        Assert.Equal((PersonalLibraryService.DefaultFolderName, "root", GoogleDriveStandIn.FolderMimeType), (folder.Name, folder.Parent, folder.MimeType));
        // The account's email is written to the config file on disk.
        Assert.Contains(Drive.Email, File.ReadAllText(Path.Combine(TestEnvironment.AldadorDir, "personal_library_config.json")));

        // Connecting again finds the folder instead of making a second one.
        Assert.True(await Library.StartBrowserOAuthAsync(CloudProviderType.GoogleDrive, Browser));
        Assert.Equal(folder.Id, Library.Config.RootFolderId);
        // Afterwards only one folder with the default name exists.
        Assert.Single(Drive.Files.Values, f => f.Name == PersonalLibraryService.DefaultFolderName);
    }

    [Fact]
    public async Task ConnectDropbox_NeedsAnAppKey_ThenStoresAccountAndSyncsCategoriesByPath()
    {
        SaveKeys(dropboxAppKey: "");
        // With an empty app key the start throws, carrying the MISSING_KEYS code as its message.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Library.StartBrowserOAuthAsync(CloudProviderType.Dropbox, Browser));
        Assert.Equal("MISSING_KEYS", missing.Message);

        SaveKeys();
        Dropbox.AddFile("/.ALDADOR FAMILIAS/Portões/Portão Basculante.rfa", new byte[] { 7, 8 });
        // The .0002 copy is treated as a backup and skipped, so only one family is listed, holding
        // the first file's bytes.
        Dropbox.AddFile("/.ALDADOR FAMILIAS/Portões/Portão Basculante.0002.rfa", new byte[] { 7 });
        Assert.True(await Library.StartBrowserOAuthAsync(CloudProviderType.Dropbox, Browser));

        Assert.Equal((CloudProviderType.Dropbox, Dropbox.Email, Dropbox.DisplayName), (Library.Provider, Library.AccountEmail, Library.Config.AccountName));
        var gate = Assert.Single(Library.GetFamilies("Portões"));
        Assert.Equal(new byte[] { 7, 8 }, File.ReadAllBytes(gate.LocalCachedFilePath));
    }

    [Fact]
    public async Task Sync_DownloadsFamiliesIntoCategories_SkipsBackups_AndFindsADeletedRootFolderAgain()
    {
        SaveKeys();
        await Library.StartBrowserOAuthAsync(CloudProviderType.GoogleDrive, Browser);
        string root = Library.Config.RootFolderId;
        string doors = Drive.AddFolder("Portas", root);
        Drive.AddFile("Porta Giro.rfa", doors, new byte[] { 1, 2, 3 });
        Drive.AddFile("Porta Giro.0001.rfa", doors, new byte[] { 9 });
        // A file placed straight in the root folder goes to the Geral category.
        Drive.AddFile("Mesa.rfa", root, new byte[] { 4 });

        var catalog = await Library.SyncAsync();
        Assert.Equal(new[] { "Geral", "Portas" }, catalog.Categories);
        var door = Assert.Single(catalog.Items, i => i.Category == "Portas");
        // Cached files mirror the category folder under FilesCacheDirectory.
        Assert.Equal(Path.Combine(Library.FilesCacheDirectory, "Portas", "Porta Giro.rfa"), door.LocalCachedFilePath);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(door.LocalCachedFilePath));
        Assert.Contains("Porta Giro.rfa", File.ReadAllText(Path.Combine(TestEnvironment.AldadorDir, "PersonalLibrary", "catalog.json")));

        // The family is saved again in Drive later: the next sync fetches the new file.
        var saved = Drive.Files.Values.Single(f => f.Name == "Porta Giro.rfa");
        // Same id with new bytes and a later ModifiedTime; the next sync is expected to replace
        // the cached copy.
        Drive.Files[saved.Id] = new GoogleDriveStandIn.DriveFile { Id = saved.Id, Name = saved.Name, MimeType = saved.MimeType, Parent = doors, Data = new byte[] { 1, 2, 3, 4 }, ModifiedTime = DateTime.UtcNow.AddMinutes(1) };
        await Library.SyncAsync();
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(door.LocalCachedFilePath));

        // The user deletes the folder in Drive and makes a new one.
        Drive.Delete(root);
        // The stored RootFolderId now points at a deleted folder; the sync is expected to find the
        // new one by its default name.
        string newRoot = Drive.AddFolder(PersonalLibraryService.DefaultFolderName);
        Drive.AddFile("Janela.rfa", Drive.AddFolder("Janelas", newRoot), new byte[] { 5 });

        catalog = await Library.SyncAsync();
        Assert.Equal(newRoot, Library.Config.RootFolderId);
        // The relative path uses a forward slash and starts from the new root.
        Assert.Equal("Janelas/Janela.rfa", Assert.Single(catalog.Items).RelativePath);
    }

    [Fact]
    public async Task Disconnect_ClearsAccountAndCatalog_KeepingCachedFiles()
    {
        SaveKeys();
        Dropbox.AddFile("/.ALDADOR FAMILIAS/Mesas/Mesa Redonda.rfa", new byte[] { 3 });
        await Library.StartBrowserOAuthAsync(CloudProviderType.Dropbox, Browser);
        string cached = Assert.Single(Library.GetFamilies("Mesas")).LocalCachedFilePath;

        // Disconnect runs with no await.
        Library.Disconnect();

        var reloaded = new PersonalLibraryService();
        // Checked on the live instance and on one reloaded from disk, so the cleared state was
        // saved too.
        foreach (var library in new[] { Library, reloaded })
        {
            Assert.False(library.IsConnected);
            Assert.Equal(("", ""), (library.AccountEmail, library.Config.AccessToken));
            Assert.Empty(library.GetFamilies());
        }
        // The cached .rfa file stays on disk.
        Assert.True(File.Exists(cached));
    }
}
