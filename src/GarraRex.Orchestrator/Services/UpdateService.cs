/*
 * Watches heartbeat JSON for a pending_update object and decides whether to install it now. If the
 * bay is idle or the backend deadline has passed, it downloads the installer and checks its size
 * and Windows signature. It then writes a hidden batch file that runs the installer and restarts
 * the current executable, and shuts this process down. HandleHeartbeatAsync does the gating and
 * records _activeVersion and _lastAttempt, then starts ApplyAsync without awaiting it. ApplyAsync
 * clears _activeVersion on every failure path, so a later heartbeat can try again once the
 * cooldown has passed. ReportStatus posts each stage to the backend.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;

namespace GarraRex.Orchestrator.Services
{
    /// <summary>
    /// Auto-update delivered through the existing heartbeat (no extra round-trip).
    /// The backend attaches pending_update {version,url,deadline} when this bay is behind.
    /// We wait for a quiet bay (no round in progress + no input for 10 min) -- or the
    /// backend's deadline, whichever comes first -- then download +
    /// silently install, report status, and relaunch through a detached batch.
    /// </summary>
    public class UpdateService
    {
        /// <summary>
        /// ReportStatus appends /api/updates/bay-status straight onto this value, so it is used
        /// exactly as given.
        /// </summary>
        private readonly string _apiBase;
        private readonly string _licenseKey;
        /// <summary>
        /// Used only for status posts; the installer download uses its own HttpClient with a
        /// 15-minute timeout.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// May be null; IsBayIdle then treats the bay as having no round in progress.
        /// </summary>
        private readonly GSProService _gspro;
        // How long the bay must be fully idle before we take the downtime to
        // update.
        private static readonly TimeSpan IdleInputThreshold = TimeSpan.FromMinutes(10);
        // Retry backoff after a failed/declined attempt so one offending bay
        // doesn't hammer the endpoint.
        private static readonly TimeSpan AttemptCooldown = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Version currently being applied, empty when none. It is set before ApplyAsync starts and
        /// cleared on failure, so repeated heartbeats for the same version are ignored while a
        /// download runs.
        /// </summary>
        private string _activeVersion = "";
        /// <summary>
        /// Starts at MinValue so the first eligible heartbeat passes the cooldown check. It is set
        /// only when an attempt actually starts, not when the attempt is deferred because the bay
        /// is busy.
        /// </summary>
        private DateTime _lastAttempt = DateTime.MinValue;

        public UpdateService(string apiBase, string licenseKey, HttpClient http, GSProService gspro)
        {
            _apiBase = apiBase;
            _licenseKey = licenseKey;
            _http = http;
            _gspro = gspro;
        }

        /// <summary>
        /// cbSize must be filled in before the call, and the field order matches the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        // Authenticode check of the downloaded installer (WinVerifyTrust, WINTRUST_ACTION_GENERIC_VERIFY_V2).
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_FILE_INFO { public uint cbStruct; public IntPtr pcwszFilePath, hFile, pgKnownSubject; }
        /// <summary>
        /// Field order mirrors the native layout; when dwUnionChoice selects a file, pFile must
        /// point to a pinned WINTRUST_FILE_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
            public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile;
            public uint dwStateAction; public IntPtr hWVTStateData, pwszURLReference;
            public uint dwProvFlags, dwUIContext; public IntPtr pSignatureSettings;
        }
        /// <summary>
        /// A return of 0 means trusted; IsSignatureTrusted treats every other value as untrusted.
        /// </summary>
        [DllImport("wintrust.dll")]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

        /// <summary>Called from each heartbeat response; acts only on a bay-targeted pending_update.</summary>
        public async Task HandleHeartbeatAsync(JsonElement response)
        {
            try
            {
                // Most heartbeats carry no such property, and the method returns silently.
                if (!response.TryGetProperty("pending_update", out var pu)) return;
                if (pu.ValueKind != JsonValueKind.Object) return;

                // Str yields "" for a missing or non-string value, so a numeric version is dropped
                // by the blank check below.
                var version = Str(pu, "version");
                var url = Str(pu, "url");
                var deadline = Str(pu, "deadline");
                if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(url)) return;

                // A case-insensitive match with the in-flight version prevents a second concurrent
                // apply.
                if (string.Equals(_activeVersion, version, StringComparison.OrdinalIgnoreCase)) return;

                // If the running binary already satisfies the target, report
                // 'applied' and stop.
                if (LocalVersionAtLeast(version))
                {
                    Log.Information("Auto-update: local {Local} already >= target {Target}; reporting applied.", GetLocalVersion(), version);
                    await ReportStatus("applied", null, GetLocalVersion());
                    return;
                }

                // Don't hammer on repeated failure.
                if ((DateTime.UtcNow - _lastAttempt) < AttemptCooldown) return;

                // Backend deadline forces apply even on a busy bay;
                // otherwise require a fully idle bay (10 min input quiet +
                // no round in progress).
                bool deadlineHit = TryParseUtc(deadline, out var dl) && DateTime.UtcNow >= dl;
                // A deadline in the past forces the apply even during a round; a missing or
                // unparseable deadline never forces anything, and the bay must then be idle.
                if (!IsBayIdle() && !deadlineHit)
                {
                    Log.Debug("Auto-update {Ver}: not idle yet (round active or recent input). Will retry.", version);
                    return;
                }

                // Both fields are set before the launch, so a heartbeat that arrives mid-download
                // stops at the _activeVersion check.
                _lastAttempt = DateTime.UtcNow;
                _activeVersion = version;
                // Not awaited: ApplyAsync catches its own exceptions, so the heartbeat caller
                // returns at once.
                _ = ApplyAsync(version, url);   // fire-and-forget
            }
            catch (Exception ex)
            {
                // Any exception is swallowed here so the heartbeat loop is unaffected.
                Log.Warning(ex, "UpdateService heartbeat handler failed");
            }
        }

        private async Task ApplyAsync(string version, string url)
        {
            try
            {
                await ReportStatus("downloading", null, null);

                var tempDir = Path.GetTempPath();
                // Files are named by version in the temp folder, so a retry of the same version
                // overwrites the earlier download through FileMode.Create.
                var installerPath = Path.Combine(tempDir, $"gsa-update-{version}.exe");
                var relaunchBat = Path.Combine(tempDir, $"gsa-update-{version}.bat");
                var logPath = Path.Combine(tempDir, $"gsa-update-{version}.log");

                // ResponseHeadersRead lets the body stream to disk in 64 KB chunks instead of
                // being buffered whole in memory.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
                using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        await ReportStatus("failed", $"download HTTP {(int)resp.StatusCode}");
                        _activeVersion = "";
                        return;
                    }
                    // Integrity: byte count must match the Content-Length the
                    // server sent. Catches a truncated transfer before we run
                    // the installer.
                    var expectedLen = resp.Content.Headers.ContentLength;
                    // Counts the bytes actually written, for comparison with the size floor and
                    // with Content-Length.
                    long got = 0;
                    using (var src = await resp.Content.ReadAsStreamAsync())
                    using (var dst = new FileStream(installerPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        var buf = new byte[65536];
                        int read;
                        while ((read = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, read);
                            got += read;
                        }
                    }
                    // Sanity floor: refuse an implausibly small installer outright.
                    if (got < 1048576)
                    {
                        // The floor is 1048576 bytes, which is 1 MiB. A 900,000-byte body fails
                        // here even if it matches Content-Length, because this check runs first.
                        await ReportStatus("failed", $"download too small ({got} bytes)");
                        _activeVersion = "";
                        return;
                    }
                    // When the server sends no Content-Length, expectedLen is null and only the
                    // size floor applies.
                    if (expectedLen.HasValue && got != expectedLen.Value)
                    {
                        await ReportStatus("failed", $"download size mismatch (got {got}, expected {expectedLen})");
                        _activeVersion = "";
                        return;
                    }
                    Log.Information("Auto-update {Ver}: downloaded {N} bytes -> {Path}", version, got, installerPath);
                }

                // Authenticity: only an installer whose signature Windows trusts is run.
                if (!IsSignatureTrusted(installerPath))
                {
                    await ReportStatus("failed", "installer signature not trusted");
                    _activeVersion = "";
                    return;
                }

                await ReportStatus("applying", null, null);

                // Captured before exit so the batch can start the same executable again; it is
                // empty if MainModule is unavailable.
                var cur = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                // The batch appends start and exit-code lines to logPath. The installer writes its
                // own log to logPath plus ".inno.log".
                var bat =
                    "@echo off\n" +
                    $"echo [%date% %time%] gsa auto-update start>>\"{logPath}\"\n" +
                    // Let the orchestrator exit first.
                    "timeout /t 3 /nobreak >nul\n" +
                    // Inno Setup: replaces the orchestrator binary silently.
                    $"\"{installerPath}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- " +
                    $"/CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /LOG=\"{logPath}.inno.log\"\n" +
                    $"echo [%date% %time%] gsa installer exit=%errorlevel%>>\"{logPath}\"\n" +
                    "timeout /t 2 /nobreak >nul\n" +
                    // Relaunch the orchestrator and exit cleanly.
                    $"start \"\" \"{cur}\"\n" +
                    "exit /b 0\n";

                System.IO.File.WriteAllText(relaunchBat, bat);
                // The doubled quotes keep the quoted batch path intact when cmd /c strips the
                // outer pair, so temp paths with spaces still work.
                var psi = new ProcessStartInfo("cmd.exe", $"/c \"\"{relaunchBat}\"\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // The process is not waited on; the batch keeps running after this orchestrator
                // exits.
                Process.Start(psi);

                Log.Warning("Auto-update {Ver}: detached installer batch; exiting orchestrator.", version);
                // Give the batch a beat to start, then exit the orchestrator so
                // the installer can replace us.
                await Task.Delay(500);

                // Shut the orchestrator down so its file locks release; if that
                // fails, exit the process outright.
                try
                {
                    // Logging is flushed before Shutdown, inside the UI dispatcher. If
                    // Application.Current is null, the null-conditional skips this and no exit is
                    // forced from here.
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        Serilog.Log.CloseAndFlush();
                        System.Windows.Application.Current.Shutdown();
                    });
                }
                catch { Environment.Exit(0); }
            }
            catch (Exception ex)
            {
                // Clearing the version lets a later heartbeat retry after AttemptCooldown.
                Log.Error(ex, "Auto-update apply failed");
                _activeVersion = "";
                // Reporting is guarded again so a failed report cannot escape the catch.
                try { await ReportStatus("failed", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns false when a round is active, when input is too recent, or when the native call
        /// throws. If GetLastInputInfo itself returns false, the input check is skipped and the
        /// result is true.
        /// </summary>
        private bool IsBayIdle()
        {
            // Never update while a round is in progress.
            if (_gspro?.RoundActive == true) return false;
            try
            {
                var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
                if (GetLastInputInfo(ref info))
                {
                    // The unchecked uint subtraction survives tick-count wraparound. For example,
                    // a tick count of 5 and a dwTime of 4294967290 gives 11 ms idle.
                    var idleMs = (long)unchecked((uint)Environment.TickCount - info.dwTime);
                    // IdleInputThreshold equals 600000 ms, so any input within the last ten
                    // minutes keeps the bay busy.
                    if (idleMs < IdleInputThreshold.TotalMilliseconds) return false;
                }
            }
            catch { return false; }
            return true;
        }

        private static bool IsSignatureTrusted(string path)
        {
            // The path is copied to unmanaged memory and the struct is pinned, so native pointers
            // stay valid during WinVerifyTrust. Both are released in finally.
            var pathPtr = Marshal.StringToHGlobalUni(path);
            var file = GCHandle.Alloc(new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = pathPtr }, GCHandleType.Pinned);
            try
            {
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = 2,      // WTD_UI_NONE
                    dwUnionChoice = 1,   // WTD_CHOICE_FILE
                    pFile = file.AddrOfPinnedObject(),
                };
                // A zero hwnd together with WTD_UI_NONE means the check never shows a dialog.
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally
            {
                file.Free();
                Marshal.FreeHGlobal(pathPtr);
            }
        }

        /// <summary>
        /// Sends the license key both in the JSON body and in the query string, and adds a device
        /// token header when one loads. Failures are logged only at Debug and the response status
        /// is not checked, so reporting never blocks an update.
        /// </summary>
        private async Task ReportStatus(string status, string? error, string? appliedVersion = null)
        {
            try
            {
                var payload = JsonSerializer.Serialize(new { key = _licenseKey, status, error, applied_version = appliedVersion });
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBase}/api/updates/bay-status?key={Uri.EscapeDataString(_licenseKey)}");
                req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                try
                {
                    // If loading the token throws, the request is still sent, just without the
                    // header.
                    var tok = DeviceCredentials.LoadToken();
                    if (!string.IsNullOrEmpty(tok))
                        req.Headers.Add("X-Device-Token", tok);
                }
                catch { }
                await _http.SendAsync(req);
            }
            catch (Exception ex) { Log.Debug("ReportStatus failed: {Msg}", ex.Message); }
        }

        private static string Str(JsonElement el, string prop)
        {
            // A null string value collapses to "", the same as a missing property.
            if (el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString() ?? "";
            return "";
        }

        internal static bool TryParseUtc(string? s, out DateTime utc)
        {
            utc = default;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // A string with no zone is taken as UTC; a string with an offset is converted to UTC.
            return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out utc);
        }

        // Entry assembly version as Major.Minor.Build.
        private static string GetLocalVersion()
        {
            try
            {
                var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
                return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { return "0.0.0"; }
        }

        // Backend versions may be 3-part (6.4.9); .NET's Version needs 2..4.
        private static bool LocalVersionAtLeast(string target)
        {
            try
            {
                // An unparseable target returns false, so the update goes ahead rather than being
                // marked applied.
                if (!Version.TryParse(NormalizeVer(target), out var want)) return false;
                var have = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
                return have != null && have >= want;
            }
            catch { return false; }
        }

        private static string NormalizeVer(string s)
        {
            // Pads with zero parts to at least three: "6" becomes "6.0.0" and "6.4" becomes
            // "6.4.0". Longer strings are left unchanged.
            var p = (s ?? "").Split('.');
            while (p.Length < 3) p = p.Concat(new[] { "0" }).ToArray();
            return string.Join(".", p);
        }
    }
}
