/*
 * Keeps one shared in-memory config and catalog for a personal family library, persists both as
 * JSON under the user's application data folder, and rebuilds the catalog from the connected cloud
 * account. Sign-in runs through the system browser and a loopback listener, stores the returned
 * tokens in the config, then runs a full sync. A sync lists the remote root folder, downloads each
 * .rfa file into the local Files cache, and groups files by first-level subfolder; root files go
 * to "Geral". It then scans a locally synced copy of the same folder, if one exists, and replaces
 * the catalog wholesale. All reads and writes of the config and catalog references go through
 * _lock, and LibraryChanged fires after every change that is persisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ALDADOR.Core.Models.PersonalLibrary;

namespace ALDADOR.Core.Services.PersonalLibrary
{
    /// <summary>
    /// A Singleton orchestration engine managing all operations of the Biblioteca Pessoal.
    /// </summary>
    public class PersonalLibraryService
    {
        /// <summary>
        /// Name of the root folder. It is the remote folder scanned on both providers, the Dropbox
        /// root path ("/" + this), and the last segment of every local fallback path.
        /// </summary>
        public const string DefaultFolderName = ".ALDADOR FAMILIAS";
        /// <summary>
        /// Connection state (provider, tokens, root folder, timestamps), loaded from disk at
        /// construction and written back by SaveConfig after each change.
        /// </summary>
        private PersonalLibraryConfig _config = new PersonalLibraryConfig();
        private PersonalLibraryCatalog _catalog = new PersonalLibraryCatalog();
        /// <summary>
        /// Guards swaps and reads of _config and _catalog. Network calls are made outside it, so
        /// the lock is only held for short field updates and file writes.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Fixed paths computed once in the constructor: config JSON in the app folder, and
        /// catalog, thumbnails and cached files under its PersonalLibrary subfolder.
        /// </summary>
        private readonly string _configDirectory;
        private readonly string _configFilePath;
        private readonly string _libraryDirectory;
        private readonly string _catalogFilePath;
        private readonly string _thumbsDirectory;
        private readonly string _filesCacheDirectory;

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, on first access to Instance,
        /// even when several threads race for it.
        /// </summary>
        private static readonly Lazy<PersonalLibraryService> _instance = new Lazy<PersonalLibraryService>(() => new PersonalLibraryService());
        public static PersonalLibraryService Instance => _instance.Value;

        /// <summary>
        /// Matches names ending in a dot, exactly four digits and ".rfa", ignoring case.
        /// "Porta.0003.rfa" matches and is skipped by every scan, while "Porta.rfa" and
        /// "Porta2024.rfa" do not match.
        /// </summary>
        private static readonly Regex BackupRegex = new Regex(@"\.\d{4}\.rfa$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Triggered when the catalog cache is updated (synced from cloud or manual edits).
        /// </summary>
        public event EventHandler LibraryChanged;

        /// <summary>
        /// Triggered during active sync to inform user interface or status updates.
        /// </summary>
        public event EventHandler<string> SyncStatusChanged;

        /// <summary>
        /// The lock only protects reading the reference. Callers receive the live shared object, so
        /// later field changes or a catalog swap by a sync are not isolated from them.
        /// </summary>
        public PersonalLibraryConfig Config { get { lock (_lock) { return _config; } } }
        public PersonalLibraryCatalog Catalog { get { lock (_lock) { return _catalog; } } }
        public bool IsConnected { get { lock (_lock) { return _config != null && _config.IsConnected; } } }
        public CloudProviderType Provider { get { lock (_lock) { return _config?.Provider ?? CloudProviderType.None; } } }
        public string AccountEmail { get { lock (_lock) { return _config?.AccountEmail ?? string.Empty; } } }
        public DateTime? LastSyncedAt { get { lock (_lock) { return _config?.LastSyncedAtUtc; } } }

        public string ThumbsDirectory => _thumbsDirectory;
        public string FilesCacheDirectory => _filesCacheDirectory;

        /// <summary>
        /// Order matters: directories are created first so later saves can write, then the config
        /// and catalog are loaded. A missing or unreadable file on either load yields an empty
        /// default instead of throwing.
        /// </summary>
        public PersonalLibraryService()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _configDirectory = Path.Combine(appData, "ALDADOR");
            _configFilePath = Path.Combine(_configDirectory, "personal_library_config.json");

            // Store assets locally under ApplicationData so they don't clutter user's original cloud folder
            _libraryDirectory = Path.Combine(_configDirectory, "PersonalLibrary");
            _catalogFilePath = Path.Combine(_libraryDirectory, "catalog.json");
            _thumbsDirectory = Path.Combine(_libraryDirectory, "Thumbs");
            _filesCacheDirectory = Path.Combine(_libraryDirectory, "Files");

            EnsureDirectories();
            LoadConfig();
            LoadCatalog();
        }

        /// <summary>
        /// Creates the app folder, the library folder and its Thumbs and Files subfolders if
        /// absent. Any failure is swallowed, so later file writes may still fail and are themselves
        /// swallowed by the Save methods.
        /// </summary>
        private void EnsureDirectories()
        {
            try
            {
                if (!Directory.Exists(_configDirectory)) Directory.CreateDirectory(_configDirectory);
                if (!Directory.Exists(_libraryDirectory)) Directory.CreateDirectory(_libraryDirectory);
                if (!Directory.Exists(_thumbsDirectory)) Directory.CreateDirectory(_thumbsDirectory);
                if (!Directory.Exists(_filesCacheDirectory)) Directory.CreateDirectory(_filesCacheDirectory);
            }
            catch { }
        }

        /// <summary>
        /// Replaces _config with the deserialized file. A missing file, a read or parse error, or a
        /// JSON literal null all fall through to a fresh default config.
        /// </summary>
        private void LoadConfig()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_configFilePath))
                    {
                        var json = File.ReadAllText(_configFilePath);
                        var loaded = JsonConvert.DeserializeObject<PersonalLibraryConfig>(json);
                        if (loaded != null)
                        {
                            _config = loaded;
                            return;
                        }
                    }
                }
                catch { }

                // Reached on every path that did not return early, so _config is never left null
                // after loading.
                _config = new PersonalLibraryConfig();
            }
        }

        /// <summary>
        /// Writes the whole config, including the access and refresh tokens, as indented JSON while
        /// holding the lock. Errors are swallowed, so a failed write leaves the in-memory state
        /// newer than the file.
        /// </summary>
        public void SaveConfig()
        {
            lock (_lock)
            {
                try
                {
                    EnsureDirectories();
                    var json = JsonConvert.SerializeObject(_config, Formatting.Indented);
                    File.WriteAllText(_configFilePath, json);
                }
                catch { }
            }
        }

        /// <summary>
        /// Same load pattern as LoadConfig: any failure or null result yields an empty catalog.
        /// </summary>
        private void LoadCatalog()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_catalogFilePath))
                    {
                        var json = File.ReadAllText(_catalogFilePath);
                        var loaded = JsonConvert.DeserializeObject<PersonalLibraryCatalog>(json);
                        if (loaded != null)
                        {
                            _catalog = loaded;
                            return;
                        }
                    }
                }
                catch { }

                _catalog = new PersonalLibraryCatalog();
            }
        }

        /// <summary>
        /// Rewrites catalog.json from the current _catalog, re-creating the directories first in
        /// case they were removed since startup.
        /// </summary>
        public void SaveCatalog()
        {
            lock (_lock)
            {
                try
                {
                    EnsureDirectories();
                    var json = JsonConvert.SerializeObject(_catalog, Formatting.Indented);
                    File.WriteAllText(_catalogFilePath, json);
                }
                catch { }
            }
        }

        /// <summary>
        /// Starts the OAuth flow via standard system browser and local loopback listener interceptor.
        /// </summary>
        public async Task<bool> StartBrowserOAuthAsync(CloudProviderType provider, Action<string> launchBrowser)
        {
            // Both providers need keys. A blank client id or app key raises
            // InvalidOperationException with the message "MISSING_KEYS", which callers can use to
            // tell a setup problem from a failed sign-in.
            var keys = CloudOAuthKeys.Load();

            if (provider == CloudProviderType.GoogleDrive)
            {
                if (string.IsNullOrWhiteSpace(keys.GoogleClientId))
                    throw new InvalidOperationException("MISSING_KEYS");

                // The browser is opened through the caller's callback, so this service has no UI
                // dependency. The code then comes back through the loopback listener at the same
                // redirect URI.
                string authUrl = GoogleDriveCloudClient.BuildAuthorizationUrl(keys.GoogleClientId, OAuthLoopbackServer.RedirectUri);
                launchBrowser(authUrl);

                // Waits with a limit of 180. A null or empty code, whether declined or timed out,
                // becomes an exception rather than a false return.
                string code = await OAuthLoopbackServer.WaitForAuthorizationCodeAsync(180);
                if (string.IsNullOrEmpty(code))
                    throw new Exception("Autorização no Google não concluída ou tempo limite esgotado.");

                // Exchanges the code for tokens, then finds or creates the root folder. Its id and
                // web URL are saved, so later syncs can list it directly.
                var tokens = await GoogleDriveCloudClient.ExchangeCodeAsync(code, keys.GoogleClientId, keys.GoogleClientSecret, OAuthLoopbackServer.RedirectUri);
                var folder = await GoogleDriveCloudClient.EnsureRootFolderAsync(tokens.AccessToken);

                // Every connection field is updated in one lock, so readers never see a provider
                // paired with another account's token.
                lock (_lock)
                {
                    _config.Provider = CloudProviderType.GoogleDrive;
                    _config.AccountEmail = tokens.AccountEmail;
                    _config.AccountName = tokens.AccountName;
                    _config.AccessToken = tokens.AccessToken;
                    _config.RefreshToken = tokens.RefreshToken;
                    _config.ConnectedAtUtc = DateTime.UtcNow;
                    _config.RootFolderId = folder.FolderId;
                    _config.RootFolderWebUrl = folder.WebUrl;
                }
                // The config is persisted and listeners are notified before the first sync runs.
                // The method only returns true after that sync completes.
                SaveConfig();
                LibraryChanged?.Invoke(this, EventArgs.Empty);

                await SyncAsync();
                return true;
            }
            else if (provider == CloudProviderType.Dropbox)
            {
                if (string.IsNullOrWhiteSpace(keys.DropboxAppKey))
                    throw new InvalidOperationException("MISSING_KEYS");

                // Same sequence as the Google branch. Dropbox addresses the root by path, so
                // RootFolderId is set to "/" + DefaultFolderName instead of a service id.
                string authUrl = DropboxCloudClient.BuildAuthorizationUrl(keys.DropboxAppKey, OAuthLoopbackServer.RedirectUri);
                launchBrowser(authUrl);

                string code = await OAuthLoopbackServer.WaitForAuthorizationCodeAsync(180);
                if (string.IsNullOrEmpty(code))
                    throw new Exception("Autorização no Dropbox não concluída ou tempo limite esgotado.");

                var tokens = await DropboxCloudClient.ExchangeCodeAsync(code, keys.DropboxAppKey, keys.DropboxAppSecret, OAuthLoopbackServer.RedirectUri);
                var folderUrl = await DropboxCloudClient.EnsureRootFolderAsync(tokens.AccessToken);

                lock (_lock)
                {
                    _config.Provider = CloudProviderType.Dropbox;
                    _config.AccountEmail = tokens.AccountEmail;
                    _config.AccountName = tokens.AccountName;
                    _config.AccessToken = tokens.AccessToken;
                    _config.RefreshToken = tokens.RefreshToken;
                    _config.ConnectedAtUtc = DateTime.UtcNow;
                    _config.RootFolderId = "/" + DefaultFolderName;
                    _config.RootFolderWebUrl = folderUrl;
                }
                SaveConfig();
                LibraryChanged?.Invoke(this, EventArgs.Empty);

                await SyncAsync();
                return true;
            }

            // Reached for any provider other than the two handled, including None. Nothing is
            // changed.
            return false;
        }

        /// <summary>
        /// Marks a cloud provider as connected and stores the account details.
        /// </summary>
        public void SetConnectedAccount(CloudProviderType provider, string email, string name, string folderWebUrl)
        {
            // Sets the provider and account fields without touching RefreshToken or RootFolderId
            // and without starting a sync. A later sync keeps whatever root id is already stored.
            lock (_lock)
            {
                _config.Provider = provider;
                _config.AccountEmail = email;
                _config.AccountName = name;
                _config.AccessToken = "auth_" + Guid.NewGuid().ToString("N"); // Placeholder authentication token
                _config.ConnectedAtUtc = DateTime.UtcNow;
                _config.RootFolderWebUrl = folderWebUrl;
            }
            SaveConfig();
            LibraryChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Replaces both config and catalog with empty instances and persists them. The cached
        /// files and thumbnails under the library folder are left on disk, and later syncs can
        /// reuse them when ids match.
        /// </summary>
        public void Disconnect()
        {
            lock (_lock)
            {
                _config = new PersonalLibraryConfig
                {
                    Provider = CloudProviderType.None,
                    AccountEmail = string.Empty,
                    AccountName = string.Empty,
                    AccessToken = string.Empty,
                    RefreshToken = string.Empty,
                    RootFolderId = string.Empty,
                    RootFolderWebUrl = string.Empty,
                    ConnectedAtUtc = null,
                    LastSyncedAtUtc = null
                };

                _catalog = new PersonalLibraryCatalog
                {
                    Provider = CloudProviderType.None,
                    Categories = new List<string>(),
                    Items = new List<PersonalFamilyItem>()
                };
            }
            SaveConfig();
            SaveCatalog();
            LibraryChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Performs a background, file-by-file scan of the remote root folder (.ALDADOR FAMILIAS).
        /// </summary>
        public Task<PersonalLibraryCatalog> SyncAsync(Func<string, string> thumbnailGenerator = null)
        {
            // Runs the whole sync on the thread pool. SyncStatusChanged and LibraryChanged are
            // therefore raised on a background thread, and UI handlers must marshal to their own
            // thread.
            return Task.Run(async () =>
            {
                return await SyncInternalAsync(thumbnailGenerator);
            });
        }

        /// <summary>
        /// Refreshes the Google access token on every call when a refresh token exists. The new
        /// token is stored and saved; with no refresh token, or on any failure, the current token
        /// is returned unchanged.
        /// </summary>
        private async Task<string> EnsureValidGoogleTokenAsync()
        {
            string token = Config.AccessToken;
            if (string.IsNullOrWhiteSpace(_config?.RefreshToken)) return token;
            try
            {
                var keys = CloudOAuthKeys.Load();
                string refreshed = await GoogleDriveCloudClient.RefreshTokenAsync(_config.RefreshToken, keys.GoogleClientId, keys.GoogleClientSecret);
                if (!string.IsNullOrWhiteSpace(refreshed))
                {
                    lock (_lock) { _config.AccessToken = refreshed; }
                    SaveConfig();
                    return refreshed;
                }
            }
            catch { }
            return token;
        }

        /// <summary>
        /// Same as the Google variant, but it also skips refreshing when no Dropbox app key is
        /// configured.
        /// </summary>
        private async Task<string> EnsureValidDropboxTokenAsync()
        {
            string token = Config.AccessToken;
            if (string.IsNullOrWhiteSpace(_config?.RefreshToken)) return token;
            try
            {
                var keys = CloudOAuthKeys.Load();
                if (!string.IsNullOrWhiteSpace(keys.DropboxAppKey))
                {
                    string refreshed = await DropboxCloudClient.RefreshTokenAsync(_config.RefreshToken, keys.DropboxAppKey, keys.DropboxAppSecret);
                    if (!string.IsNullOrWhiteSpace(refreshed))
                    {
                        lock (_lock) { _config.AccessToken = refreshed; }
                        SaveConfig();
                        return refreshed;
                    }
                }
            }
            catch { }
            return token;
        }

        private async Task<PersonalLibraryCatalog> SyncInternalAsync(Func<string, string> thumbnailGenerator)
        {
            // With no provider connected, the stored catalog is returned without any events or
            // saves.
            CloudProviderType provider = Provider;
            if (provider == CloudProviderType.None)
                return _catalog;

            SyncStatusChanged?.Invoke(this, "Conectando à nuvem para consultar " + DefaultFolderName + "...");

            // Items and categories are collected fresh for this run and replace the catalog at the
            // end. Files no longer found remotely or locally disappear from the catalog. The
            // sorted set orders category names alphabetically, ignoring case, and removes
            // case-only duplicates.
            var items = new List<PersonalFamilyItem>();
            var categorySet = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            // For Dropbox this initial value gates the cloud scan: a blank stored token skips
            // straight to the local fallback.
            string token = Config.AccessToken;
            if (provider == CloudProviderType.GoogleDrive)
            {
                try
                {
                    token = await EnsureValidGoogleTokenAsync();

                    // A blank root id is resolved by finding or creating the folder, and the
                    // result is persisted so the next sync lists it directly.
                    string rootFolderId = Config.RootFolderId;
                    if (string.IsNullOrWhiteSpace(rootFolderId))
                    {
                        var folder = await GoogleDriveCloudClient.EnsureRootFolderAsync(token);
                        rootFolderId = folder.FolderId;
                        lock (_lock) { _config.RootFolderId = folder.FolderId; _config.RootFolderWebUrl = folder.WebUrl; }
                        SaveConfig();
                    }

                    SyncStatusChanged?.Invoke(this, "Listando arquivos e subpastas no Google Drive...");
                    List<CloudDriveItem> rootContents;
                    // One retry per failure kind. UnauthorizedAccessException triggers a token
                    // refresh and a second listing, and KeyNotFoundException re-resolves the root
                    // folder before listing again. Any failure on the retry ends the cloud scan.
                    try
                    {
                        rootContents = await GoogleDriveCloudClient.ListFolderContentsAsync(token, rootFolderId);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        token = await EnsureValidGoogleTokenAsync();
                        rootContents = await GoogleDriveCloudClient.ListFolderContentsAsync(token, rootFolderId);
                    }
                    catch (KeyNotFoundException)
                    {
                        var folder = await GoogleDriveCloudClient.EnsureRootFolderAsync(token);
                        rootFolderId = folder.FolderId;
                        lock (_lock) { _config.RootFolderId = folder.FolderId; _config.RootFolderWebUrl = folder.WebUrl; }
                        SaveConfig();
                        rootContents = await GoogleDriveCloudClient.ListFolderContentsAsync(token, rootFolderId);
                    }

                    // Root level .rfa files (Category: General / Geral)
                    var rootRfas = rootContents.Where(c => !c.IsFolder && c.Name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase));
                    // Root-level files all get category "Geral". "Geral" is not added to
                    // categorySet here; the compile step adds it only if some item uses it.
                    foreach (var cloudFile in rootRfas)
                    {
                        if (BackupRegex.IsMatch(cloudFile.Name)) continue;
                        var item = await DownloadAndProcessCloudItemAsync(cloudFile, "Geral", CloudProviderType.GoogleDrive, token, thumbnailGenerator);
                        if (item != null) items.Add(item);
                    }

                    // Subfolder level .rfa files (Category: Subfolder Name)
                    var subFolders = rootContents.Where(c => c.IsFolder).ToList();
                    // Only one level of subfolders is listed remotely. Files nested deeper than a
                    // category folder are not collected in this branch.
                    foreach (var subFolder in subFolders)
                    {
                        // Dot-prefixed subfolders are skipped entirely, along with their files.
                        if (subFolder.Name.StartsWith(".")) continue;

                        string catName = subFolder.Name.Trim();
                        // The category is registered before its contents are listed, so an empty
                        // or unlistable subfolder still appears as a category.
                        categorySet.Add(catName);

                        SyncStatusChanged?.Invoke(this, $"Mapeando categoria '{catName}' no Google Drive...");
                        var subContents = await GoogleDriveCloudClient.ListFolderContentsAsync(token, subFolder.Id);
                        var subRfas = subContents.Where(c => !c.IsFolder && c.Name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase));

                        foreach (var cloudFile in subRfas)
                        {
                            if (BackupRegex.IsMatch(cloudFile.Name)) continue;
                            var item = await DownloadAndProcessCloudItemAsync(cloudFile, catName, CloudProviderType.GoogleDrive, token, thumbnailGenerator);
                            if (item != null) items.Add(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any error ends the cloud scan but keeps the items gathered so far. The local
                    // fallback and the catalog rebuild still run afterwards.
                    SyncStatusChanged?.Invoke(this, $"Aviso na nuvem: {ex.Message}. Verificando cache local...");
                }
            }
            else if (provider == CloudProviderType.Dropbox && !string.IsNullOrWhiteSpace(token))
            {
                // The token is refreshed first, and again if the listing reports it unauthorized.
                // Unlike Google, there is no recovery for a missing root folder.
                try
                {
                    token = await EnsureValidDropboxTokenAsync();
                    SyncStatusChanged?.Invoke(this, $"Listando arquivos na pasta /{DefaultFolderName} do Dropbox...");
                    List<CloudDriveItem> rootContents;
                    try
                    {
                        rootContents = await DropboxCloudClient.ListFolderContentsAsync(token, "/" + DefaultFolderName);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        token = await EnsureValidDropboxTokenAsync();
                        rootContents = await DropboxCloudClient.ListFolderContentsAsync(token, "/" + DefaultFolderName);
                    }

                    var rootRfas = rootContents.Where(e => !e.IsFolder && e.Name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase));
                    foreach (var cloudFile in rootRfas)
                    {
                        if (BackupRegex.IsMatch(cloudFile.Name)) continue;

                        // Standardized path naming: /.ALDADOR FAMILIAS/Category/File.rfa or just /.ALDADOR FAMILIAS/File.rfa
                        string category = "Geral";
                        // The category comes from the item's path. "/.ALDADOR
                        // FAMILIAS/Portas/P1.rfa" splits into three parts, giving category
                        // "Portas", while "/.ALDADOR FAMILIAS/P1.rfa" has two parts and stays
                        // "Geral".
                        var pathParts = cloudFile.Id.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        if (pathParts.Length > 2)
                        {
                            category = pathParts[1].Trim();
                            categorySet.Add(category);
                        }
                        var item = await DownloadAndProcessCloudItemAsync(cloudFile, category, CloudProviderType.Dropbox, token, thumbnailGenerator);
                        if (item != null) items.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    SyncStatusChanged?.Invoke(this, $"Aviso na nuvem: {ex.Message}. Verificando cache local...");
                }
            }

            // Try standard filesystem-mapped local cloud drives as double backup / desktop sync alternative
            string localCloudPath = ResolveLocalCloudFolderFallback(provider);
            // The local synced folder is always scanned when it exists, even after a successful
            // cloud scan. It adds files the cloud pass did not produce, and its errors are
            // swallowed.
            if (!string.IsNullOrWhiteSpace(localCloudPath) && Directory.Exists(localCloudPath))
            {
                try
                {
                    var dirInfo = new DirectoryInfo(localCloudPath);

                    // 1. Root level files
                    var rootLocalFiles = dirInfo.GetFiles("*.rfa", SearchOption.TopDirectoryOnly);
                    // A root file is skipped when any collected item already has the same file
                    // name, in any category.
                    foreach (var file in rootLocalFiles)
                    {
                        if (BackupRegex.IsMatch(file.Name)) continue;
                        if (!items.Any(i => string.Equals(i.FileName, file.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            var item = ProcessLocalFamilyFile(file, "Geral", localCloudPath, thumbnailGenerator);
                            if (item != null) items.Add(item);
                        }
                    }

                    // 2. Subdirectories level
                    var subDirs = dirInfo.GetDirectories();
                    foreach (var sub in subDirs)
                    {
                        // Hidden folders are skipped as well as dot-prefixed ones, which goes
                        // further than the cloud branch's check.
                        if (sub.Name.StartsWith(".") || (sub.Attributes & FileAttributes.Hidden) != 0) continue;
                        string category = sub.Name.Trim();
                        categorySet.Add(category);

                        // The search is recursive, so "Portas/Internas/P1.rfa" lands in category
                        // "Portas". Duplicates are matched on both file name and category, so the
                        // same name may appear in two categories.
                        var subFiles = sub.GetFiles("*.rfa", SearchOption.AllDirectories);
                        foreach (var file in subFiles)
                        {
                            if (BackupRegex.IsMatch(file.Name)) continue;
                            if (!items.Any(i => string.Equals(i.FileName, file.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(i.Category, category, StringComparison.OrdinalIgnoreCase)))
                            {
                                var item = ProcessLocalFamilyFile(file, category, localCloudPath, thumbnailGenerator);
                                if (item != null) items.Add(item);
                            }
                        }
                    }
                }
                catch { }
            }

            // Compile unique categories
            var compiledCategories = new List<string>();
            // "Geral" comes first when any item uses it, followed by the sorted set without
            // case-insensitive repeats. With root files plus subfolders "Portas" and "janelas",
            // the result is ["Geral", "janelas", "Portas"].
            if (items.Any(i => string.Equals(i.Category, "Geral", StringComparison.OrdinalIgnoreCase)))
            {
                compiledCategories.Add("Geral");
            }
            foreach (var cat in categorySet)
            {
                if (!compiledCategories.Contains(cat, StringComparer.OrdinalIgnoreCase))
                    compiledCategories.Add(cat);
            }

            lock (_lock)
            {
                // The catalog reference is swapped in one step under the lock, so readers see
                // either the old catalog or the complete new one.
                _catalog = new PersonalLibraryCatalog
                {
                    Provider = provider,
                    LastSyncedAtUtc = DateTime.UtcNow,
                    Categories = compiledCategories,
                    Items = items
                };
                _config.LastSyncedAtUtc = DateTime.UtcNow;
            }

            // Both files are saved before the completion status and LibraryChanged are raised, so
            // handlers that reload from disk see this run's result.
            SaveConfig();
            SaveCatalog();

            SyncStatusChanged?.Invoke(this, $"Sincronização concluída: {items.Count} família(s) em {compiledCategories.Count} categoria(s).");
            LibraryChanged?.Invoke(this, EventArgs.Empty);

            return _catalog;
        }

        /// <summary>
        /// Downloads the file into the Files cache unless a non-empty copy at least as new as the
        /// cloud file is already there, then
        /// assigns an id and resolves a thumbnail. Any exception yields null, and the caller drops
        /// that file.
        /// </summary>
        private async Task<PersonalFamilyItem> DownloadAndProcessCloudItemAsync(CloudDriveItem cloudItem, string category, CloudProviderType provider, string token, Func<string, string> thumbnailGenerator)
        {
            try
            {
                // Path.GetFileName strips any directory parts from the remote name, so the cache
                // path stays as Files/<category>/<name>. Two categories holding the same name keep
                // separate copies.
                string safeName = Path.GetFileName(cloudItem.Name);
                string localCachedFile = Path.Combine(_filesCacheDirectory, category, safeName);

                // Download if not cached locally, or if the cloud file changed after it was cached
                if (!File.Exists(localCachedFile) || new FileInfo(localCachedFile).Length == 0 || File.GetLastWriteTimeUtc(localCachedFile) < cloudItem.ModifiedTime)
                {
                    if (provider == CloudProviderType.GoogleDrive)
                    {
                        await GoogleDriveCloudClient.DownloadFileAsync(token, cloudItem.Id, localCachedFile);
                    }
                    else if (provider == CloudProviderType.Dropbox)
                    {
                        await DropboxCloudClient.DownloadFileAsync(token, cloudItem.Id, localCachedFile);
                    }
                }

                string name = Path.GetFileNameWithoutExtension(safeName);
                // The id hashes the remote id plus name, so it is the same across runs and names
                // the thumbnail file. Renaming the remote file changes the id and thus the
                // thumbnail name.
                string id = "pers_" + StableHash(cloudItem.Id + cloudItem.Name).ToString("X8");
                string expectedThumbPath = Path.Combine(_thumbsDirectory, id + ".png");

                string finalThumbPath = null;
                // An existing non-empty thumbnail is reused without calling the generator. The
                // generator only runs when the cached file exists, and its failure leaves the path
                // null.
                if (File.Exists(expectedThumbPath) && new FileInfo(expectedThumbPath).Length > 0)
                {
                    finalThumbPath = expectedThumbPath;
                }
                else if (File.Exists(localCachedFile) && thumbnailGenerator != null)
                {
                    try { finalThumbPath = thumbnailGenerator(localCachedFile); } catch { }
                }

                // The size comes from the cloud listing when positive, otherwise from the cached
                // file, otherwise 0. The modified time always comes from the cloud listing.
                return new PersonalFamilyItem
                {
                    Id = id,
                    Name = name,
                    FileName = safeName,
                    RelativePath = $"{category}/{safeName}",
                    Category = category,
                    FileSizeBytes = cloudItem.Size > 0 ? cloudItem.Size : (File.Exists(localCachedFile) ? new FileInfo(localCachedFile).Length : 0),
                    ModifiedAtUtc = cloudItem.ModifiedTime,
                    LocalCachedFilePath = localCachedFile,
                    ThumbnailPath = finalThumbPath ?? (File.Exists(expectedThumbPath) ? expectedThumbPath : null),
                    CloudProvider = provider
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a catalog entry for a file in the locally synced folder. That file itself serves
        /// as the cached copy, so nothing is downloaded.
        /// </summary>
        private PersonalFamilyItem ProcessLocalFamilyFile(FileInfo file, string category, string rootFolderPath, Func<string, string> thumbnailGenerator)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(file.Name);
                // The path is made relative to the fallback root. "...\.ALDADOR
                // FAMILIAS\Portas\P1.rfa" becomes "Portas\P1.rfa", keeping the platform separator,
                // unlike the "/"-joined paths of cloud items.
                string relPath = file.FullName.StartsWith(rootFolderPath, StringComparison.OrdinalIgnoreCase)
                    ? file.FullName.Substring(rootFolderPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    : file.Name;

                // Hashing the full path plus the size means a file whose size changes gets a new
                // id, and so a new thumbnail file name.
                string id = "pers_" + StableHash(file.FullName + file.Length.ToString()).ToString("X8");
                string expectedThumbPath = Path.Combine(_thumbsDirectory, id + ".png");

                string finalThumbPath = null;
                if (File.Exists(expectedThumbPath) && new FileInfo(expectedThumbPath).Length > 0)
                {
                    finalThumbPath = expectedThumbPath;
                }
                else if (thumbnailGenerator != null)
                {
                    // The generator receives the file's real path in the synced folder. Its
                    // exceptions are swallowed and leave no thumbnail.
                    try { finalThumbPath = thumbnailGenerator(file.FullName); } catch { }
                }

                return new PersonalFamilyItem
                {
                    Id = id,
                    Name = name,
                    FileName = file.Name,
                    RelativePath = relPath,
                    Category = category,
                    FileSizeBytes = file.Length,
                    ModifiedAtUtc = file.LastWriteTimeUtc,
                    LocalCachedFilePath = file.FullName, // It lives natively on user's desktop sync drive
                    ThumbnailPath = finalThumbPath ?? (File.Exists(expectedThumbPath) ? expectedThumbPath : null),
                    CloudProvider = Provider
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Hash that stays the same across process runs, so item ids and thumbnail names persist.
        /// </summary>
        private static int StableHash(string value)
        {
            // Folds each UTF-16 char in with XOR then multiplication, wrapping in 32-bit unsigned
            // arithmetic. A null input hashes the same as an empty string.
            unchecked
            {
                uint hash = 2166136261;
                foreach (char ch in value ?? string.Empty)
                {
                    hash ^= ch;
                    hash *= 16777619;
                }
                // Clearing the top bit keeps the result non-negative, so "X8" prints at most eight
                // hex digits. For example, 0x80000001 becomes 1, giving "pers_00000001".
                return (int)(hash & 0x7FFFFFFF);
            }
        }

        /// <summary>
        /// Returns the first existing local folder for the provider, or an empty string, which the
        /// caller treats as no fallback.
        /// </summary>
        private string ResolveLocalCloudFolderFallback(CloudProviderType provider)
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (provider == CloudProviderType.GoogleDrive)
            {
                // Google Drive Desktop single letter standard drives
                string[] candidateDrives = { "G", "H", "J", "F", "D" };
                // Drive letters are tried in the listed order, each with the Portuguese "Meu
                // Drive" before the English "My Drive"; the user-profile "Google Drive" folder is
                // tried last.
                foreach (var drive in candidateDrives)
                {
                    string pt = drive + ":\\Meu Drive\\" + DefaultFolderName;
                    if (Directory.Exists(pt)) return pt;
                    string en = drive + ":\\My Drive\\" + DefaultFolderName;
                    if (Directory.Exists(en)) return en;
                }
                string standard = Path.Combine(userProfile, "Google Drive", DefaultFolderName);
                if (Directory.Exists(standard)) return standard;
            }
            else if (provider == CloudProviderType.Dropbox)
            {
                string standard = Path.Combine(userProfile, "Dropbox", DefaultFolderName);
                if (Directory.Exists(standard)) return standard;
            }
            return string.Empty;
        }

        /// <summary>
        /// Calculates standard links pointing to the .ALDADOR FAMILIAS folder on the remote cloud platform.
        /// </summary>
        public string GetEffectiveCloudWebUrl()
        {
            // Precedence: the stored web URL, then a folder link built from RootFolderId for
            // Google, then a generic page for the provider. With no provider connected it returns
            // the Google Drive home page.
            lock (_lock)
            {
                if (!string.IsNullOrWhiteSpace(_config.RootFolderWebUrl))
                    return _config.RootFolderWebUrl;

                if (_config.Provider == CloudProviderType.GoogleDrive)
                {
                    if (!string.IsNullOrWhiteSpace(_config.RootFolderId))
                        return "https://drive.google.com/drive/folders/" + _config.RootFolderId;
                    return "https://drive.google.com/drive/my-drive";
                }
                else if (_config.Provider == CloudProviderType.Dropbox)
                {
                    return "https://www.dropbox.com/home/" + Uri.EscapeDataString(DefaultFolderName);
                }
                return "https://drive.google.com";
            }
        }

        /// <summary>
        /// Thread-safe way to retrieve currently available browse categories.
        /// </summary>
        public List<string> GetCategories()
        {
            lock (_lock)
            {
                // Returns a copy of the list, so callers can change it without affecting the
                // catalog or racing a sync's swap.
                return _catalog?.Categories?.ToList() ?? new List<string>();
            }
        }

        /// <summary>
        /// Thread-safe query of cached family lists with executor category filtering capability.
        /// </summary>
        public List<PersonalFamilyItem> GetFamilies(string category = null)
        {
            lock (_lock)
            {
                if (_catalog?.Items == null) return new List<PersonalFamilyItem>();
                // A blank category or "Todas", ignoring case, returns every item. Any other value
                // returns exact case-insensitive category matches, and unknown names give an empty
                // list.
                if (string.IsNullOrWhiteSpace(category) || category.Equals("Todas", StringComparison.OrdinalIgnoreCase))
                {
                    return _catalog.Items.ToList();
                }
                return _catalog.Items.Where(i => string.Equals(i.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }
    }
}
