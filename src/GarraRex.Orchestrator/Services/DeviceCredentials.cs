using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace GarraRex.Orchestrator.Services;

/// <summary>
/// Persistent device credential. The device token is protected with DPAPI
/// (CurrentUser scope) and stored as device.dat in the config directory, so it
/// is reused across restarts.
/// </summary>
public static class DeviceCredentials
{
    private static string FilePath => Path.Combine(Config.ConfigDir, "device.dat");

    public static void SaveToken(string token)
    {
        // A blank token is ignored, so any previously stored token stays in place.
        if (string.IsNullOrWhiteSpace(token)) return;
        try
        {
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
            File.WriteAllText(FilePath, Convert.ToBase64String(cipher));
            Log.Information("Device token stored (DPAPI-protected).");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to store device token");
        }
    }

    /// <summary>Returns the persisted token, or null if none/unreadable.</summary>
    public static string? LoadToken()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // Trim tolerates stray whitespace or a trailing newline; malformed Base64 throws
            // FormatException and also ends in null.
            var cipher = Convert.FromBase64String(File.ReadAllText(FilePath).Trim());
            // Only the same Windows user can decrypt this; under another account Unprotect throws,
            // which the catch turns into null.
            var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to read device token");
            return null;
        }
    }

    public static void Clear()
    {
        // Delete failures are swallowed, so the file may remain.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { /* best-effort */ }
    }
}
