/*
 * Backend endpoint URL and anonymous client key. The URL is read once from the ALDADOR_SUPABASE_URL
 * environment variable (a trailing slash is dropped) and defaults to the compiled-in address.
 */
namespace ALDADOR.Core.Services
{
    public static class SupabaseConfig
    {
        public static string Url { get; } = (System.Environment.GetEnvironmentVariable("ALDADOR_SUPABASE_URL") ?? "https://backend-project.example").TrimEnd('/');
        public const string AnonKey = "YOUR_SUPABASE_ANON_KEY";
    }
}
