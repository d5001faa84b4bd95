using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;
using GarraRex.Orchestrator.Windows;

namespace GarraRex.Orchestrator.Services
{
    /// <summary>
    /// Runs the action list the server returned for a troubleshoot ticket
    /// assigned to this bay. Each action
    /// uses the SAME functions the tester uses normally — reset_full calls
    /// <see cref="MainWindow.PerformResetFull"/>, etc. — so a triggered fix behaves
    /// identically to a tester pressing the corresponding button on screen.
    /// </summary>
    public class TroubleshootRunner
    {
        private readonly string _apiBase;
        private readonly string _licenseKey;
        private readonly HttpClient _http;
        private readonly MainWindow _mainWindow;

        public TroubleshootRunner(string apiBase, string licenseKey, HttpClient http, MainWindow mainWindow)
        {
            _apiBase = apiBase;
            _licenseKey = licenseKey;
            _http = http;
            _mainWindow = mainWindow;
        }

        public async Task ExecuteTicketAsync(string ticketId)
        {
            if (string.IsNullOrEmpty(ticketId)) return;
            try
            {
                Log.Information("Troubleshoot: executing ticket {Id}", ticketId);
                var job = await FetchJob(ticketId);
                if (job is null)
                {
                    Log.Warning("Troubleshoot: no job for ticket {Id}", ticketId);
                    return;
                }

                string startedAt = DateTime.UtcNow.ToString("o");
                await Patch(ticketId, "running_fixes", "Starting…",
                    new List<ActionLog>(), startedAt, null);

                var log = new List<ActionLog>();
                // Once a PC-restart action executes successfully this is set
                // true and the loop exits immediately after (subsequent actions
                // won't run — the PC is about to reboot and would kill them).
                // The ticket stays in `running_fixes` so the media app
                // keeps showing the diagnosis screen across the reboot.
                bool pcRestartTriggered = false;
                int step = 0;
                foreach (var act in job.Actions)
                {
                    step++;
                    var entry = new ActionLog
                    {
                        Step = step,
                        ActionType = act.Type,
                        StartedAt = DateTime.UtcNow.ToString("o")
                    };

                    // Map the technical action_type into the plain-language label the
                    // media window shows the customer. Per spec: never expose
                    // "KillProcess GSPro" to the end user, always "Restarting GSPro".
                    string stepSummary = FriendlySummary(act);
                    await Patch(ticketId, "running_fixes",
                        stepSummary, log, startedAt, null);

                    try
                    {
                        Log.Information("Troubleshoot ticket {Id} step {Step}: {Type}",
                            ticketId, step, act.Type);
                        switch (act.Type)
                        {
                            case "reset_full":
                                // Prefer the GUI functions when the tester has the window open —
                                // they drive proper visual diagnosis screens and staged launches.
                                // When TroubleshootRunner is running headless (LaunchOnBoot per
                                // v3.7.11), _mainWindow is null and we fall through to the
                                // HeadlessReset* fallbacks below that do bare kill+launch+click.
                                if (_mainWindow is not null) await _mainWindow.PerformResetFull();
                                else                          await HeadlessResetFull(entry);
                                break;
                            case "reset_uneekor":
                                if (_mainWindow is not null) await _mainWindow.PerformResetUneekor();
                                else                          await HeadlessResetUneekor(entry);
                                break;
                            case "reset_gspro":
                                if (_mainWindow is not null) await _mainWindow.PerformSoftReset();
                                else                          await HeadlessResetGSPro(entry);
                                break;
                            case "restart_kiosk":
                                if (_mainWindow is not null)
                                {
                                    try { _mainWindow.StopKioskMode(); entry.Result = "kiosk stopped"; }
                                    catch (Exception ex) { entry.Result = "failed: " + ex.Message; }
                                }
                                else
                                {
                                    entry.Result = "kiosk wasn't running — nothing to restart";
                                }
                                break;
                            case "restart_pc":
                                entry.Result = "PC restart scheduled";
                                if (_mainWindow is not null) _mainWindow.PerformPCRestart();
                                else                          ApiService.RebootPC();
                                pcRestartTriggered = true;
                                break;
                            case "wait":
                            {
                                int seconds = act.Params.TryGetValue("seconds", out var s)
                                    && int.TryParse(s, out int p) ? p : 10;
                                await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(seconds, 1, 180)));
                                entry.Result = $"waited {seconds}s";
                                break;
                            }
                            case "notify_admin":
                                // Logged in the action log; no other side-effect from here.
                                entry.Result = "admin notified";
                                break;
                            default:
                                entry.Result = "unknown action — skipped";
                                Log.Warning("Troubleshoot: unknown action_type '{Type}'", act.Type);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        entry.Result = "failed: " + ex.Message;
                        Log.Warning(ex, "Troubleshoot action {Type} failed", act.Type);
                    }

                    entry.FinishedAt = DateTime.UtcNow.ToString("o");
                    log.Add(entry);
                    await Patch(ticketId, "running_fixes",
                        stepSummary, log, startedAt, null);

                    // After a PC-restart action there's nothing left to do here —
                    // the OS is about to reboot. Leave the ticket at its current
                    // 'running_fixes' state so the media window's diagnosis screen
                    // stays live across the reboot.
                    if (pcRestartTriggered) return;
                }

                // Verify expected_check before marking 'resolved_auto'
                await Patch(ticketId, "running_fixes",
                    "Double-checking everything's back on track…", log, startedAt, null);
                bool ok = await VerifyExpectedCheck(job.ExpectedCheck);
                string finalStatus = ok ? "resolved_auto" : "escalated";
                string summary = finalStatus == "resolved_auto"
                    ? "You're good to go — tee off!"
                    : "This one's taking a bit longer — our expert is on it.";
                await Patch(ticketId, finalStatus, summary,
                    log, startedAt, DateTime.UtcNow.ToString("o"));
                Log.Information("Troubleshoot ticket {Id} → {Status}", ticketId, finalStatus);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Troubleshoot: ExecuteTicketAsync failed for {Id}", ticketId);
                try
                {
                    await Patch(ticketId, "escalated",
                        "Runner error — admin notified.", null, null, DateTime.UtcNow.ToString("o"));
                }
                catch { }
            }
        }

