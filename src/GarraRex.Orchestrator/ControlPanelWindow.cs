using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GarraRex.Orchestrator.Services;
using Serilog;

namespace GarraRex.Orchestrator
{
    /// <summary>
    /// The bay owner's Control Panel and tray icon: status, pairing, kiosk start /
    /// stop, the welcome preview and the local schedules, all kept in
    /// appsettings.json. Closing the window hides it to the tray. While licensed and
    /// the kiosk is not running, a headless ApiService keeps the heartbeat going so
    /// remote commands still reach the bay.
    /// </summary>
    public class ControlPanelWindow : Window
    {
        /// <summary>One local schedule, as ScheduleEditWindow fills it. DayOfWeek: -1 every
        /// day, 0-6 Sunday-Saturday.</summary>
        public class ScheduleItem
        {
            public string Time { get; set; } = "00:00";
            public int DayOfWeek { get; set; } = -1;
            public string Action { get; set; } = "reset";
            public bool IsActive { get; set; } = true;
            public int IdleThresholdMinutes { get; set; }
        }

        private JsonObject _settings = new();
        private readonly List<ScheduleItem> _schedules = new();
        private readonly System.Windows.Forms.NotifyIcon _tray;
        private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        private readonly DispatcherTimer _scheduleTimer = new() { Interval = TimeSpan.FromSeconds(30) };
        private readonly HashSet<string> _firedSchedules = new();
        private DateTime? _lastSmartResetUtc;
        private bool _resetPending;
        private readonly TextBlock _status = new() { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBlock _details = new() { FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x6B, 0x85)) };
        private readonly ListBox _scheduleList = new() { Height = 140, Margin = new Thickness(0, 0, 0, 8) };
        private readonly CheckBox _kioskOnStartup = new() { Content = "Start the kiosk when the program starts", Margin = new Thickness(0, 14, 0, 0) };
        private MainWindow? _kiosk;
        private ApiService? _headless;
        private string _licenseState = "not checked yet";
        private bool _exiting;

        private static bool KioskRunning => MainWindow.BootStage != "stopped";

        /// <summary>The loaded appsettings.json.</summary>
        internal JsonElement Settings => JsonSerializer.SerializeToElement(_settings);

