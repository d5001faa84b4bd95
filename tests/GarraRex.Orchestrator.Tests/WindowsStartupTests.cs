using LanleVik.Core;
using Xunit;

namespace GarraRex.Orchestrator.Tests;

public class WindowsStartupTests
{
    [Fact]
    public void Only_the_autostart_flag_marks_a_windows_startup_launch()
    {
        Assert.True(WindowsStartup.IsAutoStartLaunch(new[] { "--autostart" }));
        Assert.False(WindowsStartup.IsAutoStartLaunch(Array.Empty<string>()));
        // Any other flag is not enough; only an exact "--autostart" argument counts.
        Assert.False(WindowsStartup.IsAutoStartLaunch(new[] { "--tray" }));
    }
}
