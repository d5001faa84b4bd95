using System;
using System.Linq;

namespace LanleVik.Core
{
    /// <summary>The Windows-startup entry launches the program with <c>--autostart</c>.</summary>
    public static class WindowsStartup
    {
        public static bool IsAutoStartLaunch(string[] args) =>
            args.Any(a => string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase));
    }
}
