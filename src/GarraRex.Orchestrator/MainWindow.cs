using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GarraRex.Orchestrator.Services;
using GarraRex.Orchestrator.Views;
using Serilog;

namespace GarraRex.Orchestrator
{
    /// <summary>
    /// The kiosk supervisor. One instance, created by the Control Panel the first
    /// time the kiosk starts and reused after. It boots and watches the sim stack
    /// (launch monitor + game), drives the player's canvas and booking timer, runs
    /// the resets that remote commands, ResetApi and troubleshoot tickets ask for,
    /// and its own window is the attract (idle) screen.
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>"stopped", "license", "uneekor", "gspro" or "running".</summary>
        public static string BootStage { get; private set; } = "stopped";

        private static bool _resetApiStarted;   // ResetApi has no Stop: once per process

        private readonly ControlPanelWindow _controlPanel;
        private readonly DispatcherTimer _supervisorTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        private readonly DispatcherTimer _bookingPollTimer = new() { Interval = TimeSpan.FromSeconds(30) };
        private readonly (string Keys, Action Run)[] _hotkeys;
        private ApiService? _api;
        private GSProService? _gspro;
        private UnifiedCanvasController? _canvas;
        private BookingTimerOverlay? _bookingTimer;
        private IdleBookingConfig _idleCfg = IdleBookingConfig.Defaults();
        private CancellationTokenSource? _bootCts;
        private HwndSource? _hotkeySource;
        private bool _supervising;        // off after ForceQuitAll until the stack is started again
        private bool _resetInProgress;
        private bool _uneekorLocked = true;

        // Booking flow: the booking in hand and how far it got.
        private string _bookingId = "";
        private DateTime _bookingLatestEndUtc;   // the end the server gave last
        private DateTime? _bookingTimerEndUtc;   // the end the booking timer shows
        private bool _welcomeShown, _bookingStarted, _bookingEnded;

        // Watchdog
        private int _gsproRelaunches, _fullStackRestarts;
        private DateTime? _gsproUnresponsiveSinceUtc;
        private bool _watchdogGaveUp;