        private async Task<bool> VerifyExpectedCheck(string check)
        {
            if (string.IsNullOrEmpty(check) || check == "never") return false;
            // Poll up to ~90s, every 3s — typical apps take 20-60s to come back
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (DateTime.UtcNow < deadline)
            {
                if (CheckOnce(check)) return true;
                await Task.Delay(3000);
            }
            return false;
        }

        private bool CheckOnce(string check)
        {
            try
            {
                var sp = StackProfile.Current;
                string lmProc = string.IsNullOrEmpty(sp.LaunchMonitor.Process) ? "UneekorLauncher" : sp.LaunchMonitor.Process;
                string gpProc = string.IsNullOrEmpty(sp.Game.Process)          ? "GSPro"           : sp.Game.Process;
                bool lmUp = Process.GetProcessesByName(lmProc).Length > 0 && MainWindow.BootStage == "running";
                bool gpUp = Process.GetProcessesByName(gpProc).Length > 0 && MainWindow.BootStage == "running";
                return check switch
                {
                    "uneekor_ready" => lmUp,
                    "gspro_ready" => gpUp,
                    "both_ready" => lmUp && gpUp,
                    "displays_>=_2" => MonitorManager.GetMonitorCount() >= 2,
                    _ => false
                };
            }
            catch { return false; }
        }

        private static string FriendlySummary(ActionDef act) => act.Type switch
        {
            // Keep this tone of voice — these strings are shown to the end CUSTOMER.
            "reset_full"    => "Restarting Uneekor and GSPro — hang tight…",
            "reset_uneekor" => "Restarting Uneekor — your sensor's coming back…",
            "reset_gspro"   => "Restarting GSPro — the game's coming back…",
            "restart_kiosk" => "Restarting the kiosk display…",
            "restart_pc"    => "Restarting the bay PC — give it about a minute.",
            "wait"          => "Almost there — finishing up…",
            "notify_admin"  => "Reaching out to our expert…",
            _                => "Working on it…"
        };

        // ---------------------------------------------------------------
        // Headless fallbacks — used when LaunchOnBoot has no MainWindow
        // instance to borrow methods from. Parse paths.UneekorLauncher /
        // paths.GSPro from this PC's config.json. Mirrors MainWindow's
        // PerformResetUneekor/PerformSoftReset bare-kill behaviour without
        // the fancy diagnosis arrow screens (those need MainWindow).
        // ---------------------------------------------------------------

