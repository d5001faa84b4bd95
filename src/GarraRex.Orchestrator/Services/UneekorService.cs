using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GarraRex.Orchestrator.Services
{
    /// <summary>
    /// Launch-monitor health for the heartbeat's readiness gates. Every value is
    /// computed when read (the heartbeat reads them every 10 s), so no timer.
    /// </summary>
    public class UneekorService
    {
        // Camera processes of the sim stack (ApiService.SimProcessNames).
        private static readonly string[] CameraProcessNames = { "ZCAM", "z3cam", "EYEXOCam" };

        public bool LogFound => NewestLogUtc() != null;

        /// <summary>Age in seconds of the newest Uneekor *.log, -1 when there is none.</summary>
        public int LogAgeSec => NewestLogUtc() is DateTime t
            ? Math.Max(0, (int)(DateTime.UtcNow - t).TotalSeconds) : -1;

        public int CameraCount => CameraProcessNames.Sum(n =>
        {
            try { return Process.GetProcessesByName(n).Length; }
            catch { return 0; }
        });

        private static DateTime? NewestLogUtc()
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            DateTime? newest = null;
            foreach (var root in DiagnosticsCollector.ResolveUneekorPaths())
            {
                try
                {
                    foreach (var f in Directory.EnumerateFiles(root, "*.log", options))
                    {
                        var t = File.GetLastWriteTimeUtc(f);
                        if (newest == null || t > newest) newest = t;
                    }
                }
                catch { /* unreadable root — skip it */ }
            }
            return newest;
        }
    }
}
