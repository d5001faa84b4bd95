using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GarraRex.Orchestrator.Services
{
    public class ApiService
    {
        private GSProService?     _gsproService;
        private UneekorService?   _uneekorService;
        private int               _heartbeatCount = 0;
        // Wall-clock when this kiosk process started — used for the
        // heartbeat's uptime_seconds.
        private static readonly DateTime _appStartedAtUtc = DateTime.UtcNow;
        private MainWindow?       _mainWindow;
        private readonly HttpClient             _http;
        private readonly DispatcherTimer          _heartbeatTimer;
        private readonly DispatcherTimer          _schedulePollTimer;
        private DateTime?         _lastSmartResetAt;
        private UpdateService?    _updateService;
        private readonly HashSet<string>  _firedSchedules = new();
        private DateTime          _lastScheduleClearDate = DateTime.MinValue;
        // Persistent record of how long the bay has been offline (sec).
        // 0 if currently online; >0 right after we transition from offline →
        // online so the next heartbeat reports the outage duration to the server.
        private int               _pendingOfflineDurationSec = 0;
        private string _licenseKey = "";
        private string _apiBaseUrl = "";
        private DateTime          _lastHeartbeatSuccessUtc = DateTime.MinValue;
        // Cache the booking-bg version we already have locally so we don't
        // re-download the image on every 10s heartbeat. Initial value is -1
        // so the first heartbeat triggers a fetch (whatever the bay has on
        // disk gets sanity-checked against the server).
        private int _cachedBookingBgVersion = -1;

        // Idle-screen (attract) cache. Lets the per-tick config poll skip
        // redundant work (video re-download, UI rebind) when nothing changed.
        private string _attractSig = "";           // last-applied attract signature
        private int    _attractVideoVersion = -1;  // version of the cached file
        private string _attractVideoLocalPath = ""; // path to the cached .mp4

        // Idle-booking config signature cache: avoids rebinding the locked-mode
        // overlay or QR image on every poll.
        private string _idleBookingSig = "";

        // Central brand logo cache
        private int _brandLogoVersion = -1;
        private string _brandSig = "";

        // Last-applied GSPro policy signature
        private string _lastGSProSig = "";

        public enum ValidationOutcome { Ok, Rejected, NetworkError }

        public ApiService(MainWindow? mainWindow = null)
        {
            _mainWindow = mainWindow;
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            _heartbeatTimer    = new DispatcherTimer();
            _schedulePollTimer = new DispatcherTimer();
        }

        /// <summary>Hardware ID = NIC MAC + CPU ID + Disk serial.</summary>
        public static string GetHardwareId()
        {
            try
            {
                // 1. Get MAC Address
                var macAddress = "";
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        macAddress = nic.GetPhysicalAddress().ToString();
                        if (!string.IsNullOrEmpty(macAddress)) break;
                    }
                }

                // 2. Get CPU ID
                var cpuId = "";
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        cpuId = obj["ProcessorId"]?.ToString() ?? "";
                        break;
                    }
                }

                // 3. Get Disk Serial
                var diskSerial = "";
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        diskSerial = obj["SerialNumber"]?.ToString()?.Trim() ?? "";
                        break;
                    }
                }

                // Format: MAC-CPU-DISK
                return $"{macAddress}-{cpuId}-{diskSerial}";
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to generate hardware ID");
                // Fallback to a basic unique string if WMI fails
                return "FALLBACK-" + Environment.MachineName;
            }
        }

        /// <summary>Detailed validation result so the caller can distinguish
        /// "no network" from "server actually rejected this license" — only the
        /// latter should wipe the offline cache.</summary>
        public async Task<ValidationOutcome> ValidateLicenseEx(string apiBaseUrl, string licenseKey)
        {
            _apiBaseUrl = apiBaseUrl.TrimEnd('/');
            _licenseKey = licenseKey;

            // v4.18.0 — every API call afterwards authenticates via the per-
            // device bearer token. Refresh the X-Device-Token header before
            // each validation just in case the token is new or rotated.
            try
            {
                var token = DeviceCredentials.LoadToken();
                _http.DefaultRequestHeaders.Remove("X-Device-Token");
                if (!string.IsNullOrEmpty(token))
                    _http.DefaultRequestHeaders.Add("X-Device-Token", token);
            }
            catch { /* header refresh failure is non-fatal */ }

            string body = "";
            HttpResponseMessage response;
            try
            {
                var hardwareId = GetHardwareId();
                var machineName = Environment.MachineName;

                var payload = JsonSerializer.Serialize(new
                {
                    key                = licenseKey,
                    hardware_id        = hardwareId,
                    device_fingerprint = machineName
                });
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                response = await _http.PostAsync($"{_apiBaseUrl}/api/licenses/validate", content);
                body = await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning("License validation network error: {Msg}", ex.Message);
                return ValidationOutcome.NetworkError;
            }

            // Try to parse — even failures have a JSON envelope (with `status`
            // + `code` + `error`) that we want to log.
            JsonElement json;
            try { json = JsonSerializer.Deserialize<JsonElement>(body); }
            catch
            {
                Serilog.Log.Warning("License validation: non-JSON response (status {Code})", (int)response.StatusCode);
                return ValidationOutcome.NetworkError;
            }

            if (response.IsSuccessStatusCode)
            {
                string status = "";
                try { status = json.GetProperty("status").GetString() ?? ""; }
                catch { /* keep empty — older servers may not include `status` */ }
                Serilog.Log.Information("License validated: {Status}", status);

                // v4.18.0: persist the device token the server returned, if any.
                if (json.TryGetProperty("device_token", out var tk) &&
                    tk.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var token = tk.GetString() ?? "";
                    if (!string.IsNullOrEmpty(token))
                    {
                        DeviceCredentials.SaveToken(token);
                        _http.DefaultRequestHeaders.Remove("X-Device-Token");
                        _http.DefaultRequestHeaders.Add("X-Device-Token", token);
                    }
                }
                return ValidationOutcome.Ok;
            }

            // Server responded with a non-2xx → means the server has an opinion
            // on this key. Treat as a hard rejection.
            string code      = json.TryGetProperty("code", out var ce) ? ce.GetString() ?? "" : "";
            string errorMsg  = json.TryGetProperty("error", out var em) ? em.GetString() ?? "" : "";
            Serilog.Log.Warning("License REJECTED by server: status={Status} code={Code} error={Error}",
                (int)response.StatusCode, code, errorMsg);
            return ValidationOutcome.Rejected;
        }

        /// <summary>Legacy bool wrapper — kept for callers that don't care about
        /// the rejected-vs-network distinction.</summary>
        public async Task<bool> ValidateLicense(string apiBaseUrl, string licenseKey)
        {
            var o = await ValidateLicenseEx(apiBaseUrl, licenseKey);
            return o == ValidationOutcome.Ok;
        }

        /// <summary>Smart validation with offline grace:
        ///   ok          = connected and valid → cache fresh, run normally
        ///   Rejected    = server explicitly says "no" → wipe cache, block
        ///   NetworkError= couldn't reach server → check cache
        ///     within grace  → run normally, mark isOffline=true
        ///     past grace    → block
        /// Returns (License, IsOfflineGrace, OfflineRemaining)
        /// </summary>
        public async Task<(bool License, bool OfflineGrace, TimeSpan Remaining)>
            ValidateLicenseWithGrace(string apiBaseUrl, string licenseKey)
        {
            var hardwareId = GetHardwareId();
            var machineName = Environment.MachineName;

            var outcome = await ValidateLicenseEx(apiBaseUrl, licenseKey);
            if (outcome == ValidationOutcome.Ok)
            {
                // Fresh contact → refresh cache so future startups have a fresh timestamp
                LicenseCache.Save(licenseKey, hardwareId, machineName);
                return (true, false, TimeSpan.Zero);
            }
            if (outcome == ValidationOutcome.Rejected)
            {
                LicenseCache.Clear();   // server explicitly said no — kill any cached grace
                return (false, false, TimeSpan.Zero);
            }

            // NetworkError — try offline grace
            if (LicenseCache.IsWithinGrace(licenseKey, hardwareId, out var rem))
            {
                Serilog.Log.Warning("License server unreachable — running in OFFLINE GRACE mode ({Days}d {Hours}h remaining)",
                    (int)rem.TotalDays, rem.Hours);
                return (true, true, rem);
            }

            Serilog.Log.Error("License server unreachable AND no cached grace available — services will not start.");
            return (false, false, TimeSpan.Zero);
        }

        /// <summary>Startup license validation with exponential backoff retry policy.
        /// Guarantees the bay eventually starts when reconnecting after drops.</summary>
        public async Task<bool> ValidateLicenseWithRetry(string apiBaseUrl, string licenseKey, CancellationToken ct = default)
        {
            int delay = 5; // Initial delay of 5s
            int attempt = 0;
            while (!ct.IsCancellationRequested)
            {
                attempt++;
                if (await ValidateLicense(apiBaseUrl, licenseKey))
                {
                    if (attempt > 1)
                        Serilog.Log.Information("License validation succeeded on attempt #{Attempt}", attempt);
                    return true;
                }

                Serilog.Log.Warning("License validation attempt #{Attempt} failed. Retrying in {Delay}s...", attempt, delay);
                try { await Task.Delay(TimeSpan.FromSeconds(delay), ct); }
                catch (OperationCanceledException) { return false; }

                // Exponential backoff: 5s -> 10s -> 20s -> 40s -> 80s -> 160s -> 300s (cap at 5 min)
                delay = Math.Min(delay * 2, 300);
            }
            return false;
        }

        public void Start(int intervalSeconds = 10, bool enableSchedules = true)
        {
            _heartbeatTimer.Interval = TimeSpan.FromSeconds(intervalSeconds);
            _heartbeatTimer.Tick     -= HeartbeatTick;
            _heartbeatTimer.Tick     += HeartbeatTick;
            _heartbeatTimer.Start();

            if (enableSchedules)
            {
                _schedulePollTimer.Interval = TimeSpan.FromMinutes(1);
                _schedulePollTimer.Tick     -= SchedulePollTick;
                _schedulePollTimer.Tick     += SchedulePollTick;
                _schedulePollTimer.Start();
            }

            Serilog.Log.Information("Heartbeat ({Interval}s){Sched} started", intervalSeconds, enableSchedules ? " + schedule poller (60s)" : "");
        }

        private async void HeartbeatTick(object? sender, EventArgs e)
        {
            await SendHeartbeat("active");
            await ApplyGSProConfig();
            await ApplyBrandingConfig();
            await ApplyAttractConfig();   // idle-screen 4-mode settings
            await ApplyIdleBookingConfig();  // locked-mode + booking-timer settings
        }

        public async Task SendHeartbeat(string status)
        {
            try
            {
                _heartbeatCount++;

                // ── Bay health snapshot — reflects actual sim runtime state, not just the
                //    bootstage string:
                //      uneekor_running  = launcher process actually alive
                //      uneekor_ready    = running + bootstage=="running" + has cameras
                //                         (cams == 0 means splash/calibration, not ready)
                //      gspro_running    = GSPro process actually alive
                //      gspro_ready      = running + bootstage=="running" + Connected/Idle
                //                         + RespondingToRequests==true
                var profile    = StackProfile.Current;
                var lmName     = profile.LaunchMonitor.Process is { Length: > 0 } lp ? lp : "UneekorLauncher";
                var gameName   = profile.Game.Process          is { Length: > 0 } gp ? gp : "GSPro";
                bool lmRunning  = System.Diagnostics.Process.GetProcessesByName(lmName).Length > 0;
                bool gsRunning  = System.Diagnostics.Process.GetProcessesByName(gameName).Length > 0;
                string stage     = MainWindow.BootStage;
                int    camCount  = _uneekorService?.CameraCount ?? -1;
                int    logAge    = _uneekorService?.LogAgeSec ?? -1;
                bool   logFound  = _uneekorService?.LogFound ?? false;
                // v4.27.9 — A bay is "uneekorReady" only when sim is genuinely reachable AND
                // recent. Three concurrent gates (any one is fatal):
                //   1. Launcher process alive AND bootstage past init
                //   2. Camera count != 0 (UDP responder alive AND ≥1 cam advertising)
                //   3. Uneekor log file fresh (UneekorEYE writes continuously while active —
                //      a stale log means UneekorEYE died while launcher stayed alive)
                bool logStale = logFound && logAge >= 0 && logAge > 60;
                bool lmReady  = lmRunning && stage == "running" && !logStale && camCount != 0;
                string gsState = _gsproService?.State ?? "unknown";
                bool gsResp    = _gsproService?.IsResponding ?? false;
                int  gsPollAge = _gsproService?.PollAgeSec ?? -1;
                bool gsReady   = string.Equals(gameName, "GSPro", StringComparison.OrdinalIgnoreCase)
                    ? (gsRunning && stage=="running" && gsState!="unknown" && gsState!="disconnected" && gsResp && (gsPollAge < 0 || gsPollAge < 60))
                    : (gsRunning && stage=="running");

                long uptimeSec = (long)Math.Floor((DateTime.UtcNow - _appStartedAtUtc).TotalSeconds);
                int offlineReport = _pendingOfflineDurationSec;

                var payload = new
                {
                    key                  = _licenseKey,
                    status               = status,
                    version              = Config.Version,
                    local_ip             = GetLocalIp(),
                    player_name          = _gsproService?.PlayerName ?? "",
                    course_name          = _gsproService?.CourseName ?? "",
                    club_id              = _gsproService?.CurrentClub ?? "",
                    gspro_state          = _gsproService?.State ?? "unknown",
                    round_active         = _gsproService?.RoundActive ?? false,
                    last_shot_at         = _gsproService?.LastShotTime?.ToString("o") ?? "",
                    idle_minutes         = _gsproService?.IdleMinutes ?? 0,
                    volume_level         = SystemAudio.GetMasterVolume(),
                    display_mode         = MonitorManager.GetDisplayMode(),
                    uneekor_running      = lmRunning,
                    uneekor_ready        = lmReady,
                    cameras_detected     = camCount,
                    uneekor_log_age_sec  = logAge,
                    uneekor_log_found    = logFound,
                    gspro_running        = gsRunning,
                    gspro_ready          = gsReady,
                    gspro_responding     = gsResp,
                    gspro_poll_age_sec   = gsPollAge,
                    boot_stage           = stage,
                    uptime_seconds       = uptimeSec,
                    offline_duration_sec = offlineReport
                };
                // v4.27.7+: surface the actual readiness signals every 6th beat so the next
                // "bay looks running but isn't" investigation has live state, not memory.
                if (_heartbeatCount % 6 == 0) {
                    Serilog.Log.Information(
                        "Health: bootstage={Stage} uneekor_run={URun} uneekor_ready={UReady} cams={Cams} logage={LogAge}s gspro_run={GRun} gspro_ready={GReady} state={State} resp={Resp} pollage={PollAge}s",
                        stage, lmRunning, lmReady, camCount, logAge, gsRunning, gsReady, gsState, gsResp, gsPollAge);
                }

                var json    = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var resp    = await _http.PostAsync($"{_apiBaseUrl}/api/bays/heartbeat", content);

                if (resp.IsSuccessStatusCode)
                {
                    // Parse response for commands + license + stack
                    var respBody = await resp.Content.ReadAsStringAsync();
                    var respJson = JsonSerializer.Deserialize<JsonElement>(respBody);

                    // Keep the license cache fresh on every successful heartbeat
                    // so a future reconnect can immediately resume without
                    // re-validating against a sleeping server.
                    try { LicenseCache.Save(_licenseKey, ApiService.GetHardwareId(), System.Environment.MachineName); }
                    catch {}

                    // Connectivity transition tracking — used to report the next
                    // heartbeat that we've been offline so dashboard can show
                    // "offline 2min" badges.
                    if (_lastHeartbeatSuccessUtc != DateTime.MinValue)
                    {
                        var gap = DateTime.UtcNow - _lastHeartbeatSuccessUtc;
                        var gapSec = (int)Math.Floor(gap.TotalSeconds);
                        // Only record real outages (>30s gap — a missed heartbeat at 10s
                        // interval is normal jitter, not an outage worth reporting).
                        if (gapSec >= 30 && offlineReport == 0)
                        {
                            _pendingOfflineDurationSec = gapSec;
                            Serilog.Log.Information("Heartbeat reconnected after {Sec}s offline. Will report on next beat.", gapSec);
                        }
                        else if (offlineReport > 0)
                        {
                            // We were offline; we're back online now. Report
                            // the duration once, then clear.
                            _pendingOfflineDurationSec = 0;  // reset for next outage
                        }
                    }
                    _lastHeartbeatSuccessUtc = DateTime.UtcNow;

                    // v4.17.8: hydrate the in-memory StackProfile from the
                    // heartbeat response — latest assigned profile becomes
                    // the source of truth for every sim-specific code path.
                    StackProfile.UpdateFromHeartbeat(respJson);

                    // v4.28.15 — booking-success banner + QR config from stack_profiles.
                    BookingWelcomeConfig.UpdateFromHeartbeat(respJson);

                    if (respJson.TryGetProperty("commands", out var commands)
                        && commands.ValueKind == JsonValueKind.Array
                        && commands.GetArrayLength() > 0)
                    {
                        await DispatchCommands(commands);
                    }

                    // Handle self-hosted software updates (OTA)
                    if (_updateService == null)
                    {
                        _updateService = new UpdateService(_apiBaseUrl, _licenseKey, _http, _gsproService);
                    }
                    await _updateService.HandleHeartbeatAsync(respJson);

                    // Booking background sync — resolves image version + URL
                    // from the heartbeat, downloads via plain HttpClient if
                    // bumped, and caches it under %LOCALAPPDATA%.
                    await HandleBookingBgFromHeartbeat(respJson);
                }
                else
                {
                    Serilog.Log.Warning("Heartbeat failed: {StatusCode}", resp.StatusCode);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug("Heartbeat error: {Message}", ex.Message);
            }
        }

        private async Task DispatchCommands(JsonElement commands)
        {
            foreach (var cmd in commands.EnumerateArray())
            {
                // Backend sends commands as { id, message } where message is a JSON-encoded string
                long cmdId = 0;
                if (cmd.TryGetProperty("id", out var idProp))
                {
                    if (idProp.ValueKind == System.Text.Json.JsonValueKind.Number && idProp.TryGetInt64(out var ci)) cmdId = ci;
                    else if (idProp.ValueKind == System.Text.Json.JsonValueKind.String && long.TryParse(idProp.GetString(), out var cs)) cmdId = cs;
                }
                var messageStr = cmd.GetProperty("message").GetString() ?? "";
                JsonElement cmdData;
                try { cmdData = JsonSerializer.Deserialize<JsonElement>(messageStr); }
                catch { Serilog.Log.Warning("Skipping malformed command payload: {Payload}", messageStr); continue; }

                string type = cmdData.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
                Serilog.Log.Warning("REMOTE COMMAND received: {Type}", type);

                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null) continue;

                // Await the command itself too, so they run one after another.
                await await dispatcher.InvokeAsync(async () =>
                {
                    string result = "ok", resultError = "";
                    bool suppressAck = false;
                    try
                {
                    switch (type)
                    {
                        case "force_quit":
                            // Headless: no kiosk shell means no MainWindow; just kill sim processes.
                            if (_mainWindow != null)
                                await _mainWindow.ForceQuitAll();
                            else
                                KillSimProcesses();
                            break;

                        case "reset_uneekor":
                            // Restart only the Uneekor stack (UneekorEYE + UneekorCam).
                            // GSPro is left running — used when only the camera/EYE
                            // app is misbehaving and re-pairing isn't needed.
                            if (_mainWindow != null)
                                await _mainWindow.PerformResetUneekor();
                            else
                                KillSimProcesses();
                            break;

                        case "reset_gspro":
                            // Restart only GSPro while keeping the Uneekor stack alive
                            // — used after a course blacklist change or when GSPro has
                            // hung but the launch monitor is fine.
                            if (_mainWindow != null)
                                await _mainWindow.PerformSoftReset();
                            else
                                KillSimProcesses();
                            break;

                        case "reset":
                        case "reset_full":
                            // Headless full reset: stop sim stack, let the launcher relaunch.
                            if (_mainWindow != null)
                                await _mainWindow.PerformResetFull();
                            else
                                KillSimProcesses();
                            break;

                        case "restart":
                            // Ack first and arm suppressAck so the post-command ack
                            // doesn't fire a second time, then reboot (kiosk-driven
                            // when the kiosk runs, OS-level otherwise).
                            if (cmdId > 0) { _ = AckCommandAsync(cmdId, "ok", ""); suppressAck = true; }
                            if (_mainWindow != null)
                                await _mainWindow.PerformPCRestart();
                            else
                                RebootPC();
                            break;

                        case "display":
                            var dm = cmdData.TryGetProperty("value", out var dv) ? dv.GetString() ?? "extend" : "extend";
                            SwitchDisplay(dm);
                            break;

                        case "message":
                            var msg = cmdData.TryGetProperty("value", out var mv) ? mv.GetString() ?? "" : "";
                            if (!string.IsNullOrEmpty(msg))
                            {
                                if (_mainWindow != null) _mainWindow.ShowOverlayMessage(msg);
                                else Serilog.Log.Information("Message command ignored (kiosk not running): {Msg}", msg);
                            }
                            break;

                        case "volume":
                            var vol = cmdData.TryGetProperty("value", out var vv) ? vv.ToString() : "50";
                            if (int.TryParse(vol, out int level))
                                SetSystemVolume(level);
                            break;

                        case "troubleshoot_screenshot":
                        {
                            // Owner requested a capture → take fresh screenshots and
                            // upload them against the given ticket.
                            string tid = "";
                            if (cmdData.TryGetProperty("value", out var tv) && tv.ValueKind == JsonValueKind.Object &&
                                tv.TryGetProperty("ticket_id", out var tidP))
                                tid = tidP.GetString() ?? "";
                            if (!string.IsNullOrEmpty(tid))
                                await SendFreshScreenshotsAsync(tid);
                            break;
                        }

                        case "shortcut_stop_kiosk":
                            // Kiosk-only; headless just logs.
                            if (_mainWindow != null)
                                _mainWindow.StopKioskMode();
                            else
                                Serilog.Log.Information("shortcut_stop_kiosk ignored: kiosk not running");
                            break;

                        case "shortcut_open_status":
                            if (_mainWindow != null)
                                _mainWindow.OpenStatusWindow_Public();
                            else
                                Serilog.Log.Information("shortcut_open_status ignored: kiosk not running");
                            break;

                        case "shortcut_minimize_unlock":
                            if (_mainWindow != null)
                                _mainWindow.MinimizeAll();
                            else
                                Serilog.Log.Information("shortcut_minimize_unlock ignored: kiosk not running");
                            break;

                        case "shortcut_toggle_uneekor_lock":
                            if (_mainWindow != null)
                                _mainWindow.ToggleUneekorLock();
                            else
                                Serilog.Log.Information("shortcut_toggle_uneekor_lock ignored: kiosk not running");
                            break;

                        case "shortcut_dismiss_booking":
                            if (_mainWindow != null)
                                _mainWindow.DismissBookingOverlay_Public();
                            else
                                Serilog.Log.Information("shortcut_dismiss_booking ignored: kiosk not running");
                            break;

                        case "fetch_logs":
                            try
                            {
                                var fbId = "";
                                var sources = Array.Empty<string>();
                                var paths   = Array.Empty<string>();
                                bool withInv = true;
                                int  hours   = 24;
                                if (cmdData.TryGetProperty("value", out var fbVal) && fbVal.ValueKind == JsonValueKind.Object)
                                {
                                    if (fbVal.TryGetProperty("bundle_id", out var b)) fbId = b.GetString() ?? "";
                                    if (fbVal.TryGetProperty("sources", out var s) && s.ValueKind == JsonValueKind.Array)
                                        sources = s.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                                    if (fbVal.TryGetProperty("custom_paths", out var p) && p.ValueKind == JsonValueKind.Array)
                                        paths = p.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                                    if (fbVal.TryGetProperty("with_device_inventory", out var inv) && inv.ValueKind == JsonValueKind.False) withInv = false;
                                    if (fbVal.TryGetProperty("hours", out var h) && h.ValueKind == JsonValueKind.Number) hours = h.GetInt32();
                                }
                                if (!string.IsNullOrEmpty(fbId))
                                    new DiagnosticsCollector(_apiBaseUrl, _licenseKey, _http)
                                        .RunAsync(fbId, sources, paths, withInv, hours);
                            }
                            catch (Exception ex) { Serilog.Log.Warning(ex, "fetch_logs dispatch failed"); }
                            break;

                        case "troubleshoot_execute":
                        {
                            // Dashboard fires this when the owner clicks Execute on a
                            // recommended fix.
                            string ticketId = "";
                            if (cmdData.TryGetProperty("value", out var tx)
                                && tx.ValueKind == JsonValueKind.Object
                                && tx.TryGetProperty("ticket_id", out var ti))
                                ticketId = ti.GetString() ?? "";
                            if (!string.IsNullOrEmpty(ticketId))
                                new TroubleshootRunner(_apiBaseUrl, _licenseKey, _http, _mainWindow)
                                    .ExecuteTicketAsync(ticketId);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    result = "failed";
                    resultError = (ex.Message ?? "").Length > 0 ? ex.Message : ex.ToString();
                    if (resultError.Length > 500) resultError = resultError.Substring(0, 500);
                    Serilog.Log.Error(ex, "Failed to execute remote command: {Type}", type);
                }

                // Self-acking handlers (restart) set suppressAck and ack before the
                // action fires, because by the time this line runs PerformPCRestart
                // may have shut the kiosk process down.
                if (cmdId > 0 && !suppressAck) _ = AckCommandAsync(cmdId, result, resultError);
                });
            }
        }

        private async Task AckCommandAsync(long cmdId, string result, string error)
        {
            try {
                var body    = JsonSerializer.Serialize(new { result, error });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                var url     = $"{_apiBaseUrl.TrimEnd('/')}/api/bays/command/{cmdId}/ack?key={Uri.EscapeDataString(_licenseKey)}";
                await _http.PostAsync(url, content);
            } catch (Exception ex) {
                Serilog.Log.Debug(ex, "ACK failed for cmd {Id}", cmdId);
            }
        }

        public static void SetSystemVolume(int level)
        {
            if (!SystemAudio.SetMasterVolume(level))
                Serilog.Log.Warning("Failed to set system volume to {Level}%", level);
        }

        private static void SwitchDisplay(string mode)
        {
            try
            {
                string arg = mode switch
                {
                    "extend"    => "/extend",
                    "duplicate" => "/clone",
                    "internal"  => "/internal",
                    _           => "/extend"
                };
                Process.Start(new ProcessStartInfo("DisplaySwitch.exe", arg) { CreateNoWindow = true, UseShellExecute = false });
                Serilog.Log.Information("Display mode set to {Mode}", mode);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to switch display mode");
            }
        }

        private static string GetLocalIp()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up
                        || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                            return addr.Address.ToString();
                    }
                }
            }
            catch { }
            return "";
        }

        public void SetGSProService(GSProService service)
        {
            _gsproService = service;
        }

        public void SetUneekorService(UneekorService service)
        {
            _uneekorService = service;
        }

        /// <summary>Applies every server-side config block once at boot.</summary>
        public async Task ApplyBootConfig()
        {
            await ApplyBayConfig();
            await ApplyGSProConfig();
            await ApplyBrandingConfig();
            await ApplyAttractConfig();
            await ApplyIdleBookingConfig();
        }

        // Sim process kill list: every launch-monitor and game process of the sim stack.
        static readonly string[] SimProcessNames = new[]
        {
            "ZCAM", "z3cam", "UneekorEYE", "UneekorIGNITE", "EYEXO", "EYEXOCam", "EYEXR",
            "Firmware", "G3_Main", "G3_Main-Win64-Shipping", "GSPconnect", "GSPro", "UneekorLauncher"
        };

        /// <summary>Force-kill the entire sim process stack. Used by schedule actions
        /// and headless remote commands so no MainWindow instance is required.</summary>
        public static void KillSimProcesses()
        {
            foreach (var procName in SimProcessNames)
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(procName))
                    {
                        try
                        {
                            p.Kill(entireProcessTree: true);
                            p.WaitForExit(3000);
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Debug("Could not kill {Proc}: {Msg}", procName, ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Debug("GetProcessesByName({Proc}) failed: {Msg}", procName, ex.Message);
                }
            }
            Serilog.Log.Information("Sim process stack terminated (headless reset/force-quit).");
        }

        /// <summary>Issue an OS-level PC restart. Used as the headless fallback when no kiosk
        /// MainWindow is running to drive the graceful shutdown flow.</summary>
        public static void RebootPC()
        {
            try
            {
                Process.Start(new ProcessStartInfo("shutdown", "/r /t 0 /f")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                Serilog.Log.Information("PC restart issued (headless).");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to issue PC restart");
            }
        }

        /// <summary>v4.27.24 — Idle-booking config (booking timer + locked-mode + idle messages).
        /// Caches a value-signature so the UI is only rebound when something changed.</summary>
        private async Task ApplyIdleBookingConfig()
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_licenseKey)) return;
            if (_mainWindow == null) return;
            try
            {
                var resp = await _http.GetAsync($"{_apiBaseUrl}/api/bays/config/{Uri.EscapeDataString(_licenseKey)}");
                if (!resp.IsSuccessStatusCode) return;
                var json   = JsonSerializer.Deserialize<JsonElement>(await resp.Content.ReadAsStringAsync());

                JsonElement cfgEl;
                if (!json.TryGetProperty("idle_booking", out cfgEl) || cfgEl.ValueKind != JsonValueKind.Object)
                    return;   // server doesn't ship idle_booking; leave UI defaults in place

                var cfg = IdleBookingConfig.FromJson(cfgEl);
                if (cfg.Signature == _idleBookingSig) return;   // nothing changed
                _idleBookingSig = cfg.Signature;

                await _mainWindow.Dispatcher.InvokeAsync(() => _mainWindow.ApplyIdleBookingConfig(cfg));
                Serilog.Log.Information("Idle-booking config applied: timer={Timer} warn={Warn}m lock@end={Lock} grace={Grace}m pre={Pre}m mode={Mode} msgs={N}",
                    cfg.BookingTimerEnabled, cfg.BookingTimerWarnMinutes,
                    cfg.LockScreenAtEnd, cfg.GraceMinutes, cfg.PreWelcomeMinutes,
                    cfg.LockdownMode, cfg.IdleMessages.Count);
            }
            catch (Exception ex) { Serilog.Log.Debug("ApplyIdleBookingConfig error: {Msg}", ex.Message); }
        }

        /// <summary>Pull the idle-screen (4-mode) settings from /api/bays/config/.
        /// Caches a value-signature so we don't re-download the video or rebind
        /// the UI on every tick when nothing changed.</summary>
        private async Task ApplyAttractConfig()
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_licenseKey)) return;
            if (_mainWindow == null) return;
            try
            {
                var resp = await _http.GetAsync($"{_apiBaseUrl}/api/bays/config/{Uri.EscapeDataString(_licenseKey)}");
                if (!resp.IsSuccessStatusCode) return;
                var json = JsonSerializer.Deserialize<JsonElement>(await resp.Content.ReadAsStringAsync());

                if (!json.TryGetProperty("attract", out var a) || a.ValueKind != JsonValueKind.Object) return;

                bool   enabled   = a.TryGetProperty("enabled",      out var ev) && (ev.ValueKind == JsonValueKind.Number ? ev.GetInt32() == 1 : ev.ValueKind == JsonValueKind.True);
                int    idleMin   = a.TryGetProperty("idle_minutes", out var iv) && iv.ValueKind == JsonValueKind.Number ? iv.GetInt32() : 5;
                string mode      = a.TryGetProperty("mode",         out var mo) ? mo.GetString() ?? "logo" : "logo";
                string text      = a.TryGetProperty("text",         out var te) ? te.GetString() ?? "" : "";
                int    videoVersion = a.TryGetProperty("video_version", out var vv) && vv.ValueKind == JsonValueKind.Number ? vv.GetInt32() : 0;
                string videoUrl  = a.TryGetProperty("video_url",    out var vu) ? vu.GetString() ?? "" : "";

                // Stream the video down only when version changes (or cached file is missing)
                if (mode == "video" && !string.IsNullOrEmpty(videoUrl))
                {
                    if (videoVersion != _attractVideoVersion || string.IsNullOrEmpty(_attractVideoLocalPath) || !File.Exists(_attractVideoLocalPath))
                    {
                        if (await DownloadAttractVideo(videoUrl))
                            _attractVideoVersion = videoVersion;
                    }
                }
                if (mode != "video") _attractVideoLocalPath = "";

                var sig = $"{enabled}|{idleMin}|{mode}|{text}|{videoVersion}|{_attractVideoLocalPath}";
                if (sig == _attractSig) return;     // nothing changed
                _attractSig = sig;

                // UI mutation must run on the dispatcher (DispatcherTimer ticks already arrive there,
                // but be explicit so the helper is safe to call from any thread).
                var localVideo = _attractVideoLocalPath;
                await _mainWindow.Dispatcher.InvokeAsync(() =>
                    _mainWindow.ApplyAttractConfig(enabled, idleMin, mode, text, localVideo));
                Serilog.Log.Information("Idle-screen config applied: enabled={Enabled} idle={Idle}m mode={Mode}", enabled, idleMin, mode);
            }
            catch (Exception ex) { Serilog.Log.Debug("ApplyAttractConfig error: {Msg}", ex.Message); }
        }

        /// <summary>Stream the central attract video to %LOCALAPPDATA%\GolfSimPro\attract_video&lt;ext&gt;.
        /// Filename extension is derived from the response Content-Type so we don't have to
        /// guess. Atomic-renamed at the end so partially-downloaded files never get played.</summary>
        private async Task<bool> DownloadAttractVideo(string videoUrl)
        {
            try
            {
                var url = videoUrl.StartsWith("http") ? videoUrl : $"{_apiBaseUrl}{videoUrl}";
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode)
                {
                    Serilog.Log.Warning("Idle video download failed: {Status}", resp.StatusCode);
                    return false;
                }
                var ct = resp.Content.Headers.ContentType?.MediaType ?? "video/mp4";
                var ext = ct switch
                {
                    "video/webm"      => ".webm",
                    "video/quicktime" => ".mov",
                    _                 => ".mp4",
                };
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GolfSimPro");
                Directory.CreateDirectory(dir);
                var dest = Path.Combine(dir, "attract_video" + ext);
                var tmp  = dest + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    await resp.Content.CopyToAsync(fs);
                // Wipe stale files of other extensions so the bay-app picker doesn't accidentally
                // find an old .mp4 when the new one is .webm.
                foreach (var oldExt in new[] { ".mp4", ".webm", ".mov" })
                {
                    var stale = Path.Combine(dir, "attract_video" + oldExt);
                    if (stale != dest) { try { if (File.Exists(stale)) File.Delete(stale); } catch { } }
                }
                try { if (File.Exists(dest)) File.Delete(dest); } catch { }
                File.Move(tmp, dest);
                _attractVideoLocalPath = dest;
                Serilog.Log.Information("Idle video cached: {Path}", dest);
                return true;
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "DownloadAttractVideo failed"); return false; }
        }

        // ────────────────────────────────────────────────────────────────
        // Central brand logo (replaces the per-PC logo customization)
        // ────────────────────────────────────────────────────────────────

        private async Task ApplyBrandingConfig()
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_licenseKey)) return;
            if (_mainWindow == null) return;
            try
            {
                var resp = await _http.GetAsync($"{_apiBaseUrl}/api/bays/config/{Uri.EscapeDataString(_licenseKey)}");
                if (!resp.IsSuccessStatusCode) return;
                var json = JsonSerializer.Deserialize<JsonElement>(await resp.Content.ReadAsStringAsync());

                if (!json.TryGetProperty("branding", out var b) || b.ValueKind != JsonValueKind.Object) return;

                string source      = b.TryGetProperty("source",       out var src) ? src.GetString() ?? "default" : "default";
                string logoUrl     = b.TryGetProperty("logo_url",     out var lu)  ? lu.GetString()  ?? ""        : "";
                string idleText    = b.TryGetProperty("idle_text",    out var it)  ? it.GetString()  ?? ""        : "";
                int    logoVer     = b.TryGetProperty("logo_version", out var lv)  && lv.ValueKind == JsonValueKind.Number ? lv.GetInt32() : 0;

                // No logo on the server side at all → fall back to default branding
                // and delete any cached logo from a previous brand.
                if (string.IsNullOrEmpty(logoUrl) && string.IsNullOrEmpty(idleText) && source == "default")
                {
                    if (_brandLogoVersion != 0)
                    {
                        DeleteCachedBrandLogo();
                        _brandLogoVersion = 0;
                    }
                    if (_brandSig != "default")
                    {
                        _brandSig = "default";
                        await _mainWindow.Dispatcher.InvokeAsync(() => _mainWindow.ApplyBrandingConfig(""));
                    }
                    return;
                }

                // Download the logo only when version changes (or if the cached file is gone)
                var cachedPath = ControlPanelWindow.GetBrandLogoPathStatic();
                if (!string.IsNullOrEmpty(logoUrl) && (logoVer != _brandLogoVersion || cachedPath == null || !File.Exists(cachedPath)))
                {
                    if (await DownloadBrandLogo(logoUrl))
                        _brandLogoVersion = logoVer;
                }
                else if (string.IsNullOrEmpty(logoUrl) && cachedPath != null)
                {
                    // Admin removed the logo from the brand (or switched to text-only)
                    DeleteCachedBrandLogo();
                    _brandLogoVersion = 0;
                }

                var sig = $"{source}|{_brandLogoVersion}|{idleText}";   // the version cached, so a retried download shows
                if (sig == _brandSig) return;
                _brandSig = sig;

                await _mainWindow.Dispatcher.InvokeAsync(() => _mainWindow.ApplyBrandingConfig(idleText));
                Serilog.Log.Information("Central branding applied: source={Src} logo_v={Ver} idle_text_set={HasText}",
                    source, logoVer, !string.IsNullOrEmpty(idleText));
            }
            catch (Exception ex) { Serilog.Log.Debug("ApplyBrandingConfig error: {Msg}", ex.Message); }
        }

        /// <summary>Download the admin-uploaded central logo to %LOCALAPPDATA%\GolfSimPro\brand_logo.&lt;ext&gt;.
        /// Cleans up older extensions so a swap from PNG → JPG doesn't leave two files.</summary>
        private async Task<bool> DownloadBrandLogo(string logoUrl)
        {
            try
            {
                var url = logoUrl.StartsWith("http") ? logoUrl : $"{_apiBaseUrl}{logoUrl}";
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode)
                {
                    Serilog.Log.Warning("Brand logo download failed: {Status}", resp.StatusCode);
                    return false;
                }
                var ct = resp.Content.Headers.ContentType?.MediaType ?? "image/png";
                var ext = ct switch
                {
                    "image/jpeg"    => ".jpg",
                    "image/webp"    => ".webp",
                    "image/svg+xml" => ".svg",
                    _               => ".png"
                };
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GolfSimPro");
                Directory.CreateDirectory(dir);
                var dest = Path.Combine(dir, "brand_logo" + ext);
                var tmp  = dest + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    await resp.Content.CopyToAsync(fs);
                // Wipe other extensions so swaps don't leave stale files
                foreach (var oldExt in new[] { ".png", ".jpg", ".jpeg", ".webp", ".svg" })
                {
                    var stale = Path.Combine(dir, "brand_logo" + oldExt);
                    if (stale != dest) { try { if (File.Exists(stale)) File.Delete(stale); } catch { } }
                }
                try { if (File.Exists(dest)) File.Delete(dest); } catch { }
                File.Move(tmp, dest);
                Serilog.Log.Information("Brand logo cached: {Path}", dest);
                return true;
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "DownloadBrandLogo failed"); return false; }
        }

        private static void DeleteCachedBrandLogo()
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GolfSimPro");
                if (!Directory.Exists(dir)) return;
                foreach (var f in Directory.GetFiles(dir, "brand_logo.*"))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        /// <summary>Pulls volume + display mode from /api/bays/config/.</summary>
        private async Task ApplyBayConfig()
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_licenseKey)) return;
            try
            {
                var resp = await _http.GetAsync($"{_apiBaseUrl}/api/bays/config/{Uri.EscapeDataString(_licenseKey)}");
                if (!resp.IsSuccessStatusCode) { Serilog.Log.Warning("Bay config fetch failed: {Status}", resp.StatusCode); return; }
                var json = JsonSerializer.Deserialize<JsonElement>(await resp.Content.ReadAsStringAsync());

                if (json.TryGetProperty("volume", out var vol) && vol.ValueKind == JsonValueKind.Number)
                {
                    int v = vol.GetInt32();
                    if (v >= 0 && v <= 100) SetSystemVolume(v);
                }
                // display_mode is intentionally NOT mutated at boot. DISPLAY SWITCH
                // (/clone|/extend|/internal) re-enumerates USB devices and can
                // disconnect the Uneekor camera. The mode is only changed when the
                // dashboard sends a display command.
                if (json.TryGetProperty("display_mode", out var dm) && dm.ValueKind == JsonValueKind.String)
                {
                    var mode = dm.GetString() ?? "";
                    if (!string.IsNullOrEmpty(mode))
                        Serilog.Log.Information("Bay config has display_mode={Mode}; skipping auto-switch on boot to protect Uneekor camera (USB re-enumeration). Use the dashboard Display command to change it on demand.", mode);
                }
                Serilog.Log.Information("Bay config applied from server (volume only; display left untouched)");
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "ApplyBayConfig error"); }
        }

        /// <summary>Pulls GSPro config (blacklist + lock settings) and re-applies when state changes.
        /// The blacklist is part of the change-detection signature, so toggling a course
        /// re-applies the policy via ApplyCourseBlacklist.</summary>
        private async Task ApplyGSProConfig()
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_licenseKey)) return;
            if (_gsproService == null || _mainWindow == null) return;
            try
            {
                var resp = await _http.GetAsync($"{_apiBaseUrl}/api/gspro/config/{Uri.EscapeDataString(_licenseKey)}");
                if (!resp.IsSuccessStatusCode) { Serilog.Log.Debug("GSPro config fetch failed: {Status}", resp.StatusCode); return; }
                var json = JsonSerializer.Deserialize<JsonElement>(await resp.Content.ReadAsStringAsync());

                var newSig = BuildGSProSig(json);
                if (newSig == _lastGSProSig) return;     // nothing changed
                _lastGSProSig = newSig;

                JsonElement? cfgEl = (json.TryGetProperty("config", out var c2) && c2.ValueKind == JsonValueKind.Object) ? c2 : null;
                JsonElement[] coursesArr = json.TryGetProperty("courses", out var courses) && courses.ValueKind == JsonValueKind.Array
                    ? courses.EnumerateArray().ToArray()
                    : Array.Empty<JsonElement>();
                await _mainWindow.Dispatcher.InvokeAsync(() =>
                {
                    if (cfgEl.HasValue) _gsproService.ApplyConfig(cfgEl.Value);
                    _gsproService.ApplyCourseBlacklist(coursesArr);
                });
                Serilog.Log.Information("GSPro policy changed on server — re-applied on bay.");
            }
            catch (Exception ex) { Serilog.Log.Debug("ApplyGSProConfig error: {Msg}", ex.Message); }
        }

        /// <summary>State signature: lock_settings + block_downloads + every (course_name:is_visible) pair.
        /// Any toggle on the owner dashboard changes one of these and triggers a re-apply.</summary>
        private static string BuildGSProSig(JsonElement json)
        {
            var sb = new StringBuilder();
            if (json.TryGetProperty("config", out var c) && c.ValueKind == JsonValueKind.Object)
            {
                sb.Append(c.TryGetProperty("lock_settings",   out var ls) ? ls.ToString() : "0").Append('|');
                sb.Append(c.TryGetProperty("block_downloads", out var bd) ? bd.ToString() : "0").Append('|');
            }
            if (json.TryGetProperty("courses", out var courses) && courses.ValueKind == JsonValueKind.Array)
            {
                var pairs = new List<string>();
                foreach (var co in courses.EnumerateArray())
                {
                    var name = co.TryGetProperty("course_name", out var n) ? n.GetString() ?? "" : "";
                    var vis  = co.TryGetProperty("is_visible",  out var iv) ? iv.ToString() : "1";
                    pairs.Add($"{name}:{vis}");
                }
                // Sort so a re-ordering on the server doesn't trigger a false positive
                pairs.Sort(StringComparer.OrdinalIgnoreCase);
                sb.Append(string.Join(",", pairs));
            }
            return sb.ToString();
        }

        /// <summary>Check the dedicated schedule API every 60s.</summary>
        private async void SchedulePollTick(object? sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || _mainWindow == null) return;

            // Roll the dedup set over daily so re-firing is allowed tomorrow
            if (_lastScheduleClearDate.Date != DateTime.Now.Date)
            {
                _firedSchedules.Clear();
                _lastScheduleClearDate = DateTime.Now;
            }

            try
            {
                var resp = await _http.GetAsync($"{_apiBaseUrl}/api/schedules/due");
                if (!resp.IsSuccessStatusCode) return;

                var body  = await resp.Content.ReadAsStringAsync();
                var json  = JsonSerializer.Deserialize<JsonElement>(body);
                if (json.ValueKind != JsonValueKind.Array) return;

                foreach (var evt in json.EnumerateArray())
                {
                    var licenseKey = evt.TryGetProperty("license_key", out var lk) ? lk.GetString() ?? "" : "";
                    if (!string.IsNullOrEmpty(licenseKey) && !licenseKey.Equals(_licenseKey, StringComparison.OrdinalIgnoreCase))
                        continue;   // Not for this bay

                    var id     = evt.TryGetProperty("id",     out var ii) ? ii.GetString() ?? "" : "";
                    var action = evt.TryGetProperty("action", out var ai) ? ai.GetString() ?? "" : "";
                    var idleThreshold = evt.TryGetProperty("idle_threshold_minutes", out var it) && it.ValueKind == JsonValueKind.Number ? it.GetInt32() : 0;
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(action)) continue;

                    var firedKey = $"{id}-{DateTime.Now:yyyyMMdd-HHmm}";
                    if (!_firedSchedules.Add(firedKey)) continue;   // Already fired this minute

                    // Smart Reset guards: only fire if the sim has been idle AND
                    // at least one shot happened since the last smart reset.
                    if (action == "smart_reset")
                    {
                        var idle = _gsproService?.IdleMinutes ?? 0;
                        var idleEnough = idle >= idleThreshold;
                        var sessionSinceLast = _lastSmartResetAt == null
                            || (_gsproService?.LastShotTime ?? DateTime.MinValue) > _lastSmartResetAt.Value;
                        if (!idleEnough || !sessionSinceLast)
                        {
                            Serilog.Log.Information("smart_reset skipped (schedule {Id}): idle={Idle}m / threshold={Thr}m, sessionSinceLast={Sess}", id, idle, idleThreshold, sessionSinceLast);
                            continue;
                        }
                        Serilog.Log.Information("smart_reset firing (schedule {Id}): idle={Idle}m >= {Thr}m, session since last={Sess}",
                            id, idle, idleThreshold, sessionSinceLast);
                    }

                    Serilog.Log.Information("Scheduled action triggered: {Action} (schedule {Id})", action, id);

                    await _mainWindow.Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            // Defer reset/smart_reset if canvas is suppressing resets.
                            if ((action == "reset" || action == "smart_reset")
                                && _mainWindow.IsCanvasSuppressingResets())
                            {
                                Serilog.Log.Information("Scheduled {Action} deferred: canvas is up and allow_sim_reset_during_idle=false.", action);
                                return;
                            }
                            switch (action)
                            {
                                case "power_on":    await _mainWindow.PowerOnBay();      break;
                                case "shutdown":    await _mainWindow.PerformShutdown(); break;
                                case "restart":     await _mainWindow.PerformPCRestart(); break;
                                case "reset":       await _mainWindow.PerformSoftReset();          break;
                                // smart_reset does a full bay cycle.
                                case "smart_reset": _lastSmartResetAt = DateTime.UtcNow; await _mainWindow.PerformResetFull(); break;
                                default:
                                    Serilog.Log.Warning("Unknown schedule action: {Action}", action);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Error(ex, "Scheduled action {Action} failed", action);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug("Schedule poll error: {Message}", ex.Message);
            }
        }

        public async Task ReportCrash(string appName, string details)
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_licenseKey)) return;
            try
            {
                var payload = JsonSerializer.Serialize(new
                {
                    license_key = _licenseKey,
                    app_name    = appName,
                    details     = details
                });
                var content = new StringContent(payload, Encoding.UTF8, "application/json");
                await _http.PostAsync($"{_apiBaseUrl}/api/bays/crash", content);
                Serilog.Log.Information("Crash reported: {App}", appName);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to report crash");
            }
        }

        /// <summary>v4.25.0+ — Fetch the current bay's booking + player profile + recent shots.
        /// Returns null when the bay has no active booking or the API is unreachable.</summary>
        public async Task<JsonElement?> GetCurrentBooking()
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_licenseKey)) return null;
            try
            {
                var resp = await _http.GetAsync($"{_apiBaseUrl}/api/bookings/current?license_key={Uri.EscapeDataString(_licenseKey)}");
                if (!resp.IsSuccessStatusCode) return null;
                var body = await resp.Content.ReadAsStringAsync();
                var json = JsonSerializer.Deserialize<JsonElement>(body);
                if (!json.TryGetProperty("booking", out var b)) return null;
                if (b.ValueKind == JsonValueKind.Null) return null;
                return b;
            }
            catch (Exception ex) { Serilog.Log.Debug("GetCurrentBooking error: {Msg}", ex.Message); return null; }
        }

        /// <summary>v4.27.6 — generic cross-bay player history lookup. Identifies by
        /// email or name (name is a fallback for walk-ups).</summary>
        public async Task<JsonElement?> GetPlayerHistory(string email, string? name)
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_licenseKey)) return null;
            if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                var url = $"{_apiBaseUrl}/api/bookings/player-history?license_key={Uri.EscapeDataString(_licenseKey)}";
                if (!string.IsNullOrWhiteSpace(email)) url += $"&email={Uri.EscapeDataString(email)}";
                if (!string.IsNullOrWhiteSpace(name))  url += $"&name={Uri.EscapeDataString(name)}";
                var resp = await _http.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return null;
                var body = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<JsonElement>(body);
            }
            catch (Exception ex) { Serilog.Log.Debug("GetPlayerHistory error: {Msg}", ex.Message); return null; }
        }

        /// <summary>v4.27.20 — fetch whether this bay belongs to an active league and
        /// if so, the league's details for the welcome theme.</summary>
        public async Task<JsonElement?> GetLeagueBayContext()
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_licenseKey)) return null;
            try
            {
                var url  = $"{_apiBaseUrl}/api/leagues/bay-context-by-license?license_key={Uri.EscapeDataString(_licenseKey)}";
                var resp = await _http.GetAsync(url);
                if (!resp.IsSuccessStatusCode) return null;
                var body = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<JsonElement>(body);
            }
            catch (Exception ex) { Serilog.Log.Debug("GetLeagueBayContext error: {Msg}", ex.Message); return null; }
        }

        /// <summary>v4.26.0+ — Verify a booking check-in code against the bay's
        /// booking. Returns true on match, false otherwise.</summary>
        public async Task<bool> VerifyBookingCode(string bookingId, string code)
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_licenseKey)) return false;
            try
            {
                var payload = JsonSerializer.Serialize(new { license_key = _licenseKey, booking_id = bookingId, code });
                var resp = await _http.PostAsync(
                    $"{_apiBaseUrl}/api/bookings/verify-code",
                    new StringContent(payload, Encoding.UTF8, "application/json"));
                if (!resp.IsSuccessStatusCode) return false;
                var body = await resp.Content.ReadAsStringAsync();
                var j    = JsonSerializer.Deserialize<JsonElement>(body);
                return j.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "VerifyBookingCode failed");
                return false;
            }
        }
        /// <summary>Handle the booking_bg block from a heartbeat response.
        /// Downloads + caches the referenced image (extension from the response
        /// Content-Type: .png/.webp/.jpg). Never throws — any failure just leaves
        /// the local cache untouched.</summary>
        private async Task HandleBookingBgFromHeartbeat(JsonElement response)
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dir          = Path.Combine(localAppData, "GolfSimPro", "booking-bg");

                int    targetV  = 0;
                string urlFromServer = "";
                if (response.TryGetProperty("booking_bg", out var bg) && bg.ValueKind == JsonValueKind.Object) {
                    if (bg.TryGetProperty("version", out var vEl) && vEl.ValueKind == JsonValueKind.Number)
                        targetV = vEl.GetInt32();
                    if (bg.TryGetProperty("url", out var uEl) && uEl.ValueKind == JsonValueKind.String)
                        urlFromServer = uEl.GetString() ?? "";
                }

                if (targetV == _cachedBookingBgVersion) return;   // already current

                if (targetV <= 0) {
                    try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch {}
                    _cachedBookingBgVersion = 0;
                    Serilog.Log.Information("Booking bg: cleared local cache (owner removed upload).");
                    return;
                }

                if (string.IsNullOrWhiteSpace(urlFromServer)) return;

                using var resp = await _http.GetAsync(urlFromServer);
                if (!resp.IsSuccessStatusCode) {
                    Serilog.Log.Warning("Booking bg: HTTP {S}", (int)resp.StatusCode);
                    return;
                }
                byte[] bytes    = await resp.Content.ReadAsByteArrayAsync();
                if (bytes == null || bytes.Length < 1024) {
                    Serilog.Log.Warning("Booking bg: empty / too small ({N} bytes)", bytes?.Length ?? 0);
                    return;
                }
                var contentType = resp.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "image/jpeg";
                string ext = contentType switch {
                    "image/png"  => ".png",
                    "image/webp" => ".webp",
                    _            => ".jpg",
                };

                Directory.CreateDirectory(dir);
                try {
                    foreach (var stale in Directory.GetFiles(dir, "booking-bg*")) {
                        try { File.Delete(stale); } catch {}
                    }
                } catch {}

                var targetPath = Path.Combine(dir, $"booking-bg-v{targetV}{ext}");
                File.WriteAllBytes(targetPath, bytes);
                _cachedBookingBgVersion = targetV;
                Serilog.Log.Information("Booking bg: cached v{V} ({N} bytes) -> {Path}", targetV, bytes.Length, targetPath);
            }
            catch (Exception ex) {
                Serilog.Log.Debug("Booking bg sync failed: {Msg}", ex.Message);
            }
        }


        /// <summary>Capture fresh full-screen + per-monitor PNGs and upload them as
        /// troubleshoot screenshots tagged with the originating ticket id.
        ///
        /// Each upload carries its capture kind in the X-Screenshot-Kind header.</summary>
        private async Task SendFreshScreenshotsAsync(string ticketId)
        {
            if (string.IsNullOrEmpty(_apiBaseUrl) || string.IsNullOrEmpty(_licenseKey)) return;
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null) return;

                // v4.28.10 — include the troubleshoot overlay in screenshots.
                var captures = await dispatcher.InvokeAsync(() =>
                {
                    var overlays = new System.Collections.Generic.List<Window>();
                    try { if (App.TroubleshootOverlayInstance != null) overlays.Add(App.TroubleshootOverlayInstance); } catch { }
                    return ScreenCapture.CaptureAllMonitors(overlays);
                }).Task.ConfigureAwait(false);

                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var token = DeviceCredentials.LoadToken();
                if (!string.IsNullOrEmpty(token)) http.DefaultRequestHeaders.Add("X-Device-Token", token);
                var url = $"{_apiBaseUrl}/api/troubleshoot/tickets/{Uri.EscapeDataString(ticketId)}/screenshot?key={Uri.EscapeDataString(_licenseKey)}";

                int uploaded = 0;
                foreach (var (kind, bytes) in captures)
                {
                    if (bytes == null || bytes.Length == 0) continue;
                    try
                    {
                        var content = new ByteArrayContent(bytes);
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                        content.Headers.Add("X-Screenshot-Kind", kind);
                        var resp = await http.PostAsync(url, content);
                        if (resp.IsSuccessStatusCode) uploaded++;
                    }
                    catch (Exception ex) { Serilog.Log.Warning(ex, "Screenshot upload ({Kind}) failed", kind); }
                }
                Serilog.Log.Information("Uploaded {N} fresh screenshot(s) for ticket {Id}", uploaded, ticketId);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "SendFreshScreenshotsAsync failed for ticket {Id}", ticketId);
            }
        }

        public void Stop()
        {
            _heartbeatTimer.Stop();
            _schedulePollTimer.Stop();
        }
    }
}
