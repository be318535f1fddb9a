using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ALDADOR.Tests;

/// <summary>
/// Points the roaming application data folder (where every service keeps its files) at a fresh
/// temporary folder before any test touches a service.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string AppDataRoot = Path.Combine(Path.GetTempPath(), "aldador-tests-" + Guid.NewGuid().ToString("N"));

    public static string AldadorDir => Path.Combine(AppDataRoot, "ALDADOR");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(AppDataRoot);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppDataRoot);
    }
}