        public ControlPanelWindow()
        {
            Title = "LanleVik Control Panel";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC));
            FontFamily = new FontFamily("Segoe UI");

            LoadSettings();
            Content = BuildLayout();
            _kioskOnStartup.Checked += (_, _) => SaveSettings();
            _kioskOnStartup.Unchecked += (_, _) => SaveSettings();

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Open", null, (_, _) => ShowFromTray());
            menu.Items.Add("Exit", null, (_, _) => ExitApp());
            _tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "LanleVik Orchestrator",
                ContextMenuStrip = menu,
                Visible = true,
            };
            _tray.DoubleClick += (_, _) => ShowFromTray();

            _statusTimer.Tick += (_, _) => RefreshStatus();
            _statusTimer.Start();
            _scheduleTimer.Tick += async (_, _) => await RunSchedulesAsync();
            _scheduleTimer.Start();
            RefreshStatus();
            _ = StartHeadless();
        }

        private StackPanel BuildLayout()
        {
            var stack = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            stack.Children.Add(new TextBlock { Text = "LanleVik Orchestrator", FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
            stack.Children.Add(_status);
            stack.Children.Add(_details);

            stack.Children.Add(ButtonRow(
                ("Pair this kiosk", Pair),
                ("Start kiosk", () => _ = StartKiosk()),
                ("Stop kiosk", () => _kiosk?.StopKioskMode()),
                ("Preview welcome screen", BookingWelcomePreview.ShowDemo)));

            stack.Children.Add(new TextBlock { Text = "SCHEDULES", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)), Margin = new Thickness(0, 18, 0, 4) });
            stack.Children.Add(_scheduleList);
            stack.Children.Add(ButtonRow(
                ("Add", () => EditSchedule(-1)),
                ("Edit", () => { if (_scheduleList.SelectedIndex >= 0) EditSchedule(_scheduleList.SelectedIndex); }),
                ("Remove", RemoveSchedule)));
            stack.Children.Add(_kioskOnStartup);
            RefreshSchedules();
            return stack;
        }

        private static WrapPanel ButtonRow(params (string Text, Action OnClick)[] buttons)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            foreach (var (text, onClick) in buttons)
            {
                var b = new Button { Content = text, Height = 32, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 8, 8) };
                b.Click += (_, _) => onClick();
                row.Children.Add(b);
            }
            return row;
        }

        // ── Settings (appsettings.json) ────────────────────────────────────

        private void LoadSettings()
        {
            try
            {
                if (File.Exists(Config.ConfigFilePath))
                    _settings = JsonNode.Parse(File.ReadAllText(Config.ConfigFilePath)) as JsonObject ?? new JsonObject();
                var s = Settings;
                if (Str(s, "ApiBaseUrl") is { Length: > 0 } api) Config.ApiBaseUrl = api;
                if (Str(s, "LicenseKey") is { } key) Config.LicenseKey = key;
                if (Str(s, "SimId") is { Length: > 0 } simId) Config.SimId = simId;
                if (Str(s, "ResetApiKey") is { } resetApiKey) Config.ResetApiKey = resetApiKey;
                _kioskOnStartup.IsChecked = s.TryGetProperty("Startup", out var startup) && startup.ValueKind == JsonValueKind.Object
                    && startup.TryGetProperty("KioskOnStartup", out var k) && k.ValueKind == JsonValueKind.True;
                if (s.TryGetProperty("Schedules", out var schedules) && schedules.ValueKind == JsonValueKind.Array)
                    _schedules.AddRange(schedules.Deserialize<List<ScheduleItem>>() ?? new());
            }
            catch (Exception ex) { Log.Warning(ex, "appsettings.json unreadable; using defaults"); }
        }

        private static string? Str(JsonElement s, string name) =>
            s.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private void SaveSettings()
        {
            try
            {
                _settings["ApiBaseUrl"] = Config.ApiBaseUrl;
                _settings["LicenseKey"] = Config.LicenseKey;
                _settings["SimId"] = Config.SimId;
                if (_settings["Startup"] is not JsonObject startup) _settings["Startup"] = startup = new JsonObject();
                startup["KioskOnStartup"] = _kioskOnStartup.IsChecked == true;
                _settings["Schedules"] = JsonSerializer.SerializeToNode(_schedules);
                File.WriteAllText(Config.ConfigFilePath, _settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { Log.Warning(ex, "Saving appsettings.json failed"); }
        }

        // ── Kiosk, licence and headless heartbeat ──────────────────────────

        private async Task StartKiosk()
        {
            if (KioskRunning) return;
            StopHeadless();
            _kiosk ??= new MainWindow(this);
            ShowLicense(await _kiosk.StartKioskMode());
            RefreshStatus();
        }

        /// <summary>While licensed and the kiosk is not running, keep the heartbeat
        /// (and so remote commands) going without the kiosk.</summary>
        internal async Task StartHeadless()
        {
            if (_headless != null || KioskRunning || string.IsNullOrEmpty(Config.LicenseKey)) return;
            var api = new ApiService();
            _headless = api;
            var license = await api.ValidateLicenseWithGrace(Config.ApiBaseUrl, Config.LicenseKey);
            if (_headless != api) return;   // the kiosk started meanwhile
            ShowLicense(license);
            if (!license.License)
            {
                _headless = null;
                return;
            }
            api.Start(enableSchedules: false);
        }

        private void StopHeadless()
        {
            _headless?.Stop();
            _headless = null;
        }

        private void ShowLicense((bool License, bool OfflineGrace, TimeSpan Remaining) license)
        {
            _licenseState = !license.License ? "refused — the kiosk can't start"
                : license.OfflineGrace ? $"offline grace, {(int)license.Remaining.TotalDays}d {license.Remaining.Hours}h left"
                : "valid";
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            _status.Text = (KioskRunning ? $"Kiosk running (stage: {MainWindow.BootStage})" : "Kiosk stopped")
                + $"\nLicence: {(Config.LicenseKey.Length == 0 ? "not paired" : _licenseState)}";
            _details.Text = $"Bay: {Config.SimId}\nAPI: {Config.ApiBaseUrl}\nLicence key: {Config.LicenseKey}";
        }

        private void Pair()
        {
            var dialog = new PairingWindow(Config.ApiBaseUrl) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            Config.LicenseKey = dialog.LicenseKey ?? "";
            DeviceCredentials.SaveToken(dialog.DeviceToken ?? "");
            if (!string.IsNullOrEmpty(dialog.BayId)) Config.SimId = dialog.BayId;
            SaveSettings();
            StopHeadless();
            _ = StartHeadless();
            RefreshStatus();
        }

        // ── Tray ───────────────────────────────────────────────────────────

        public void ShowFromTray()
        {
            ShowInTaskbar = true;
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>No licence key: show the panel and start pairing. Otherwise start the
        /// kiosk, showing the panel unless started in the tray.</summary>
        public void AttemptAutoStart(bool startInTray)
        {
            if (string.IsNullOrEmpty(Config.LicenseKey))
            {
                ShowFromTray();
                Pair();
                return;
            }
            _ = StartKiosk();
            if (!startInTray) ShowFromTray();
        }

        private void ExitApp()
        {
            _exiting = true;
            Application.Current.Shutdown();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_exiting)
            {
                e.Cancel = true;   // closing hides to the tray; "Exit" quits
                Hide();
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            _tray.Visible = false;
            _tray.Dispose();
            base.OnClosed(e);
        }

        /// <summary>The cached central brand logo (any brand_logo.*, SVG included), else null.</summary>
        public static string? GetBrandLogoPathStatic()
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GolfSimPro");
                return Directory.Exists(dir)
                    ? Directory.GetFiles(dir, "brand_logo.*").FirstOrDefault(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    : null;
            }
            catch { return null; }
        }

        // ── Schedules ──────────────────────────────────────────────────────

        private void EditSchedule(int index)
        {
            var dialog = new ScheduleEditWindow(index >= 0 ? _schedules[index] : null) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            if (index >= 0) _schedules[index] = dialog.Result;
            else _schedules.Add(dialog.Result);
            SaveSettings();
            RefreshSchedules();
        }

        private void RemoveSchedule()
        {
            if (_scheduleList.SelectedIndex < 0) return;
            _schedules.RemoveAt(_scheduleList.SelectedIndex);
            SaveSettings();
            RefreshSchedules();
        }

        /// <summary>Checked every 30 seconds: an active item whose day matches fires once in its
        /// minute. smart_reset ignores the time and fires on an idle bay that was played since
        /// the last one. reset and smart_reset wait while the canvas suppresses resets.</summary>
        private async Task RunSchedulesAsync()
        {
            var now = DateTime.Now;
            var kiosk = KioskRunning ? _kiosk : null;
            foreach (var s in _schedules.Where(s => s.IsActive && (s.DayOfWeek < 0 || s.DayOfWeek == (int)now.DayOfWeek)).ToList())
            {
                try
                {
                    if (s.Action == "smart_reset")
                    {
                        var gspro = kiosk?.GSPro;
                        if (MainWindow.BootStage != "running" || gspro == null || kiosk!.IsCanvasSuppressingResets()
                            || gspro.IdleMinutes < s.IdleThresholdMinutes || gspro.LastShotTime == null
                            || gspro.LastShotTime <= _lastSmartResetUtc) continue;
                        Log.Information("Local schedule: smart reset (idle {Idle} min >= {Threshold})", gspro.IdleMinutes, s.IdleThresholdMinutes);
                        _lastSmartResetUtc = DateTime.UtcNow;
                        await kiosk.PerformResetFull();
                        continue;
                    }
                    if (s.Time != now.ToString("HH:mm", CultureInfo.InvariantCulture) || !_firedSchedules.Add($"{now:yyyyMMdd-HHmm}|{s.DayOfWeek}|{s.Action}")) continue;

                    Log.Information("Local schedule: {Action} at {Time}", s.Action, s.Time);
                    switch (s.Action)
                    {
                        case "power_on":
                            if (kiosk != null) await kiosk.PowerOnBay(); else await StartKiosk();
                            break;
                        case "reset":
                            if (kiosk != null) _resetPending = true;
                            else Log.Information("Local schedule: reset skipped, the kiosk isn't running");
                            break;
                        case "restart":
                            if (kiosk != null) await kiosk.PerformPCRestart(); else ApiService.RebootPC();
                            break;
                        case "shutdown":
                            if (kiosk != null) await kiosk.PerformShutdown(); else MainWindow.RunShutdown("/s /t 0");
                            break;
                    }
                }
                catch (Exception ex) { Log.Error(ex, "Local schedule {Action} failed", s.Action); }
            }

            if (kiosk == null) _resetPending = false;   // the kiosk stopped before the reset could run
            else if (_resetPending && !kiosk.IsCanvasSuppressingResets())
            {
                _resetPending = false;
                await kiosk.PerformSoftReset();
            }
        }

        private void RefreshSchedules()
        {
            _scheduleList.ItemsSource = _schedules.Select(s =>
                $"{(s.Action == "smart_reset" ? $"idle ≥ {s.IdleThresholdMinutes} min" : s.Time)} · "
                + $"{(s.DayOfWeek < 0 ? "every day" : ((DayOfWeek)s.DayOfWeek).ToString())} · {s.Action}"
                + (s.IsActive ? "" : " (inactive)")).ToList();
        }
    }
}
