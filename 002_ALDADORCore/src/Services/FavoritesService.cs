/*
 * Favourite families (by asset code) and favourite materials (by texture id) of the signed-in user,
 * kept in a JSON file per user (favorites_{uid|global}.json) under the roaming application data
 * folder. InitializeForCurrentUser reloads the file when the stored session's user changed. A
 * toggle flips one entry, saves the file and raises FavoritesChanged or MaterialFavoritesChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ALDADOR.Core.Services
{
    /// <summary>
    /// Everything below lives in one shared instance reached through Instance, so all pages read
    /// and toggle the same sets, and the first access already loads the stored session's file
    /// through the constructor.
    /// </summary>
    public class FavoritesService
    {
        private static readonly Lazy<FavoritesService> _instance = new Lazy<FavoritesService>(() => new FavoritesService());
        public static FavoritesService Instance => _instance.Value;

        public event EventHandler? FavoritesChanged;
        public event EventHandler? MaterialFavoritesChanged;

        /// <summary>
        /// The shape written to and read from the JSON file, with one set for family asset codes
        /// and one for texture ids, both created with a case-insensitive comparer.
        /// </summary>
        private class FavoritesData
        {
            public HashSet<string> Families { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Materials { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Guards _data, _currentUserId and _isLoaded, so a reload and a toggle never interleave.
        /// </summary>
        private readonly object _lock = new object();
        private FavoritesData _data = new FavoritesData();
        private string? _currentUserId;
        private bool _isLoaded;

        public FavoritesService()
        {
            InitializeForCurrentUser();
        }

        public void InitializeForCurrentUser()
        {
            // The session is read before taking the lock, so the file read for it does not hold up
            // other callers.
            string? userId = SessionStorageService.LoadSession()?.UserId;
            lock (_lock)
            {
                // Only a change of user reloads; the first call always loads because _isLoaded
                // starts false, and a signed-out user (null id) stays on the same file.
                if (_isLoaded && _currentUserId == userId) return;
                _currentUserId = userId;
                _isLoaded = true;
                // Reset before reading, so a missing or unreadable file leaves empty sets rather
                // than the previous user's favourites.
                _data = new FavoritesData();
                try
                {
                    string path = GetStoragePath(userId);
                    if (File.Exists(path))
                    {
                        _data = JsonConvert.DeserializeObject<FavoritesData>(File.ReadAllText(path)) ?? new FavoritesData();
                    }
                }
                catch (Exception)
                {
                }
            }
            // Raised only after an actual reload and outside the lock, so pages redraw both
            // favourite lists for the new user.
            FavoritesChanged?.Invoke(this, EventArgs.Empty);
            MaterialFavoritesChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsFavorite(string assetCode)
        {
            // A null or empty code is never a favourite.
            lock (_lock) { return !string.IsNullOrEmpty(assetCode) && _data.Families.Contains(assetCode); }
        }

        public bool IsMaterialFavorite(string textureId)
        {
            lock (_lock) { return !string.IsNullOrEmpty(textureId) && _data.Materials.Contains(textureId); }
        }

        /// <summary>Returns whether the family is a favourite after the toggle.</summary>
        public Task<bool> ToggleFavoriteAsync(string assetCode)
        {
            bool isFavorite = Toggle(d => d.Families, assetCode);
            FavoritesChanged?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(isFavorite);
        }

        /// <summary>Returns whether the material is a favourite after the toggle.</summary>
        public Task<bool> ToggleMaterialFavoriteAsync(string textureId)
        {
            bool isFavorite = Toggle(d => d.Materials, textureId);
            MaterialFavoritesChanged?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(isFavorite);
        }

        /// <summary>
        /// Shared by both toggles; the selector picks which set changes, and the whole data object
        /// is saved.
        /// </summary>
        private bool Toggle(Func<FavoritesData, HashSet<string>> select, string key)
        {
            lock (_lock)
            {
                var set = select(_data);
                // Add succeeds when the key is absent, giving true; when present, Add fails and
                // Remove succeeds, giving !true, that is false, so two calls with "A1" give true
                // and then false.
                bool isFavorite = set.Add(key) || !set.Remove(key);
                // A failed write is ignored: the toggle stays in memory and reaches the file only
                // with the next successful save.
                try
                {
                    string path = GetStoragePath(_currentUserId);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, JsonConvert.SerializeObject(_data, Formatting.Indented));
                }
                catch (Exception)
                {
                }
                return isFavorite;
            }
        }

        private static string GetStoragePath(string? userId)
        {
            // A blank or null id shares the "global" file; id "abc" gives favorites_abc.json in
            // the ALDADOR folder.
            string safeUserId = string.IsNullOrWhiteSpace(userId) ? "global" : userId;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALDADOR", $"favorites_{safeUserId}.json");
        }
    }
}