        /// Best-effort: load the Uneekor launcher + GSPro paths from this bay's
        /// config.json. Falls back to the well-known install paths when the
        /// config doesn't carry an explicit override (matches MainWindow logic).
        internal static (string uneekorExe, string gsproExe) LoadConfiguredPaths()
        {
            try
            {
                string cfgPath = Config.ConfigFilePath;
                if (System.IO.File.Exists(cfgPath))
                {
                    var doc = JsonDocument.Parse(System.IO.File.ReadAllText(cfgPath));
                    var root = doc.RootElement;
                    string uneekor = "", gspro = "";
                    if (root.TryGetProperty("Paths", out var paths)
                        && paths.ValueKind == JsonValueKind.Object)
                    {
                        if (paths.TryGetProperty("UneekorLauncher", out var u))
                            uneekor = u.GetString() ?? "";
                        if (paths.TryGetProperty("GSPro", out var g))
                            gspro = g.GetString() ?? "";
                        if (string.IsNullOrEmpty(gspro)
                            && paths.TryGetProperty("GSProPath", out var gp))
                        {
                            string dir = gp.GetString() ?? "";
                            if (!string.IsNullOrEmpty(dir))
                                gspro = System.IO.Path.Combine(dir, "Core", "GSP", "GSPro.exe");
                        }
                    }
                    return (string.IsNullOrEmpty(uneekor) ? @"C:\Uneekor\Launcher\UneekorLauncher.exe" : uneekor,
                            string.IsNullOrEmpty(gspro)   ? @"C:\GSProV1\Core\GSP\GSPro.exe"           : gspro);
                }
            }
            catch (Exception ex) { Log.Debug("LoadConfiguredPaths: {Msg}", ex.Message); }

            return (@"C:\Uneekor\Launcher\UneekorLauncher.exe",
                    @"C:\GSProV1\Core\GSP\GSPro.exe");
        }

