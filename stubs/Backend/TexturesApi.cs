/*
 * Stand-in for the backend's textures area: the public `textures` storage bucket holding each
 * texture's map images and metadata file (seed/storage/textures/...), and the record_texture_usage
 * database function, which adds one download (and one unique user on a first use) to a textures row.
 * The textures, asset_ratings, productivity_tips and featured_tool_cards tables come from the seed
 * and are open to every caller, anonymous included (the client writes the counters with the key
 * alone). Seed URLs start with {base}, replaced by the server's own address once it listens.
 */
using Newtonsoft.Json.Linq;

namespace ALDADOR.Stubs.Backend;

public static class TexturesApi
{
    public static void Map(WebApplication app, BackendState state)
    {
        lock (state.Sync) state.PublicBuckets.Add("textures");

        app.Lifetime.ApplicationStarted.Register(() =>
        {
            string baseUrl = app.Urls.First().TrimEnd('/');
            lock (state.Sync)
            {
                foreach (var value in state.Table("textures").SelectMany(row => row.Properties()).Select(p => p.Value).OfType<JValue>())
                    if (value.Value is string s && s.StartsWith("{base}")) value.Value = baseUrl + s.Substring("{base}".Length);
            }
        });

        state.Rpcs["record_texture_usage"] = ctx =>
        {
            string? id = ctx.Args["p_texture_id"]?.ToString();
            var row = ctx.State.Table("textures").FirstOrDefault(r => r["id"]?.ToString() == id);
            if (row != null)
            {
                row["downloads_count"] = (row.Value<int?>("downloads_count") ?? 0) + 1;
                if (ctx.Args.Value<bool?>("p_is_new_user") == true)
                    row["unique_users_count"] = (row.Value<int?>("unique_users_count") ?? 0) + 1;
            }
            return Results.NoContent();
        };
    }
}
