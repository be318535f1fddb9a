/*
 * In-app notification record; two computed properties turn its timestamp into a relative label and
 * its category into a display icon.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace ALDADOR.Core.Models
{
    public class NotificationItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public NotificationCategory Category { get; set; } = NotificationCategory.Announcement;
        /// <summary>
        /// Local time, matching the DateTime.Now that RelativeTime subtracts from; a UTC value here
        /// would shift the label by the UTC offset.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public bool IsRead { get; set; } = false;
        public string? ActionText { get; set; }
        public string? ActionType { get; set; }
        public string? ActionPayload { get; set; }

        public string RelativeTime
        {
            get
            {
                var diff = DateTime.Now - Timestamp;
                // Thresholds are checked in order and the casts truncate. 90 min gives "Há 1 h",
                // 30 h gives "Ontem" and 3 days gives "Há 3 dias". A week or more shows the date.
                // A future timestamp gives a negative difference and reads "Agora mesmo".
                if (diff.TotalMinutes < 2) return "Agora mesmo";
                if (diff.TotalMinutes < 60) return $"Há {(int)diff.TotalMinutes} min";
                if (diff.TotalHours < 24) return $"Há {(int)diff.TotalHours} h";
                if (diff.TotalDays < 2) return "Ontem";
                if (diff.TotalDays < 7) return $"Há {(int)diff.TotalDays} dias";
                return Timestamp.ToString("dd/MM/yyyy");
            }
        }

        /// <summary>
        /// Only three categories get their own icon; Announcement and any other value fall to the
        /// default.
        /// </summary>
        public string CategoryIcon => Category switch
        {
            NotificationCategory.Families => "📦",
            NotificationCategory.Billing => "💳",
            NotificationCategory.Update => "🚀",
            _ => "📢"
        };
    }
}
