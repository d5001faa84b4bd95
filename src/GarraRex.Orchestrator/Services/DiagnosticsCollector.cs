/*
 * Builds a diagnostics zip for one bundle id and posts it to the server. RunAsync creates a temp
 * folder named after the bundle and walks the requested sources in order. Each helper copies or
 * generates files into its own subfolder, adds their size to a running byte total passed by ref,
 * and appends lines to an index list that is later saved as index.txt. Once the total reaches 50
 * MB, the remaining sources are not collected. The folder is then zipped, and UploadBundle sends
 * it along with the stored device token; if anything throws, an error-only upload is attempted
 * instead, and the temp folder and zip are removed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace GarraRex.Orchestrator.Services;

/// <summary>
/// Collects the selected diagnostic sources (GSA, Uneekor and GSPro logs, event logs,
/// custom paths, device inventory, minidumps and the active stack profile) into a zip
/// capped at 50 MB and uploads it to the diagnostics endpoint.
/// </summary>
public class DiagnosticsCollector
{
    /// <summary>
    /// 50 * 1024 * 1024 = 52,428,800 bytes, compared with the running total of uncompressed bytes
    /// gathered, not with the final zip size.
    /// </summary>
    private const long MaxBundleBytes = 50 * 1024 * 1024;   // 50 MB hard cap on the zip
    /// <summary>
    /// TryCopy skips any single file larger than 26,214,400 bytes instead of truncating it, so one
    /// oversized log cannot take half the budget.
    /// </summary>
    private const long MaxSingleFileBytes = 25 * 1024 * 1024; // skip a single runaway file

    private readonly string _apiBase;
    private readonly string _licenseKey;
    private readonly HttpClient _http;

    /// <summary>
    /// Stores the values without checking them; they are only used when UploadBundle builds and
    /// sends the request.
    /// </summary>
    public DiagnosticsCollector(string apiBase, string licenseKey, HttpClient http)
    {
        _apiBase = apiBase;
        _licenseKey = licenseKey;
        _http = http;
    }

    /// <summary>
    /// Sources are matched case-insensitively, hours below 1 count as 1, and a null or empty
    /// bundleId returns before anything is collected or uploaded.
    /// </summary>
    public async Task RunAsync(string bundleId, string[] sources, string[] customPaths, bool withDeviceInventory, int hours)
    {
        if (string.IsNullOrEmpty(bundleId)) return;
        // Example: hours = 24 at 12:00 UTC gives a cutoff of 12:00 UTC the previous day; hours = 0
        // or negative becomes a one-hour window.
        var cutoff = DateTime.UtcNow.AddHours(-Math.Max(1, hours));

        // Both temp names contain the bundle id, so different bundles use different paths; a
        // leftover folder with the same id is wiped before collection starts.
        var tmpDir = Path.Combine(Path.GetTempPath(), "gsa-diag-" + bundleId);
        var zipPath = Path.Combine(Path.GetTempPath(), "gsa-diag-" + bundleId + ".zip");
        try
        {
            if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
            Directory.CreateDirectory(tmpDir);

            // These are the header lines of index.txt; each helper then appends its summary or an
            // [empty], [skip], [err] or [stop] line, so the file records what was left out and
            // why.
            var index = new List<string>
            {
                $"Diagnostic bundle {bundleId}",
                $"Captured (UTC): {DateTime.UtcNow:o}",
                $"Cutoff (UTC):   {cutoff:o}",
                $"Sources:        {string.Join(", ", sources ?? Array.Empty<string>())}",
            };

            long totalBytes = 0;

            // A null sources array is treated as empty, so only custom paths, inventory, minidumps
            // and the profile can end up in the bundle.
            foreach (var s in sources ?? System.Array.Empty<string>())
            {
                switch (s.ToLowerInvariant())
                {
                    case "gsa":
                        Add(tmpDir, "gsa", ResolveGsaPaths(), cutoff, ref totalBytes, index);
                        break;
                    case "uneekor":
                        Add(tmpDir, "uneekor", ResolveUneekorPaths(), cutoff, ref totalBytes, index);
                        break;
                    case "gspro":
                        Add(tmpDir, "gspro", ResolveGsproPaths(), cutoff, ref totalBytes, index);
                        break;
                    case "event_logs":
                        AddEventLogs(tmpDir, hours, ref totalBytes, index);
                        break;
                    default:
                        index.Add($"[skip] unknown source '{s}'");
                        break;
                }
                // The cap is checked after each source has finished, so one source may stop
                // partway through (Add returns early) and the loop then ends here.
                if (totalBytes >= MaxBundleBytes) { index.Add("[stop] hit 50 MB cap"); break; }
            }

            // Custom entries may be files or directories; Add copies files directly and walks
            // directories for the log patterns.
            if (customPaths is { Length: > 0 } && totalBytes < MaxBundleBytes)
                Add(tmpDir, "custom", customPaths.ToList(), cutoff, ref totalBytes, index);

            if (withDeviceInventory && totalBytes < MaxBundleBytes)
                AddDeviceInventory(tmpDir, ref totalBytes, index);

            // Recent minidumps, plus the stack profile currently in effect.
            if (totalBytes < MaxBundleBytes) AddMinidumps(tmpDir, cutoff, ref totalBytes, index);
            // The profile is written even after the cap is reached and is not counted in
            // totalBytes; a serialization failure becomes an index line instead of aborting the
            // bundle.
            try
            {
                var json = JsonSerializer.Serialize(StackProfile.Current, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(Path.Combine(tmpDir, "stack_profile.json"), json);
                index.Add("stack_profile.json (active StackProfile.Current)");
            }
            catch (Exception ex)
            {
                index.Add("[err] stack profile dump failed: " + ex.Message);
            }

            // Written after every helper has run, so it contains all of their lines.
            File.WriteAllLines(Path.Combine(tmpDir, "index.txt"), index);

            if (File.Exists(zipPath)) File.Delete(zipPath);
            // With includeBaseDirectory false, the subfolders and index.txt sit at the root of the
            // zip.
            ZipFile.CreateFromDirectory(tmpDir, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);

            // Passing a null errorHeader selects the zip-upload branch of UploadBundle.
            await UploadBundle(bundleId, zipPath, errorHeader: null);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Diagnostics collection failed for bundle {Id}", bundleId);
            // The server still learns about the failed bundle through an error-only request
            // carrying the exception message; if that request also fails it is ignored, and
            // RunAsync completes normally.
            try { await UploadBundle(bundleId, null, ex.Message); } catch { }
        }
        finally
        {
            // Runs after both success and failure; deletion errors, such as a file that is still
            // locked, are swallowed.
            try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch { }
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
        }
    }

    // ── Path resolution ───────────────────────────────────────────────────
    private static List<string> ResolveGsaPaths()
    {
        // Unlike the other two resolvers, this list is not filtered by existence, so Add never
        // reports it as [empty]; directories that do not exist are passed over inside Add.
        var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var cad = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The log dir has changed across releases, so every known location is included.
        return new List<string>
        {
            Path.Combine(lad, "GolfSimPro", "logs"),                  // %LOCALAPPDATA%\GolfSimPro\logs
            Path.Combine(lad, "GolfSimulatorAutomation", "logs"),     // renamed dir — newer installs
            Path.Combine(cad, "GolfSimulatorAutomation", "logs"),     // machine-wide
            Path.Combine(cad, "GolfSimPro", "logs"),                  // older installs
            Path.Combine(lad, "NorleVo", "logs"),                     // App.LogDir — this program's own log
        };
    }

    /// <summary>
    /// Returns the fixed roots plus the folder of the configured launch-monitor exe, keeping only
    /// directories that exist.
    /// </summary>
    internal static List<string> ResolveUneekorPaths()
    {
        // UneekorEYE is installed in a variety of locations, so we walk a list of
        // known roots plus the directory of the configured launch monitor exe.
        var roots = new List<string>();

        var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var ad  = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        roots.AddRange(new[]
        {
            Path.Combine(lad, "UneekorEYE"),
            Path.Combine(lad, "Uneekor"),
            Path.Combine(ad, "UneekorEYE"),
            @"C:\Uneekor",
            @"C:\Program Files\Uneekor",
            @"C:\Program Files (x86)\Uneekor",
        });

        // An exe given as a bare file name yields an empty directory name, which the final filter
        // drops; exceptions from a malformed path are swallowed so a bad profile value cannot stop
        // collection.
        var configuredExe = StackProfile.Current.LaunchMonitor.Exe;
        if (!string.IsNullOrEmpty(configuredExe))
        {
            try { roots.Add(Path.GetDirectoryName(configuredExe) ?? ""); } catch { }
        }

        // Distinct uses the default case-sensitive comparer, so one folder spelled in two cases
        // stays twice; Add's seen set keeps its files from being copied twice.
        return roots.Where(r => !string.IsNullOrWhiteSpace(r) && Directory.Exists(r)).Distinct().ToList();
    }

    /// <summary>
    /// Works the same way as ResolveUneekorPaths but uses the game exe from the profile; one fixed
    /// root lies inside another, and Add's seen set handles files reached through both.
    /// </summary>
    private static List<string> ResolveGsproPaths()
    {
        // GSPro keeps its logs and settings in a few well-known per-user and
        // per-machine locations, plus the directory of the configured game exe.
        var roots = new List<string>();
        var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var ad = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        roots.AddRange(new[]
        {
            Path.Combine(lad, "GSPro"),
            Path.Combine(ad, "GSPro"),
            Path.Combine(lad, "GSPconnect"),
            Path.Combine(ad, "GSPconnect"),
            @"C:\GSPro",
            @"C:\GSPro\Core\GSP\Logs",
            @"C:\Program Files\GSPro",
            @"C:\Program Files (x86)\GSPro",
        });

        var configuredExe = StackProfile.Current.Game.Exe;
        if (!string.IsNullOrEmpty(configuredExe))
        {
            try { roots.Add(Path.GetDirectoryName(configuredExe) ?? ""); } catch { }
        }

        return roots.Where(r => !string.IsNullOrWhiteSpace(r) && Directory.Exists(r)).Distinct().ToList();
    }

    // ── Filesystem copy ───────────────────────────────────────────────────
    private static void Add(string outDir, string subdir, List<string> roots, DateTime cutoff, ref long totalBytes, List<string> index)
    {
        // An empty list means the resolver found nothing on this machine; the subfolder is not
        // created in that case.
        if (roots.Count == 0)
        {
            index.Add($"[empty] {subdir}: no known paths found on this PC");
            return;
        }
        var dest = Path.Combine(outDir, subdir);
        Directory.CreateDirectory(dest);
        var copied = 0;
        long localBytes = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // a root nested in another is walked twice

        foreach (var root in roots)
        {
            try
            {
                // A root that is a single file (possible for custom paths) goes straight through
                // TryCopy with the same cutoff and size checks.
                if (File.Exists(root))
                {
                    if (TryCopy(root, dest, cutoff, ref totalBytes, ref localBytes)) copied++;
                    continue;
                }
                if (!Directory.Exists(root)) continue;

                // Pull log/text/csv files.
                foreach (var pat in new[] { "*.log", "*.txt", "*.cr_log", "*.csv" })
                {
                    // With AllDirectories, each pattern walks the whole tree again, so a root is
                    // scanned four times. An access-denied subfolder throws out of the
                    // enumeration, which abandons the rest of that root, logs an [err] line and
                    // moves on to the next root.
                    foreach (var f in Directory.EnumerateFiles(root, pat, SearchOption.AllDirectories))
                    {
                        // Once the whole bundle reaches the cap, this source ends at once and its
                        // summary line is not written.
                        if (totalBytes >= MaxBundleBytes)
                        {
                            index.Add($"[stop] {subdir} truncated at 50 MB cap");
                            return;
                        }
                        // seen.Add runs first, so a path already visited under an earlier root or
                        // pattern is skipped before any copy.
                        if (seen.Add(f) && TryCopy(f, dest, cutoff, ref totalBytes, ref localBytes)) copied++;
                    }
                }
            }
            catch (Exception ex)
            {
                index.Add($"[err] {subdir}: {root}: {ex.Message}");
            }
        }

        // The KB figure uses integer division, so 1,500 bytes is shown as 1 KB.
        index.Add($"{subdir}: {copied} file(s), {localBytes / 1024} KB");
    }

    /// <summary>
    /// Returns false, without recording why, for files that are missing, older than the cutoff,
    /// oversized or over budget, and on any copy error; only a successful copy moves both counters.
    /// </summary>
    private static bool TryCopy(string src, string dstDir, DateTime cutoff, ref long totalBytes, ref long localBytes)
    {
        try
        {
            var fi = new FileInfo(src);
            // Filtering on the last write time keeps a log that is still being appended to and
            // skips older rotated logs.
            if (!fi.Exists || fi.LastWriteTimeUtc < cutoff) return false;
            if (fi.Length > MaxSingleFileBytes) return false;
            // Example: with 50,000,000 bytes gathered, a 3,000,000-byte file would reach
            // 53,000,000, above 52,428,800, and is skipped, but a smaller file found later may
            // still fit.
            if (totalBytes + fi.Length > MaxBundleBytes) return false;

            // Files from different sub-dirs can share a name, so the copy is
            // prefixed with a hash of the full source path.
            var prefix = (src.GetHashCode() & 0x7fffffff).ToString("x");
            // Masking with 0x7fffffff clears the sign bit, so the hex prefix never contains a
            // minus sign.
            var dest = Path.Combine(dstDir, prefix + "_" + Path.GetFileName(src));
            File.Copy(src, dest, overwrite: true);

            // The counters change only after File.Copy succeeds, so a failed copy leaves the
            // budget untouched.
            totalBytes += fi.Length;
            localBytes += fi.Length;
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ── Event logs (.evtx + human-readable .txt) ──────────────────────────
    private static void AddEventLogs(string outDir, int hours, ref long totalBytes, List<string> index)
    {
        // Exports the Application and System logs twice each: a full .evtx for the time window and
        // a short text listing. The window comes from hours, not from the cutoff DateTime.
        var dest = Path.Combine(outDir, "event_logs");
        Directory.CreateDirectory(dest);
        // Example: hours = 24 gives 86,400,000 ms, and hours = 0 gives 3,600,000 ms.
        var ms = (long)TimeSpan.FromHours(Math.Max(1, hours)).TotalMilliseconds;

        // wevtutil's "timediff(@SystemTime)" computes the diff in ms from now.
        foreach (var (log, label) in new[] { ("Application", "app"), ("System", "system") })
        {
            try
            {
                var evtxPath = Path.Combine(dest, label + ".evtx");
                if (File.Exists(evtxPath)) File.Delete(evtxPath);
                var evtxQuery = $"*[System[TimeCreated[timediff(@SystemTime) <= {ms}]]]";
                // epl writes the file itself, so no stdout capture is requested; a non-zero return
                // code is recorded, but the text query still runs.
                var rcExp = RunProcess("wevtutil.exe", $"epl {log} \"{evtxPath}\" /q:\"{evtxQuery}\" /ow:true");
                if (rcExp != 0) index.Add($"[err] wevtutil epl {log} rc={rcExp}");

                var txtPath = Path.Combine(dest, label + ".txt");
                // Unlike the .evtx export, which keeps every level, this keeps only critical,
                // error and warning events; /c:200 with /rd:true limits it to the 200 newest.
                var txtQuery = $"*[System[(Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= {ms}]]]";
                // qe prints to stdout, which RunProcess writes to txtPath only if the process
                // exits within its timeout.
                var rcQe = RunProcess("wevtutil.exe", $"qe {log} /q:\"{txtQuery}\" /f:text /c:200 /rd:true",
                                      stdoutFile: txtPath);
                if (rcQe != 0) index.Add($"[err] wevtutil qe {log} rc={rcQe}");

                foreach (var p in new[] { evtxPath, txtPath })
                {
                    if (!File.Exists(p)) continue;
                    var fi = new FileInfo(p);
                    // These files are measured after they are produced; one that would pass the
                    // cap is deleted, so the .evtx can be dropped while the smaller .txt still
                    // fits.
                    if (totalBytes + fi.Length > MaxBundleBytes) File.Delete(p);
                    else totalBytes += fi.Length;
                }
            }
            catch (Exception ex)
            {
                index.Add($"[err] event_logs {log}: {ex.Message}");
            }
        }

        // The summary is added even when both logs failed; any [err] lines come before it.
        index.Add($"event_logs: Application + System (last {hours}h)");
    }

    // ── Windows Device Manager / driver inventory ─────────────────────────
    private static void AddDeviceInventory(string outDir, ref long totalBytes, List<string> index)
    {
        // Runs three PowerShell queries, each captured to a text file, and adds their sizes only
        // after all three finish, without comparing against the cap.
        var dest = Path.Combine(outDir, "devices");
        Directory.CreateDirectory(dest);

        try
        {
            // Every PnP device — text-formatted for human readability.
            var pnpPath = Path.Combine(dest, "pnp_devices.txt");
            // Out-String -Width 4096 stops Format-Table from cutting long instance ids at the
            // console width.
            var pnpRc = RunProcess("powershell.exe",
                @"-NoProfile -ExecutionPolicy Bypass -Command ""Get-PnpDevice | Select-Object Status,Class,FriendlyName,InstanceId | Sort-Object Class,FriendlyName | Format-Table -AutoSize | Out-String -Width 4096""",
                pnpPath);
            index.Add(pnpRc == 0 ? "devices/pnp_devices.txt OK" : "[err] Get-PnpDevice rc=" + pnpRc);

            // Just the problem devices — useful for USB troubleshooting.
            var usbProblemsPath = Path.Combine(dest, "usb_problems.txt");
            // Lists only present devices whose Status is not 'OK'; an empty file means none
            // matched.
            var usbProblemsRc = RunProcess("powershell.exe",
                @"-NoProfile -ExecutionPolicy Bypass -Command ""Get-PnpDevice -PresentOnly | Where-Object { $_.Status -ne 'OK' } | Select-Object Status,Class,FriendlyName,InstanceId,ProblemDescription | Format-Table -AutoSize | Out-String -Width 4096""",
                usbProblemsPath);
            index.Add(usbProblemsRc == 0 ? "devices/usb_problems.txt OK" : "[err] usb_problems rc=" + usbProblemsRc);

            // Display adapters.
            var displayPath = Path.Combine(dest, "displays.txt");
            var displayRc = RunProcess("powershell.exe",
                @"-NoProfile -ExecutionPolicy Bypass -Command ""Get-CimInstance Win32_VideoController | Select-Object Name,VideoProcessor,DriverVersion,CurrentHorizontalResolution,CurrentVerticalResolution,CurrentRefreshRate,VideoModeDescription | Format-List | Out-String -Width 4096""",
                displayPath);
            index.Add(displayRc == 0 ? "devices/displays.txt OK" : "[err] displays rc=" + displayRc);

            // A command that failed to start or timed out leaves no file, because RunProcess
            // writes output only on completion, so it adds nothing here.
            foreach (var f in new[] { pnpPath, usbProblemsPath, displayPath })
                if (File.Exists(f)) totalBytes += new FileInfo(f).Length;
        }
        catch (Exception ex)
        {
            index.Add("[err] device_inventory: " + ex.Message);
        }
    }

    // ── Minidumps ─────────────────────────────────────────────────────────
    private static void AddMinidumps(string outDir, DateTime cutoff, ref long totalBytes, List<string> index)
    {
        const string src = @"C:\Windows\Minidump";
        if (!Directory.Exists(src)) { index.Add("[empty] minidumps: C:\\Windows\\Minidump not present"); return; }
        try
        {
            var dest = Path.Combine(outDir, "minidumps");
            Directory.CreateDirectory(dest);
            // Takes at most the 3 newest .dmp files written since the cutoff; an error while
            // listing the folder lands in the outer catch.
            var recent = new DirectoryInfo(src).GetFiles("*.dmp")
                .Where(f => f.LastWriteTimeUtc >= cutoff)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Take(3).ToList();
            int n = 0;
            foreach (var f in recent)
            {
                try
                {
                    // This uses break rather than continue: dumps are ordered newest first, so
                    // once one does not fit, the older ones are not tried.
                    if (totalBytes + f.Length > MaxBundleBytes) break;
                    File.Copy(f.FullName, Path.Combine(dest, f.Name), overwrite: true);
                    totalBytes += f.Length;
                    n++;
                }
                catch (Exception ex) { index.Add("[err] minidump " + f.Name + ": " + ex.Message); }
            }
            index.Add(n > 0 ? $"minidumps: {n} dmp(s) (newest in window)" : "[empty] minidumps: no .dmp files newer than cutoff");
        }
        catch (Exception ex) { index.Add("[err] minidumps: " + ex.Message); }
    }

    // ── Subprocess helper ─────────────────────────────────────────────────
    private static int RunProcess(string exe, string args, string? stdoutFile = null)
    {
        // Stdout is redirected only when a file is wanted, while stderr is always captured so it
        // can be logged on failure.
        var psi = new ProcessStartInfo(exe, args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = stdoutFile != null,
            RedirectStandardError = true,
        };
        try
        {
            using var p = Process.Start(psi);
            if (p == null) return -1;
            // Both streams drain at once: one after the other deadlocks on a full pipe,
            // and a blocking read would outlast the 60 s timeout.
            var outRead = stdoutFile != null ? p.StandardOutput.ReadToEndAsync() : null;
            var errRead = p.StandardError.ReadToEndAsync();
            // Return codes: -1 when no process was started, -2 on the 60-second timeout or any
            // exception, otherwise the child's own exit code.
            if (!p.WaitForExit(60_000)) return -2;
            // Result is read only after the process has exited, when both reads finish at end of
            // stream.
            var outText = outRead?.Result;
            var errText = errRead.Result;
            if (stdoutFile != null && outText != null)
                File.WriteAllText(stdoutFile, outText);
            // Stderr is logged only for a non-zero exit and is cut to 400 characters.
            if (p.ExitCode != 0 && !string.IsNullOrEmpty(errText))
                Serilog.Log.Debug("Diag subprocess {Exe} stderr: {Err}", exe, errText.Length > 400 ? errText.Substring(0, 400) : errText);
            return p.ExitCode;
        }
        catch (Exception ex) { Serilog.Log.Debug(ex, "RunProcess {Exe} failed", exe); return -2; }
    }

    /// <summary>
    /// Sends one POST, either error-only or carrying the zip. The status code is logged but not
    /// checked, so a rejected upload does not throw.
    /// </summary>
    private async Task UploadBundle(string bundleId, string? zipPath, string? errorHeader)
    {
        // The bundle id and license key are both escaped before going into the path and query
        // string.
        var url = $"{_apiBase}/api/diagnostics/upload/{Uri.EscapeDataString(bundleId)}?key={Uri.EscapeDataString(_licenseKey)}";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);

        // A missing or unreadable token only means the header is left out; LoadToken itself
        // returns null on read errors.
        try { var dt = DeviceCredentials.LoadToken(); if (!string.IsNullOrEmpty(dt)) req.Headers.Add("X-Device-Token", dt); } catch { }

        if (errorHeader != null)
        {
            // The message is cut to 480 characters, and a single-byte body goes with it so the
            // POST still has content.
            req.Headers.Add("X-Bundle-Error", errorHeader.Length > 480 ? errorHeader.Substring(0, 480) : errorHeader);
            req.Content = new ByteArrayContent(new byte[] { 0 });
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }
        else
        {
            // Returns without sending anything when the zip is absent, so no request is made in
            // that case.
            if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath)) return;
            // The whole zip is read into memory before sending.
            var bytes = File.ReadAllBytes(zipPath);
            req.Content = new ByteArrayContent(bytes);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        }

        // A network failure throws here; when this is the zip upload, RunAsync's catch then tries
        // the error-only form.
        var resp = await _http.SendAsync(req);
        Serilog.Log.Information("Diagnostics bundle {Id} upload → {Status}", bundleId, (int)resp.StatusCode);
    }
}
