/*
 * Holds the signed-in user for the whole add-in. Setting CurrentUser raises ProfileChanged, and
 * AuthStateChanged when the signed-in state flips. TryAutoLoginAsync signs in from the session
 * SessionStorageService kept from the last sign-in, refreshing the tokens first when the access
 * token has expired; RefreshProfileAsync re-reads the signed-in user's profile the same way. A
 * downgrade the user scheduled is kept only on this computer (downgrade_{uid}.json) and is put
 * back on every profile loaded for that user until its effective date passes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ALDADOR.Core.Models;
using Newtonsoft.Json;

namespace ALDADOR.Core.Services
{
    public class UserService
    {
        private static readonly Lazy<UserService> _instance = new Lazy<UserService>(() => new UserService());
        public static UserService Instance => _instance.Value;

        public event Action<UserProfile?>? ProfileChanged;
        public event Action<bool>? AuthStateChanged;

        private UserProfile? _currentUser;
        public UserProfile? CurrentUser
        {
            get => _currentUser;
            set
            {
                bool wasLoggedIn = IsLoggedIn;
                _currentUser = value;
                ProfileChanged?.Invoke(value);
                if (wasLoggedIn != IsLoggedIn) AuthStateChanged?.Invoke(IsLoggedIn);
            }
        }

        public bool IsLoggedIn => CurrentUser?.IsAuthenticated == true;

        public async Task<bool> TryAutoLoginAsync()
        {
            var profile = await LoadProfileFromSessionAsync();
            if (profile == null) return false;
            CurrentUser = profile;
            return true;
        }

        public async Task RefreshProfileAsync()
        {
            if (!IsLoggedIn) return;
            var profile = await LoadProfileFromSessionAsync();
            if (profile != null) CurrentUser = profile;
        }

        /// <summary>
        /// The profile of the stored session's user, or null when there is no session, its tokens
        /// cannot be refreshed, or the profile cannot be read.
        /// </summary>
        private static async Task<UserProfile?> LoadProfileFromSessionAsync()
        {
            var session = SessionStorageService.LoadSession();
            if (session == null || string.IsNullOrWhiteSpace(session.AccessToken)) return null;

            if (session.ExpiresAt <= DateTime.UtcNow)
            {
                if (!await SupabaseAuthService.RefreshSessionAsync()) return null;
                session = SessionStorageService.LoadSession();
                if (session == null) return null;
            }

            var profile = await SupabaseAuthService.GetProfileAsync(session.UserId, session.AccessToken);
            try
            {
                string path = GetDowngradePath(session.UserId);
                var saved = File.Exists(path) ? JsonConvert.DeserializeObject<UserProfile>(File.ReadAllText(path)) : null;
                if (profile != null && saved?.DowngradeEffectiveDate > DateTime.UtcNow)
                    (profile.ScheduledDowngradePlan, profile.DowngradeEffectiveDate) = (saved.ScheduledDowngradePlan, saved.DowngradeEffectiveDate);
            }
            catch (Exception)
            {
            }
            return profile;
        }

        /// <summary>
        /// Saves the user's scheduled downgrade (plan and effective date) beside the other
        /// per-user files; nothing is sent to the backend.
        /// </summary>
        public void SaveScheduledDowngrade(UserProfile user)
        {
            try
            {
                string path = GetDowngradePath(user.Id);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonConvert.SerializeObject(new { user.ScheduledDowngradePlan, user.DowngradeEffectiveDate }));
            }
            catch (Exception)
            {
            }
        }

        private static string GetDowngradePath(string userId) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALDADOR", $"downgrade_{userId}.json");
    }
}
