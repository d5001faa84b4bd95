using System;
using System.IO;
using System.Text.Json;
using Serilog;

namespace GarraRex.Orchestrator.Services
{
    /// <summary>
    /// Offline grace cache for the license / machine-provision check.
    ///
    /// A successful validation is saved together with a grace window in days.
    /// When the license server can't be reached, a cached entry that matches
    /// the current license key and hardware id and is still within its grace
    /// window lets the PC keep going as if valid. The next successful check
    /// replaces the cache.
    /// </summary>
    public static class LicenseCache
    {
        public const int DefaultGraceDays = 3;

        private static string FilePath => Path.Combine(Config.ConfigDir, "license.cache.json");

        public static void Save(string? licenseKey, string hardwareId, string? machineName, int? graceDays = null)
        {
            // Blank input writes nothing and leaves any earlier cache in place.
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(hardwareId))
                return;
            try
            {
                var entry = new Entry
                {
                    LicenseKey = licenseKey!,
                    HardwareId = hardwareId,
                    MachineName = machineName ?? "",
                    ValidatedAtUtc = DateTime.UtcNow,
                    GraceDays = graceDays ?? DefaultGraceDays
                };
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // The file holds a single entry; each save replaces the previous one.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(entry,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to write license cache");
            }
        }

        public static Entry? Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // A missing, unreadable or corrupt file all come back as null, meaning no grace.
                return JsonSerializer.Deserialize<Entry>(File.ReadAllText(FilePath));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to read license cache");
                return null;
            }
        }

        public static void Clear()
        {
            try
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
                Log.Information("License cache cleared (explicit server rejection).");
            }
            catch { }
        }

        /// <summary>
        /// True if a cached license is still in its grace window AND matches the
        /// current license key / hardware id.
        /// </summary>
        public static bool IsWithinGrace(string? licenseKey, string hardwareId, out TimeSpan remaining)
        {
            remaining = TimeSpan.Zero;
            var entry = Load();
            if (entry is null) return false;
            // Ordinal, case-sensitive match, so a changed key or hardware id ends the grace at
            // once.
            if (!string.Equals(entry.LicenseKey, licenseKey, StringComparison.Ordinal)) return false;
            if (!string.Equals(entry.HardwareId, hardwareId, StringComparison.Ordinal)) return false;

            // A stored grace of zero or less still yields a one-day window; e.g. GraceDays 0 gives
            // 1 day, GraceDays 5 gives 5 days.
            var window = TimeSpan.FromDays(Math.Max(1, entry.GraceDays));
            var since = DateTime.UtcNow - entry.ValidatedAtUtc;
            if (since < window)
            {
                // E.g. validated 1 day ago with a 3-day window leaves 2 days.
                remaining = window - since;
                return true;
            }
            return false;
        }

        public class Entry
        {
            public string LicenseKey { get; set; } = "";
            public string HardwareId { get; set; } = "";
            public string MachineName { get; set; } = "";
            public DateTime ValidatedAtUtc { get; set; }
            /// <summary>
            /// Applies when the JSON has no GraceDays field.
            /// </summary>
            public int GraceDays { get; set; } = DefaultGraceDays;
        }
    }
}
