using System.Runtime.CompilerServices;

namespace GarraRex.Orchestrator.Tests;

/// <summary>Points LocalApplicationData (XDG_DATA_HOME on Linux) and ApplicationData
/// (XDG_CONFIG_HOME) at a fresh temporary folder before any test runs. Only Linux honours
/// them, so elsewhere the tests would touch the bay's real folders: refuse to run.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A module initializer runs before any test in this assembly, so no test can reach the real
    /// folders first.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("The tests run on Linux only: elsewhere they would use this PC's real licence cache and log folders.");
        // A new Guid on each run keeps runs from sharing a licence cache or logs.
        var root = Path.Combine(Path.GetTempPath(), "garrarex-tests-" + Guid.NewGuid().ToString("N"));
        // GetFolderPath answers "" for a folder that doesn't exist yet, so create them.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "local")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "roaming")).FullName);
    }

    /// <summary>
    /// Read after Init, this gives the temporary local folder.
    /// </summary>
    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
