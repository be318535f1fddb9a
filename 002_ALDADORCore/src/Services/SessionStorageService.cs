/*
 * Keeps the signed-in Supabase session on disk under the roaming application data folder, so the
 * user stays signed in across Revit sessions. On Windows the file is protected for the current
 * user with the data protection API; elsewhere, where that API is not available, it is written as
 * plain JSON. The last e-mail that signed in is kept beside it to pre-fill the login box.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ALDADOR.Core.Services
{
    public class StoredSession
    {
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        /// <summary>UTC instant at which the access token stops being valid.</summary>
        public DateTime ExpiresAt { get; set; }
        public string? PlanType { get; set; }
    }

    public static class SessionStorageService
    {
        private static readonly object _lock = new object();

        private static string AldadorDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALDADOR");

        private static string SessionFilePath => Path.Combine(AldadorDir, "session.dat");
        private static string LastEmailFilePath => Path.Combine(AldadorDir, "last_email.txt");

        /// <summary>
        /// Returns the stored session, or null when none was saved or the file cannot be read.
        /// </summary>
        public static StoredSession? LoadSession()
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(SessionFilePath)) return null;
                    var bytes = Unprotect(File.ReadAllBytes(SessionFilePath));
                    return JsonConvert.DeserializeObject<StoredSession>(Encoding.UTF8.GetString(bytes));
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The stored session with an access token the backend still takes: within two minutes of
        /// ExpiresAt, or past it, the session is renewed first and read again. When it cannot be
        /// renewed, the stored session is returned as it is.
        /// </summary>
        public static async Task<StoredSession?> LoadValidSessionAsync()
        {
            var session = LoadSession();
            if (session != null && session.ExpiresAt <= DateTime.UtcNow.AddMinutes(2)
                && !string.IsNullOrWhiteSpace(session.RefreshToken) && await SupabaseAuthService.RefreshSessionAsync())
            {
                session = LoadSession();
            }
            return session;
        }

        public static void SaveSession(string accessToken, string refreshToken, string userId, string email, int expiresInSeconds)
        {
            SaveSession(new StoredSession
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                UserId = userId,
                Email = email,
                ExpiresAt = DateTime.UtcNow.AddSeconds(expiresInSeconds)
            });
        }

        public static void SaveSession(StoredSession session)
        {
            if (session == null) return;
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(AldadorDir);
                    var json = JsonConvert.SerializeObject(session);
                    File.WriteAllBytes(SessionFilePath, Protect(Encoding.UTF8.GetBytes(json)));
                    if (!string.IsNullOrWhiteSpace(session.Email))
                    {
                        File.WriteAllText(LastEmailFilePath, session.Email);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The e-mail of the last session saved, or an empty string.
        /// </summary>
        public static string GetLastEmail()
        {
            try
            {
                return File.Exists(LastEmailFilePath) ? File.ReadAllText(LastEmailFilePath).Trim() : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static byte[] Protect(byte[] data) =>
            OperatingSystem.IsWindows() ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser) : data;

        private static byte[] Unprotect(byte[] data) =>
            OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser) : data;
    }
}