        /// <summary>Close all processes with the given name gracefully (CloseMainWindow),
        /// wait `graceMs`, then hard kill any stragglers. Used by the headless reset path.</summary>
        internal static async Task CloseProcessGraceful(string name, int graceMs = 3000)
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    if (p.CloseMainWindow())
                    {
                        // Give the app a chance to save state + exit cleanly.
                        var t0 = DateTime.UtcNow;
                        while (!p.HasExited && (DateTime.UtcNow - t0).TotalMilliseconds < graceMs)
                            await Task.Delay(120);
                    }
                    if (!p.HasExited) p.Kill();
                }
                catch { }
            }
        }

        /// <summary>Launch an exe via ShellExecute (so .lnk + signed Uneekor launcher both work),
        /// and wait until the expected process is in the process table. Returns false if
        /// the process never appears so the caller can downgrade the action result.</summary>
        internal static async Task<bool> LaunchAndWaitForProcess(string exePath, string processName, int waitSeconds)
        {
            if (string.IsNullOrEmpty(exePath) || !System.IO.File.Exists(exePath))
            {
                Log.Warning("Headless launch: '{Path}' does not exist", exePath);
                return false;
            }
            try
            {
                Process.Start(new ProcessStartInfo(exePath)
                {
                    UseShellExecute  = true,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(exePath) ?? "",
                });
            }
            catch (Exception ex) { Log.Warning(ex, "Headless launch of {Path} threw", exePath); return false; }

            var deadline = DateTime.UtcNow.AddSeconds(waitSeconds);
            while (DateTime.UtcNow < deadline)
            {
                if (Process.GetProcessesByName(processName).Length > 0) return true;
                await Task.Delay(500);
            }
            return false;
        }

        /// <summary>Restart the launch-monitor software: close gracefully → relaunch from
        /// config.json's UneekorLauncher path → click Start on the launcher's modal via
        /// UI Automation so the tester doesn't have to. Result string is what the tester
        /// sees in the troubleshoot dialog afterwards.</summary>
        private async Task HeadlessResetUneekor(ActionLog entry)
        {
            var sp = StackProfile.Current;
            var (uneekorPath, _) = LoadConfiguredPaths();

            string lmProc = string.IsNullOrEmpty(sp.LaunchMonitor.Process) ? "UneekorLauncher" : sp.LaunchMonitor.Process;
            string lmExe  = string.IsNullOrEmpty(sp.LaunchMonitor.Exe)     ? uneekorPath      : sp.LaunchMonitor.Exe;
            string[] lmBtns = (sp.LaunchMonitor.StartButtons is { Count: > 0 })
                                ? sp.LaunchMonitor.StartButtons.ToArray()
                                : UiAutoClicker.StartButtonCandidates;

            await CloseProcessGraceful(lmProc, graceMs: 3000);
            await Task.Delay(1500);

            bool launched = await LaunchAndWaitForProcess(lmExe, lmProc, waitSeconds: 30);
            if (!launched)
            {
                entry.Result = $"{lmProc} wouldn't relaunch";
                return;
            }

            try { await UiAutoClicker.AutoClickStartNow(lmProc, lmBtns); }
            catch (Exception ex) { Log.Debug("Headless Start click: {Msg}", ex.Message); }

            entry.Result = (sp.LaunchMonitor.Name?.Length > 0 ? sp.LaunchMonitor.Name : "Launch monitor") + " restarted";
        }

        /// <summary>Restart the game: close gracefully → relaunch from config.json's GSPro.exe
        /// (or paths.GSProPath + Core/GSP/GSPro.exe fallback). No button automation — GSPro
        /// has its own auto-connect so the user lands in the new instance with the bridge
        /// linking up without further clicks.</summary>
        private async Task HeadlessResetGSPro(ActionLog entry)
        {
            var sp = StackProfile.Current;
            var (_, gsproPath) = LoadConfiguredPaths();

            string gmProc = string.IsNullOrEmpty(sp.Game.Process) ? "GSPro"  : sp.Game.Process;
            string gmExe  = string.IsNullOrEmpty(sp.Game.Exe)     ? gsproPath : sp.Game.Exe;
            string brProc = sp.Bridge?.Process ?? "";

            await CloseProcessGraceful(gmProc, graceMs: 3000);
            // Also close a bridge if this stack ships one — it depends on the game's
            // saved-games-dir scan and will retry much faster after the game restarts.
            if (!string.IsNullOrEmpty(brProc))
                await CloseProcessGraceful(brProc, graceMs: 3000);
            await Task.Delay(1500);

            bool launched = await LaunchAndWaitForProcess(gmExe, gmProc, waitSeconds: 45);
            string gameName = sp.Game.Name?.Length > 0 ? sp.Game.Name : "Game";
            entry.Result = launched
                ? gameName + " restarted"
                : gameName + " wouldn't relaunch";
        }

        private async Task HeadlessResetFull(ActionLog entry)
        {
            // Reset both LM and game; build a combined result string.
            var lmEntry = new ActionLog();
            await HeadlessResetUneekor(lmEntry);
            var gmEntry = new ActionLog();
            await HeadlessResetGSPro(gmEntry);
            entry.Result = lmEntry.Result
                + (lmEntry.Result?.Length > 0 && gmEntry.Result?.Length > 0 ? " · " : "")
                + gmEntry.Result;
        }

        private async Task<JobDef?> FetchJob(string ticketId)
        {
            try
            {
                var resp = await _http.GetAsync(
                    $"{_apiBase}/api/troubleshoot/tickets/{ticketId}/job?key={Uri.EscapeDataString(_licenseKey)}");
                if (!resp.IsSuccessStatusCode)
                {
                    Log.Warning("Troubleshoot: GET job failed {Status}", resp.StatusCode);
                    return null;
                }
                var json = await resp.Content.ReadAsStringAsync();
                using var parsed = JsonDocument.Parse(json);
                var doc = parsed.RootElement;
                string expected = doc.TryGetProperty("problem", out var pr)
                                  && pr.ValueKind == JsonValueKind.Object
                                  && pr.TryGetProperty("expected_check", out var ec)
                                    ? ec.GetString() ?? "never" : "never";
                var actions = new List<ActionDef>();
                if (doc.TryGetProperty("actions", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var a in arr.EnumerateArray())
                    {
                        string type = a.TryGetProperty("action_type", out var t) ? t.GetString() ?? "" : "";
                        var prms = new Dictionary<string, string>();
                        if (a.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var prop in p.EnumerateObject())
                                prms[prop.Name] = prop.Value.ValueKind == JsonValueKind.Number
                                    ? prop.Value.GetRawText() : prop.Value.ToString();
                        }
                        if (!string.IsNullOrEmpty(type))
                            actions.Add(new ActionDef(type, prms));
                    }
                }
                return new JobDef(ticketId, expected, actions);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "FetchJob error");
                return null;
            }
        }

        private async Task Patch(string ticketId, string status, string summary,
            List<ActionLog>? log, string? startedAt, string? resolvedAt)
        {
            try
            {
                var payload = new Dictionary<string, object?>
                {
                    ["status"]      = status,
                    ["summary"]     = summary,
                    ["started_at"]  = startedAt,
                    ["resolved_at"] = resolvedAt
                };
                if (log is not null)
                {
                    var logList = new List<Dictionary<string, object?>>();
                    foreach (var l in log)
                    {
                        logList.Add(new Dictionary<string, object?>
                        {
                            ["step"]        = l.Step,
                            ["action_type"] = l.ActionType,
                            ["started_at"]  = l.StartedAt,
                            ["finished_at"] = l.FinishedAt,
                            ["result"]      = l.Result
                        });
                    }
                    payload["action_log"] = logList;
                }

                string body = System.Text.Json.JsonSerializer.Serialize(payload);
                using var req = new HttpRequestMessage(HttpMethod.Patch,
                    $"{_apiBase}/api/troubleshoot/tickets/{ticketId}?key={Uri.EscapeDataString(_licenseKey)}")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                await _http.SendAsync(req);
            }
            catch (Exception ex)
            {
                Log.Debug("Patch ticket error: {Msg}", ex.Message);
            }
        }

        private record ActionDef(string Type, Dictionary<string, string> Params);
        private record JobDef(string TicketId, string ExpectedCheck, List<ActionDef> Actions);

        private class ActionLog
        {
            public int Step { get; set; }
            public string ActionType { get; set; } = "";
            public string? StartedAt  { get; set; }
            public string? FinishedAt { get; set; }
            public string Result { get; set; } = "";
        }
    }
}
