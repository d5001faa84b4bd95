/*
 * Holds fixed paths, delays, restart limits and timeouts as constants, plus settable properties
 * such as the sim id and keys that start with defaults. The config location sits under the local
 * application data folder. Reading ConfigFilePath goes through ConfigDir, which creates that
 * folder when missing, so even a plain existence check on the path creates the directory.
 */
using System;
using System.IO;
using System.Reflection;

namespace GarraRex.Orchestrator
{
    public static class Config
    {
        public const string UneekorLauncherPath = @"C:\Uneekor\Launcher\UneekorLauncher.exe";
        public const string GSProPath = @"C:\GSProV1\Core\GSP\GSPro.exe";
        public const int BootSequenceDelay = 10000; // 10 seconds in milliseconds
        public const int UneekorStabilizationDelay = 15000; // 15 seconds
        public const int GSProStabilizationDelay = 15000; // 15 seconds

        // Installer/Branding Constants
        public const string CompanyName = "LanleVik";
        public const string LogPath = @"C:\Logs\LanleVik\";
        public const string ServiceName = "LanleVikSupervisor";
        public const string UneekorLauncherProcess = "UneekorLauncher";
        public const string UneekorStartButtonName = "Start Now";

        // Multi-Monitor Config
        public const int TargetMonitorIndex = 0; // 0 = Primary, 1 = Secondary

        // Timeouts and restart limits
        public const int GlobalBootTimeoutSeconds = 300;
        public const int GSProFreezeTimeoutSeconds = 120;       // frozen-GSPro threshold
        public const int MaxGSProRelaunches = 3;
        public const int MaxFullStackRestarts = 3;
        /// <summary>
        /// The 2L forces long arithmetic: 2 * 1024 * 1024 * 1024 is 2147483648, one past
        /// int.MaxValue, so an int product would overflow.
        /// </summary>
        public const long MemoryCriticalBytes = 2L * 1024 * 1024 * 1024; // GSPro working-set ceiling (2 GB)
        public const string AdminOverrideKeys = "Ctrl+Shift+U";

        public static string Version
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                    return $"{version.Major}.{version.Minor}.{version.Build}";
                return "1.6.0";
            }
        }

        public static string ConfigDir
        {
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NorleVo");
                // Creating the folder here lets callers write the config file straight away
                // without making the folder first.
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string ConfigFilePath => Path.Combine(ConfigDir, "appsettings.json");

        public static string SimId { get; set; } = "1";

        public static string ApiBaseUrl { get; set; } = "https://portal.example";

        public static string LicenseKey { get; set; } = "";

        /// <summary>The X-Api-Key the local ResetApi wants (appsettings "ResetApiKey"); empty refuses every call.</summary>
        public static string ResetApiKey { get; set; } = "";
    }
}
