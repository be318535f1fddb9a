/*
 * Runs the stand-in backend from the command line until Ctrl+C:
 *   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:54321
 */
using ALDADOR.Stubs.Backend;

int at = Array.IndexOf(args, "--urls");
string url = at >= 0 && at + 1 < args.Length ? args[at + 1] : "http://127.0.0.1:54321";

await using var server = await BackendServer.StartAsync(url);
Console.WriteLine($"Stand-in backend listening on {server.BaseUrl} (set ALDADOR_SUPABASE_URL={server.BaseUrl}); Ctrl+C stops it.");

await server.WaitForShutdownAsync();
