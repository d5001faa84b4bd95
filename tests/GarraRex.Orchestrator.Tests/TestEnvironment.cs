using System.Runtime.CompilerServices;

namespace GarraRex.Orchestrator.Tests;

/// <summary>Points LocalApplicationData (XDG_DATA_HOME on Linux) and ApplicationData
/// (XDG_CONFIG_HOME) at a fresh temporary folder before any test runs.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "garrarex-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
    }

    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