        // Attract screen
        private bool _attractEnabled;
        private bool _attractHeldDown;   // after MinimizeAll, until the bay sees local input again
        private int _attractIdleMinutes = 5;
        private string _attractMode = "logo", _attractText = "", _attractVideo = "", _brandIdleText = "";
        private readonly Image _attractLogo = new() { MaxHeight = 320, MaxWidth = 900, Margin = new Thickness(0, 0, 0, 30) };
        private readonly TextBlock _attractTextBlock = new()
        {
            FontSize = 48,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 1400,
        };
        private readonly MediaElement _attractVideoElement = new()
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Stop,
            Stretch = Stretch.Uniform,
        };

        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);
        private const int WM_HOTKEY = 0x0312, HotkeyBaseId = 0x4C56;
        private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;
        private const int SW_SHOWMINNOACTIVE = 7, SW_RESTORE = 9;

        public MainWindow(ControlPanelWindow controlPanel)
        {
            _controlPanel = controlPanel;
            Title = "LanleVik Kiosk";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Background = Brushes.Black;

            _attractVideoElement.MediaEnded += (_, _) =>
            {
                _attractVideoElement.Position = TimeSpan.Zero;
                _attractVideoElement.Play();
            };
            var centre = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            centre.Children.Add(_attractLogo);
            centre.Children.Add(_attractTextBlock);
            var root = new Grid();
            root.Children.Add(_attractVideoElement);
            root.Children.Add(centre);
            Content = root;
            _attractLogo.Source = UnifiedCanvasWindow.LoadLogo(ControlPanelWindow.GetBrandLogoPathStatic());

            // Any input on the attract screen hides it.
            PreviewKeyDown += (_, _) => HideAttract();
            PreviewMouseDown += (_, _) => HideAttract();
            PreviewTouchDown += (_, _) => HideAttract();

            _supervisorTimer.Tick += (_, _) => SupervisorTick();
            _bookingPollTimer.Tick += async (_, _) => await PollBookingAsync();
            _hotkeys = new (string, Action)[]
            {
                ("Ctrl+Shift+B", DismissBookingOverlay_Public),
                ("Ctrl+Shift+I", MinimizeAll),
                ("Ctrl+Shift+L", () => _canvas?.RestoreWindows()),
                (Config.AdminOverrideKeys, () => { StopKioskMode(); _controlPanel.ShowFromTray(); }),
            };
        }

        /// <summary>The running kiosk's GSPro monitor (idle minutes, last round) for the local smart reset.</summary>
        internal GSProService? GSPro => _gspro;

        private static string LaunchMonitorProcess =>
            StackProfile.Current.LaunchMonitor.Process is { Length: > 0 } p ? p : Config.UneekorLauncherProcess;
        private static string GameProcess =>
            StackProfile.Current.Game.Process is { Length: > 0 } p ? p : "GSPro";

        // ── Start / stop ──────────────────────────────────────────────────

        /// <summary>Starts the kiosk behind the licence check and returns the check's
        /// result. When it refuses, nothing else starts.</summary>
        public async Task<(bool License, bool OfflineGrace, TimeSpan Remaining)> StartKioskMode()
        {
            BootStage = "license";
            _api = new ApiService(this);
            var license = await _api.ValidateLicenseWithGrace(Config.ApiBaseUrl, Config.LicenseKey);
            if (!license.License)
            {
                Log.Warning("Kiosk not started: the licence check refused.");
                _api = null;
                BootStage = "stopped";
                return license;
            }
            if (StoppedMeanwhile()) return license;

            _canvas = new UnifiedCanvasController();
            _canvas.UpdateConfig(_idleCfg);
            _canvas.WelcomeStartClicked += (_, _) => OnWelcomeStartClicked();
            _canvas.EnterBoot("Starting up…");

            _gspro = new GSProService(this) { GSProInstallPath = ResolveGSProInstallPath() };
            ApplyLocalGSProPolicy(_gspro);
            _gspro.Start();
            _api.SetGSProService(_gspro);
            _api.SetUneekorService(new UneekorService());
            await _api.ApplyBootConfig();
            if (StoppedMeanwhile()) return license;
            _api.Start();
            if (!_resetApiStarted)
            {
                _resetApiStarted = true;
                try { new ResetApi(this).Start(); }
                catch (Exception ex) { Log.Warning(ex, "ResetApi failed to start"); }
            }
            _bookingTimer = new BookingTimerOverlay();
            _bookingTimer.ApplyConfig(_idleCfg.BookingTimerEnabled, _idleCfg.BookingTimerWarnMinutes);
            RegisterHotkeys();
            _supervisorTimer.Start();
            _bookingId = "";
            _welcomeShown = false;
            _bookingPollTimer.Start();
            _gsproRelaunches = _fullStackRestarts = 0;
            _watchdogGaveUp = false;

            _bootCts = new CancellationTokenSource();
            _ = RunBootSequence(Config.BootSequenceDelay, _bootCts.Token);
            Log.Information("Kiosk started ({Mode}).", license.OfflineGrace ? "offline grace" : "licence valid");
            return license;
        }

        /// <summary>Stop kiosk was pressed while this start awaited: undo what it made.</summary>
        private bool StoppedMeanwhile()
        {
            if (BootStage != "stopped") return false;
            _canvas?.Dispose();
            _canvas = null;
            _gspro?.Stop();
            _gspro = null;
            Log.Information("Kiosk start abandoned: stopped while starting.");
            return true;
        }

        /// <summary>Stops supervising and hides the kiosk; the sim apps keep running and
        /// the Control Panel resumes its headless heartbeat.</summary>
        public void StopKioskMode()
        {
            _bootCts?.Cancel();
            _supervising = false;
            _supervisorTimer.Stop();
            _bookingPollTimer.Stop();
            _api?.Stop();
            _api = null;
            _gspro?.Stop();
            _gspro = null;
            _canvas?.Dispose();
            _canvas = null;
            _bookingTimer?.Dispose();
            _bookingTimer = null;
            UnregisterHotkeys();
            HideAttract();
            BootStage = "stopped";
            Log.Information("Kiosk stopped; sim apps left running.");
            _ = _controlPanel.StartHeadless();
        }

        private string ResolveGSProInstallPath()
        {
            var settings = _controlPanel.Settings;
            if (settings.TryGetProperty("Paths", out var paths) && paths.ValueKind == JsonValueKind.Object
                && paths.TryGetProperty("GSProPath", out var gp) && gp.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(gp.GetString()))
                return gp.GetString()!;
            // Three folders above ...\Core\GSP\GSPro.exe
            var exe = TroubleshootRunner.LoadConfiguredPaths().gsproExe;
            return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(exe))) ?? "";
        }

        private void ApplyLocalGSProPolicy(GSProService gspro)
        {
            var settings = _controlPanel.Settings;
            if (!settings.TryGetProperty("GSPro", out var g) || g.ValueKind != JsonValueKind.Object) return;
            bool Flag(string name) => g.TryGetProperty(name, out var f) && f.ValueKind == JsonValueKind.True;
            var blocked = g.TryGetProperty("BlockedCourses", out var bc) && bc.ValueKind == JsonValueKind.Array
                ? bc.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.String).Select(c => c.GetString() ?? "").ToList()
                : new System.Collections.Generic.List<string>();
            gspro.ApplyLocalPolicy(Flag("LockSettings"), Flag("BlockAllDownloads"), blocked);
        }

        // ── Boot sequence and stack control ───────────────────────────────

        private async Task RunBootSequence(int initialDelayMs, CancellationToken ct)
        {
            _supervising = true;
            try
            {
                _canvas?.UpdateBootStatus("Preparing the bay…");
                await Task.Delay(initialDelayMs, ct);
                BootStage = "uneekor";
                await StartLaunchMonitor(ct);
                BootStage = "gspro";
                await StartGame(ct);
                BootStage = "running";
                _canvas?.EnterIdle();
                Log.Information("Boot sequence complete.");
            }
            catch (OperationCanceledException) { Log.Information("Boot sequence cancelled."); }
        }

        /// <summary>Launches the launch monitor unless it runs, clicks its start button,
        /// then waits for it to settle.</summary>
        private async Task StartLaunchMonitor(CancellationToken ct = default)
        {
            var lm = StackProfile.Current.LaunchMonitor;
            _canvas?.UpdateBootStatus($"Starting {lm.Name}…");
            var exe = lm.Exe is { Length: > 0 } e ? e : TroubleshootRunner.LoadConfiguredPaths().uneekorExe;
            if (await EnsureRunning(LaunchMonitorProcess, exe))
                await UiAutoClicker.AutoClickStartNow(LaunchMonitorProcess,
                    lm.StartButtons.Count > 0 ? lm.StartButtons.ToArray() : UiAutoClicker.StartButtonCandidates);
            await Task.Delay(Config.UneekorStabilizationDelay, ct);
        }

        /// <summary>Restores locked settings, launches the game unless it runs, then waits for it to settle.</summary>
        private async Task StartGame(CancellationToken ct = default)
        {
            var game = StackProfile.Current.Game;
            _canvas?.UpdateBootStatus($"Starting {game.Name}…");
            _gspro?.RestoreLockedSettings();
            await EnsureRunning(GameProcess, game.Exe is { Length: > 0 } e ? e : TroubleshootRunner.LoadConfiguredPaths().gsproExe);
            await Task.Delay(Config.GSProStabilizationDelay, ct);
        }

        private static async Task<bool> EnsureRunning(string process, string exe)
        {
            if (Process.GetProcessesByName(process).Length > 0) return true;
            if (await TroubleshootRunner.LaunchAndWaitForProcess(exe, process, Config.GlobalBootTimeoutSeconds)) return true;
            Log.Warning("Gave up starting {Process} ({Exe}) after {Seconds}s", process, exe, Config.GlobalBootTimeoutSeconds);
            return false;
        }

        private async Task RestartLaunchMonitor(CancellationToken ct)
        {
            await TroubleshootRunner.CloseProcessGraceful(LaunchMonitorProcess);
            await Task.Delay(1500, ct);
            await StartLaunchMonitor(ct);
        }

        private async Task RestartGame(CancellationToken ct)
        {
            await TroubleshootRunner.CloseProcessGraceful(GameProcess);
            if (StackProfile.Current.Bridge?.Process is { Length: > 0 } bridge)
                await TroubleshootRunner.CloseProcessGraceful(bridge);
            await Task.Delay(1500, ct);
            await StartGame(ct);
        }

        /// <summary>Runs a reset, one at a time, behind the boot screen (from idle or a session,
        /// returned to after); a welcome, grace or lock-down screen stays up instead. Force quit,
        /// shutdown and stop cancel it, and it then leaves supervision off.</summary>
        private async Task RunReset(string status, Func<CancellationToken, Task> reset)
        {
            if (_resetInProgress)
            {
                Log.Information("Reset '{Status}' skipped: another reset is under way.", status);
                return;
            }
            _resetInProgress = true;
            var prior = _canvas?.State;
            bool behindBoot = prior is UnifiedCanvasController.CanvasState.Idle or UnifiedCanvasController.CanvasState.InSession;
            if (behindBoot) _canvas!.EnterBoot(status);
            if (_bootCts == null || _bootCts.IsCancellationRequested) _bootCts = new CancellationTokenSource();
            var ct = _bootCts.Token;
            try { await reset(ct); }
            catch (Exception ex) { Log.Warning(ex, "Reset '{Status}' failed", status); }
            finally
            {
                _resetInProgress = false;
                if (!ct.IsCancellationRequested) _supervising = true;
                if (behindBoot && prior == UnifiedCanvasController.CanvasState.InSession) _canvas?.EnterInSession();
                else if (behindBoot) _canvas?.EnterIdle();
            }
        }

        public Task PerformSoftReset() => RunReset($"Restarting {StackProfile.Current.Game.Name}…", RestartGame);

        public Task PerformResetUneekor() => RunReset($"Restarting {StackProfile.Current.LaunchMonitor.Name}…", RestartLaunchMonitor);

        public Task PerformResetFull() => RunReset("Restarting the bay…", async ct =>
        {
            await RestartLaunchMonitor(ct);
            await RestartGame(ct);
        });

        /// <summary>Boots whatever of the stack isn't running.</summary>
        public async Task PowerOnBay()
        {
            if (Process.GetProcessesByName(LaunchMonitorProcess).Length > 0 && Process.GetProcessesByName(GameProcess).Length > 0) return;
            _bootCts?.Cancel();
            _bootCts = new CancellationTokenSource();
            _canvas?.EnterBoot("Powering on the bay…");
            await RunBootSequence(0, _bootCts.Token);
        }

        public Task ForceQuitAll()
        {
            _supervising = false;
            _bootCts?.Cancel();
            Log.Warning("Force quit: supervision paused, killing the sim stack.");
            return Task.Run(ApiService.KillSimProcesses);
        }

        public Task PerformPCRestart() => CloseStackAndShutdown("/r /t 0");

        public Task PerformShutdown() => CloseStackAndShutdown("/s /t 0");

        private async Task CloseStackAndShutdown(string args)
        {
            _supervising = false;
            _bootCts?.Cancel();
            Log.Warning("Closing the sim stack, then shutdown {Args}", args);
            await TroubleshootRunner.CloseProcessGraceful(GameProcess);
            await TroubleshootRunner.CloseProcessGraceful(LaunchMonitorProcess);
            RunShutdown(args);
        }

        /// <summary>Flushes the log and runs Windows' shutdown with the given arguments.</summary>
        internal static void RunShutdown(string args)
        {
            Log.CloseAndFlush();
            try { Process.Start(new ProcessStartInfo("shutdown", args) { CreateNoWindow = true, UseShellExecute = false }); }
            catch { /* the log is already closed — nothing left to report to */ }
        }

        // ── Supervisor tick: launch-monitor lock, attract screen, watchdog ──

        private void SupervisorTick()
        {
            if (BootStage != "running" || !_supervising) return;
            if (_uneekorLocked && !_resetInProgress) ShowLaunchMonitorWindows(SW_SHOWMINNOACTIVE);
            UpdateAttract();
            if (!_resetInProgress) _ = WatchdogAsync();
        }

        /// <summary>Restarts a game that is gone, frozen or over its memory ceiling (then the
        /// whole stack, then gives up), and a launch monitor that is gone.</summary>
        private async Task WatchdogAsync()
        {
            var reason = GameFailure();
            if (reason != null)
            {
                _gsproUnresponsiveSinceUtc = null;
                if (_watchdogGaveUp) return;
                Log.Warning("Watchdog: {Game} {Reason}", GameProcess, reason);
                _ = _api?.ReportCrash("GSPro", reason);
                if (_gsproRelaunches < Config.MaxGSProRelaunches)
                {
                    _gsproRelaunches++;
                    await PerformSoftReset();
                }
                else if (_fullStackRestarts < Config.MaxFullStackRestarts)
                {
                    _fullStackRestarts++;
                    await PerformResetFull();
                }
                else
                {
                    _watchdogGaveUp = true;
                    Log.Error("Watchdog: {Relaunches} game relaunches and {Restarts} full restarts used up; no more tries until the kiosk restarts.",
                        _gsproRelaunches, _fullStackRestarts);
                }
                return;
            }

            if (Process.GetProcessesByName(LaunchMonitorProcess).Length == 0)
            {
                Log.Warning("Watchdog: {Process} is gone", LaunchMonitorProcess);
                _ = _api?.ReportCrash(StackProfile.Current.LaunchMonitor.Name, "not running");
                await PerformResetUneekor();
            }
        }

        /// <summary>Why the game needs a restart, or null while it is healthy.</summary>
        private string? GameFailure()
        {
            var game = Process.GetProcessesByName(GameProcess);
            if (game.Length == 0) return "not running";
            if (_gspro?.IsResponding == false)
            {
                _gsproUnresponsiveSinceUtc ??= DateTime.UtcNow;
                if ((DateTime.UtcNow - _gsproUnresponsiveSinceUtc.Value).TotalSeconds >= Config.GSProFreezeTimeoutSeconds)
                    return $"not responding for {Config.GSProFreezeTimeoutSeconds}s";
            }
            else _gsproUnresponsiveSinceUtc = null;
            try
            {
                if (game[0].WorkingSet64 > Config.MemoryCriticalBytes)
                    return $"working set {game[0].WorkingSet64 / (1024 * 1024)} MB over the ceiling";
            }
            catch { /* exited meanwhile — the next tick sees it gone */ }
            return null;
        }

        private static void ShowLaunchMonitorWindows(int command)
        {
            foreach (var p in Process.GetProcessesByName(LaunchMonitorProcess))
            {
                try { if (p.MainWindowHandle != IntPtr.Zero) ShowWindow(p.MainWindowHandle, command); }
                catch { /* process exited meanwhile */ }
            }
        }

        /// <summary>Locked (the default): the launch monitor's windows are kept minimised,
        /// out of the player's reach. Unlocking restores them once.</summary>
        public void ToggleUneekorLock()
        {
            _uneekorLocked = !_uneekorLocked;
            Log.Information("Launch-monitor lock {State}.", _uneekorLocked ? "on" : "off");
            if (!_uneekorLocked) ShowLaunchMonitorWindows(SW_RESTORE);
        }

        private void UpdateAttract()
        {
            bool canvasUp = _canvas != null && _canvas.State != UnifiedCanvasController.CanvasState.None
                && _canvas.State != UnifiedCanvasController.CanvasState.InSession;
            if (_gspro != null && _gspro.IdleMinutes < _attractIdleMinutes) _attractHeldDown = false;
            bool want = !_attractHeldDown && _attractEnabled && !canvasUp && _gspro is { RoundActive: false } g && g.IdleMinutes >= _attractIdleMinutes;
            if (want && !IsVisible) ShowAttract();
            else if (!want && IsVisible) HideAttract();
        }

        private void ShowAttract()
        {
            WindowState = WindowState.Normal;
            RenderAttract();
            Show();
            MonitorManager.PositionWindowOnMonitor(new WindowInteropHelper(this).Handle, Config.TargetMonitorIndex);
            WindowState = WindowState.Maximized;
            Activate();
        }

        private void HideAttract()
        {
            if (!IsVisible) return;
            _attractVideoElement.Stop();
            _attractVideoElement.Source = null;   // release the file: the heartbeat may replace it
            Hide();
        }

        private void RenderAttract()
        {
            var text = string.IsNullOrWhiteSpace(_attractText) ? _brandIdleText : _attractText;
            bool showVideo = _attractMode == "video" && File.Exists(_attractVideo);
            bool showText = _attractMode == "text" && !string.IsNullOrWhiteSpace(text);
            _attractTextBlock.Text = text;
            _attractTextBlock.Visibility = showText ? Visibility.Visible : Visibility.Collapsed;
            _attractLogo.Visibility = showVideo || showText ? Visibility.Collapsed : Visibility.Visible;
            _attractVideoElement.Visibility = showVideo ? Visibility.Visible : Visibility.Collapsed;
            if (showVideo)
            {
                _attractVideoElement.Source = new Uri(_attractVideo);
                _attractVideoElement.Play();
            }
            else _attractVideoElement.Source = null;
        }

        public void ApplyAttractConfig(bool enabled, int idleMinutes, string mode, string text, string videoPath)
        {
            _attractEnabled = enabled;
            _attractIdleMinutes = idleMinutes;
            _attractMode = mode ?? "logo";
            _attractText = text ?? "";
            _attractVideo = videoPath ?? "";
            if (!enabled) HideAttract();
            else if (IsVisible) RenderAttract();
        }

        public void ApplyBrandingConfig(string idleText)
        {
            _canvas?.RefreshBrandLogo();
            _attractLogo.Source = UnifiedCanvasWindow.LoadLogo(ControlPanelWindow.GetBrandLogoPathStatic());
            _brandIdleText = idleText ?? "";
            if (IsVisible) RenderAttract();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Reused for every kiosk start: hide instead of closing.
            e.Cancel = true;
            HideAttract();
            base.OnClosing(e);
        }

        // ── Canvas, booking timer and the operator's shortcuts ─────────────

        public void ApplyIdleBookingConfig(IdleBookingConfig cfg)
        {
            _idleCfg = cfg;
            _canvas?.UpdateConfig(cfg);
            _bookingTimer?.ApplyConfig(cfg.BookingTimerEnabled, cfg.BookingTimerWarnMinutes);
        }

        /// <summary>True while the canvas is up and the owner doesn't allow sim resets during idle.</summary>
        public bool IsCanvasSuppressingResets() =>
            _canvas != null
            && _canvas.State != UnifiedCanvasController.CanvasState.None
            && _canvas.State != UnifiedCanvasController.CanvasState.InSession
            && !_idleCfg.AllowSimResetDuringIdle;

        public void DismissBookingOverlay_Public() => _canvas?.ForceDismiss();

        public void MinimizeAll()
        {
            _canvas?.MinimizeWindows();
            _attractHeldDown = true;
            HideAttract();
        }

        public void OpenStatusWindow_Public() => _controlPanel.ShowFromTray();

        /// <summary>A topmost banner that closes itself after about 10 seconds.</summary>
        public void ShowOverlayMessage(string msg)
        {
            var banner = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight,
                Top = 40,
                Content = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x10, 0x16, 0x27)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x5B, 0xC5, 0x00)),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(32, 18, 32, 18),
                    Child = new TextBlock
                    {
                        Text = msg,
                        FontSize = 28,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 1000,
                    },
                },
            };
            banner.Loaded += (_, _) => banner.Left = (SystemParameters.PrimaryScreenWidth - banner.ActualWidth) / 2;
            banner.Show();
            var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            closeTimer.Tick += (_, _) =>
            {
                closeTimer.Stop();
                banner.Close();
            };
            closeTimer.Start();
            Log.Information("Overlay message shown: {Msg}", msg);
        }

        // ── Booking flow: welcome, booking timer, grace and lock-down ──────

        /// <summary>Polled every 30 s while the kiosk runs (not while it boots or resets, which
        /// hand the canvas back to idle). Booking JSON:
        /// {"id","player_name","start_time","end_time"}, ISO 8601 UTC.</summary>
        private async Task PollBookingAsync()
        {
            if (_api == null || BootStage != "running" || _resetInProgress) return;
            var current = await _api.GetCurrentBooking();
            if (_canvas == null) return;   // the kiosk stopped meanwhile
            string Str(JsonElement b, string name) =>
                b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            if (current is not JsonElement booking
                || !UpdateService.TryParseUtc(Str(booking, "start_time"), out var start)
                || !UpdateService.TryParseUtc(Str(booking, "end_time"), out var end))
            {
                _bookingTimer?.Hide();
                _bookingTimerEndUtc = null;
                if (!_welcomeShown || _bookingEnded) return;
                if (DateTime.UtcNow >= _bookingLatestEndUtc) EndBooking(_bookingLatestEndUtc);
                else if (_canvas.State == UnifiedCanvasController.CanvasState.PreWelcome)
                {
                    // Gone before its end while the welcome is up: cancelled.
                    _canvas.EnterIdle();
                    _bookingId = "";
                    _welcomeShown = false;
                }
                return;
            }

            var id = booking.TryGetProperty("id", out var idEl) ? idEl.ToString() : "";
            if (id != _bookingId)
            {
                _bookingId = id;
                _welcomeShown = _bookingStarted = _bookingEnded = false;
                _bookingTimerEndUtc = null;
            }
            _bookingLatestEndUtc = end;
            var now = DateTime.UtcNow;

            if (now >= end)
            {
                if (!_bookingEnded) EndBooking(end);
                return;
            }

            if (_bookingStarted && _bookingTimerEndUtc != end)
            {
                // A later end is an extension: the timer shows the badge.
                _bookingTimerEndUtc = end;
                _bookingTimer?.SetBookingEnd(end);
                if (_bookingEnded)
                {
                    _bookingEnded = false;
                    _canvas.EnterInSession();
                }
            }
            else if (!_welcomeShown && now >= start.AddMinutes(-_idleCfg.PreWelcomeMinutes))
            {
                ShowWelcome(Str(booking, "player_name"), start, end);
            }
        }

        /// <summary>The booking's end: grace when the owner gives some, else lock-down when wanted.</summary>
        private void EndBooking(DateTime end)
        {
            _bookingEnded = true;
            if (_idleCfg.GraceMinutes > 0) _canvas?.EnterGrace(end.AddMinutes(_idleCfg.GraceMinutes));
            else if (_idleCfg.LockScreenAtEnd) _canvas?.EnterLockdown();
        }

        private void ShowWelcome(string playerName, DateTime startUtc, DateTime endUtc)
        {
            var start = startUtc.ToLocalTime();
            var end = endUtc.ToLocalTime();
            int minutes = (int)(endUtc - startUtc).TotalMinutes;
            var vars = new Dictionary<string, string>
            {
                ["{{bay-name}}"] = "Bay " + Config.SimId,
                ["{{duration}}"] = minutes.ToString(),
                ["{{start-time}}"] = start.ToString("t"),
            };
            if (!string.IsNullOrWhiteSpace(playerName)) vars["{{player-name}}"] = playerName;
            var lines = BookingWelcomeConfig.Resolve(vars).Replace("\r\n", "\n").Replace("\r", "\n")
                .Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            string Tier(int i) => i < lines.Length ? lines[i] : "";
            _canvas?.EnterPreWelcome(Tier(0), Tier(1), Tier(2), $"{start:t} – {end:t}  ({minutes} min)");
            _welcomeShown = true;
            Log.Information("Booking {Id}: welcome shown for {Player}", _bookingId, playerName);
        }

        private void OnWelcomeStartClicked()
        {
            _canvas?.EnterInSession();
            _bookingStarted = true;
            _bookingTimerEndUtc = _bookingLatestEndUtc;
            _bookingTimer?.SetBookingEnd(_bookingLatestEndUtc);
            Log.Information("Booking {Id}: player started, ends {End:o}", _bookingId, _bookingLatestEndUtc);
        }

        // ── Global hotkeys ─────────────────────────────────────────────────

        private void RegisterHotkeys()
        {
            var hwnd = new WindowInteropHelper(this).EnsureHandle();
            _hotkeySource ??= HwndSource.FromHwnd(hwnd);
            _hotkeySource.RemoveHook(HotkeyHook);
            _hotkeySource.AddHook(HotkeyHook);
            for (int i = 0; i < _hotkeys.Length; i++)
            {
                var (modifiers, key) = ParseKeys(_hotkeys[i].Keys);
                if (!RegisterHotKey(hwnd, HotkeyBaseId + i, modifiers, key))
                    Log.Warning("Hotkey {Keys} could not be registered (in use elsewhere?)", _hotkeys[i].Keys);
            }
        }

        private void UnregisterHotkeys()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            _hotkeySource?.RemoveHook(HotkeyHook);
            for (int i = 0; i < _hotkeys.Length; i++) UnregisterHotKey(hwnd, HotkeyBaseId + i);
        }

        private IntPtr HotkeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            long i = wParam.ToInt64() - HotkeyBaseId;   // a 64-bit wParam of another message may not fit an int
            if (msg == WM_HOTKEY && i >= 0 && i < _hotkeys.Length)
            {
                handled = true;
                Log.Information("Hotkey {Keys}", _hotkeys[i].Keys);
                _hotkeys[i].Run();
            }
            return IntPtr.Zero;
        }

        /// <summary>"Ctrl+Shift+U" → RegisterHotKey's modifiers and virtual key.</summary>
        private static (uint Modifiers, uint Key) ParseKeys(string keys)
        {
            uint modifiers = MOD_NOREPEAT, key = 0;
            foreach (var part in keys.Split('+').Select(p => p.Trim()))
            {
                switch (part.ToLowerInvariant())
                {
                    case "ctrl": modifiers |= MOD_CONTROL; break;
                    case "shift": modifiers |= MOD_SHIFT; break;
                    case "alt": modifiers |= MOD_ALT; break;
                    default: key = (uint)KeyInterop.VirtualKeyFromKey(Enum.Parse<Key>(part, ignoreCase: true)); break;
                }
            }
            return (modifiers, key);
        }
    }
}
