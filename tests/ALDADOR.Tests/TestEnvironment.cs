using System.Runtime.CompilerServices;
using ALDADOR.Core.Services;
using ALDADOR.Stubs.Backend;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ALDADOR.Tests;

/// <summary>
/// Points the roaming application data folder (where every service keeps its files) at a fresh
/// temporary folder, and starts the stand-in backend on a free local port with every backend
/// setting pointed at it, before any test touches a service (the settings are read once).
/// </summary>
internal static class TestEnvironment
{
    public static readonly string AppDataRoot = Path.Combine(Path.GetTempPath(), "aldador-tests-" + Guid.NewGuid().ToString("N"));

    public static string AldadorDir => Path.Combine(AppDataRoot, "ALDADOR");

    public static BackendServer Backend { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(AppDataRoot);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppDataRoot);

        Backend = BackendServer.StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult();
        foreach (var setting in new[] { "ALDADOR_SUPABASE_URL", "ALDADOR_MERCADOPAGO_URL", "ALDADOR_GOOGLE_URL", "ALDADOR_DROPBOX_URL" })
            Environment.SetEnvironmentVariable(setting, Backend.BaseUrl);
    }

    /// <summary>The access token's hour has passed: the server no longer takes it and the stored session says so.</summary>
    public static void ExpireStoredSession()
    {
        var stored = SessionStorageService.LoadSession()!;
        Backend.State.ExpireAccessToken(stored.AccessToken);
        stored.ExpiresAt = DateTime.UtcNow.AddMinutes(-5);
        SessionStorageService.SaveSession(stored);
    }
}
