/*
 * Stand-in for the backend's support and release data: the row rule of support_tickets (a user
 * sees, files and flags only their own tickets, by user_id or user_email; the support team changes
 * status and admin_notes server-side), and the plugin_versions list, whose seeded download_url
 * is a path on this server that becomes a full URL once the server knows its address.
 */
using Newtonsoft.Json.Linq;

namespace ALDADOR.Stubs.Backend;

public static class SupportApi
{
    public static void Map(WebApplication app, BackendState state)
    {
        Func<JObject, string?, bool> owner = (row, user) => user != null &&
            (row["user_id"]?.ToString() == user
             || string.Equals(row["user_email"]?.ToString(), state.Users.FirstOrDefault(u => u.Id == user)?.Email, StringComparison.OrdinalIgnoreCase));
        state.Policies["support_tickets"] = new TablePolicy
        {
            CanRead = owner,
            CanWrite = owner,
            CanInsert = (row, user) => user != null && row["user_id"]?.ToString() == user
        };
        state.Table("support_tickets");

        app.Lifetime.ApplicationStarted.Register(() =>
        {
            string baseUrl = app.Urls.First().TrimEnd('/');
            lock (state.Sync)
                foreach (var row in state.Table("plugin_versions"))
                    if (row["download_url"]?.ToString() is string url && url.StartsWith('/')) row["download_url"] = baseUrl + url;
        });
    }
}
