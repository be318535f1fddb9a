/*
 * The in-app inbox: an active list and a trash list of NotificationItem, newest first, kept in a
 * JSON file per signed-in user (notifications_{uid|global}.json) under the roaming application
 * data folder. Every public member first follows the user of the stored session, reloading that
 * user's file when it changed. Each mutation saves the file and raises NotificationsChanged outside
 * the lock; background callers may add items, so the handlers marshal to their own thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALDADOR.Core.Models;
using Newtonsoft.Json;

namespace ALDADOR.Core.Services
{
    public class NotificationService
    {
        private static readonly Lazy<NotificationService> _instance = new Lazy<NotificationService>(() => new NotificationService());
        public static NotificationService Instance => _instance.Value;

        /// <summary>A paid plan is reminded from this many days before it ends.</summary>
        private const int ReminderDaysBeforeExpiry = 7;

        public event EventHandler? NotificationsChanged;

        private class NotificationStore
        {
            public List<NotificationItem> Active { get; set; } = new List<NotificationItem>();
            public List<NotificationItem> Trash { get; set; } = new List<NotificationItem>();
            /// <summary>
            /// Keys of the expiry reminders already given, one per plan and expiry date, and of the
            /// update notices, one per version.
            /// </summary>
            public List<string> RemindedKeys { get; set; } = new List<string>();
        }

        private readonly object _lock = new object();
        private NotificationStore _store = new NotificationStore();
        private string? _loadedUserId;
        private bool _isLoaded;

        public int UnreadCount
        {
            get { lock (_lock) { EnsureCurrentUser(); return _store.Active.Count(n => !n.IsRead); } }
        }

        public int TrashCount
        {
            get { lock (_lock) { EnsureCurrentUser(); return _store.Trash.Count; } }
        }

        public List<NotificationItem> GetNotifications()
        {
            lock (_lock) { EnsureCurrentUser(); return _store.Active.ToList(); }
        }

        public List<NotificationItem> GetTrashNotifications()
        {
            lock (_lock) { EnsureCurrentUser(); return _store.Trash.ToList(); }
        }

        public void AddNotification(NotificationItem item)
        {
            if (item == null) return;
            Mutate(s => s.Active.Insert(0, item));
        }

        public void MarkAsRead(string id) => Mutate(s => s.Active.Where(n => n.Id == id).ToList().ForEach(n => n.IsRead = true));

        public void MarkAllAsRead() => Mutate(s => s.Active.ForEach(n => n.IsRead = true));

        public void MoveToTrash(string id) => Mutate(s => Move(s.Active, s.Trash, n => n.Id == id));

        public void RestoreFromTrash(string id) => Mutate(s => Move(s.Trash, s.Active, n => n.Id == id));

        public void MoveAllToTrash() => Mutate(s => Move(s.Active, s.Trash, n => true));

        public void RestoreAllFromTrash() => Mutate(s => Move(s.Trash, s.Active, n => true));

        public void EmptyTrash() => Mutate(s => s.Trash.Clear());

        /// <summary>
        /// Saves and re-raises NotificationsChanged after a caller edited an item in place.
        /// </summary>
        public void NotifyChangedPublic() => Mutate(s => { });

        public void AddUpdateAvailableNotification(UpdateInfo update)
        {
            if (update == null) return;
            string key = $"update|{update.Version}";
            var item = new NotificationItem
            {
                Title = $"🚀 Nova versão disponível: {update.DisplayVersion}",
                Message = string.IsNullOrWhiteSpace(update.ReleaseNotes)
                    ? "Uma nova versão do ALDADOR está disponível."
                    : update.ReleaseNotes,
                Category = NotificationCategory.Update,
                ActionText = "⬇  Baixar Atualização",
                ActionType = "download_update",
                ActionPayload = update.DownloadUrl
            };

            AddOnce(key, item);
        }

        /// <summary>
        /// Adds one Billing reminder when a paid plan ends within a week or has ended. The reminder
        /// is keyed by plan and expiry date, so a later check with the same data adds nothing.
        /// </summary>
        public void CheckSubscriptionExpirationReminders(UserProfile? profile)
        {
            if (profile == null || !profile.PlanExpiresAt.HasValue) return;

            // An ended plan already reads as Free, so only a plan still running is checked for
            // being paid and close to its end.
            bool expired = profile.PlanExpiresAt.Value < DateTime.UtcNow;
            if (!expired && (!profile.IsEligibleForPro || profile.RemainingDays > ReminderDaysBeforeExpiry)) return;

            string key = $"{profile.Id}|{profile.PlanExpiresAt.Value:yyyy-MM-dd}|{(expired ? "expired" : "ending")}";
            var item = new NotificationItem
            {
                Title = expired ? "⚠️ Seu plano expirou" : "⏳ Seu plano está perto de expirar",
                Message = expired
                    ? $"Seu plano terminou em {profile.PlanExpiresAt.Value.ToLocalTime():dd/MM/yyyy}. Renove para continuar com acesso às famílias Pro."
                    : $"Seu plano {profile.PlanType} termina em {profile.RemainingDays} dia(s), em {profile.PlanExpiresAt.Value.ToLocalTime():dd/MM/yyyy}.",
                Category = NotificationCategory.Billing,
                ActionText = "Ver Planos",
                ActionType = "open_subscription"
            };

            AddOnce(key, item);
        }

        /// <summary>Adds the item unless one with the same key was given before.</summary>
        private void AddOnce(string key, NotificationItem item) => Mutate(s =>
        {
            if (s.RemindedKeys.Contains(key)) return;
            s.RemindedKeys.Add(key);
            s.Active.Insert(0, item);
        });

        private static void Move(List<NotificationItem> from, List<NotificationItem> to, Func<NotificationItem, bool> match)
        {
            var moved = from.Where(match).ToList();
            if (moved.Count == 0) return;
            from.RemoveAll(n => moved.Contains(n));
            to.AddRange(moved);
            to.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
        }

        private void Mutate(Action<NotificationStore> change)
        {
            lock (_lock)
            {
                EnsureCurrentUser();
                change(_store);
                Save();
            }
            NotificationsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void EnsureCurrentUser()
        {
            string? userId = SessionStorageService.LoadSession()?.UserId;
            if (_isLoaded && _loadedUserId == userId) return;
            _loadedUserId = userId;
            _isLoaded = true;
            _store = new NotificationStore();
            try
            {
                string path = GetStoragePath(userId);
                if (File.Exists(path))
                {
                    _store = JsonConvert.DeserializeObject<NotificationStore>(File.ReadAllText(path)) ?? new NotificationStore();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Save()
        {
            try
            {
                string path = GetStoragePath(_loadedUserId);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonConvert.SerializeObject(_store, Formatting.Indented));
            }
            catch (Exception)
            {
            }
        }

        private static string GetStoragePath(string? userId)
        {
            string safeUserId = string.IsNullOrWhiteSpace(userId) ? "global" : userId;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ALDADOR", $"notifications_{safeUserId}.json");
        }
    }
}
