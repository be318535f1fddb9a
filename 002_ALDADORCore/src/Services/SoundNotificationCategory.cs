/*
 * Categories by which sound notifications are grouped, from Master through to Other.
 */
using System.Text.Json;

namespace ALDADOR.Core.Services
{
    public enum SoundNotificationCategory
    {
        Master,
        Billing,
        NewFamily,
        Announcement,
        Auth,
        FamilyLoaded,
        Tutorial,
        Other,
        PluginConnected,
        MaterialUpdated,
        Success
    }
}
