/*
 * Backend endpoint URL and anonymous client key, compiled in as constants.
 */
namespace ALDADOR.Core.Services
{
    public static class SupabaseConfig
    {
        public const string Url = "https://backend-project.example";
        public const string AnonKey = "YOUR_SUPABASE_ANON_KEY";
    }
}
