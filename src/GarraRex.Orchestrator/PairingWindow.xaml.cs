/*
 * Onboards an unactivated kiosk by asking the server for a pairing code, showing it with a live
 * countdown, and polling until the server reports the device claimed. StartPairing posts the
 * hardware id and machine name, then starts two dispatcher timers: one drives PollTick every three
 * seconds and the other refreshes the expiry text each second. PollTick acts on the returned
 * status. A claim with a license key stores the credentials and sets DialogResult to true, while
 * expiry or a missing key leads back to StartPairing. Failed starts retry through RetryLater, and
 * the _closing flag stops retries and polls once the window is finished.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using GarraRex.Orchestrator.Services;
using Serilog;

namespace GarraRex.Orchestrator
{
    /// <summary>
    /// First-launch device onboarding for unactivated kiosks.
    ///
    /// Flow: the kiosk posts /api/devices/pair/start with its hardware_id,
    /// shows the returned code, then polls /api/devices/pair/status every ~3s
    /// until the device is claimed. On success the license key, device token
    /// and bay id are exposed and DialogResult is set.
    /// </summary>
    public partial class PairingWindow : Window
    {
        /// <summary>
        /// One client serves every request from this window. A request slower than 15 seconds
        /// throws into the catch blocks, so a failed start retries and a failed poll is skipped.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Ticks run on the UI thread, so PollTick can touch controls directly. Because the handler
        /// is async, a new tick can fire while an earlier request is still awaiting, which _busy
        /// guards against.
        /// </summary>
        private readonly DispatcherTimer _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        private readonly DispatcherTimer _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly string _apiBase;
        private readonly string _hardwareId;
        private readonly string _machineName;

        /// <summary>
        /// MinValue means no code is on screen, and UpdateCountdown blanks the expiry text while
        /// the field holds it.
        /// </summary>
        private DateTime _expiresAtUtc = DateTime.MinValue;
        private bool _busy;
        /// <summary>
        /// Once set by a successful claim, Cancel or OnClosed, pending retries and later poll ticks
        /// do nothing.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Filled only by PollTick on a "claimed" status. Paired turns true only when a non-empty
        /// license key arrives, and DeviceToken and BayId may still be null.
        /// </summary>
        public bool Paired { get; private set; }
        public string? LicenseKey { get; private set; }
        public string? DeviceToken { get; private set; }
        public string? BayId { get; private set; }

        public PairingWindow(string apiBaseUrl)
        {
            InitializeComponent();
            _apiBase = (string.IsNullOrWhiteSpace(apiBaseUrl)
                ? "https://kiosk-portal.example"
                : apiBaseUrl).TrimEnd('/');
            _hardwareId = ApiService.GetHardwareId();
            _machineName = Environment.MachineName;

            _pollTimer.Tick += async (s, e) => await PollTick();
            _countdownTimer.Tick += (s, e) => UpdateCountdown();
            // The first request goes out only once the window has loaded; until StartPairing gets
            // a code, neither timer runs.
            Loaded += async (s, e) => await StartPairing();
        }

        private async System.Threading.Tasks.Task StartPairing()
        {
            // Both timers stop first, so a regeneration started from PollTick doesn't keep polling
            // or counting down against the old code while the new request is pending.
            _pollTimer.Stop();
            _countdownTimer.Stop();
            TxtCode.Text = "• • • •";
            _expiresAtUtc = DateTime.MinValue;
            TxtExpiry.Text = "";
            SetStatus("Requesting a pairing code…", warn: false);

            try
            {
                var body = JsonSerializer.Serialize(new { hardware_id = _hardwareId, machine_name = _machineName });
                var resp = await _http.PostAsync($"{_apiBase}/api/devices/pair/start",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                if (!resp.IsSuccessStatusCode)
                {
                    SetStatus("Couldn't reach the server. Retrying…", warn: true);
                    await RetryLater();
                    return;
                }

                var json = await resp.Content.ReadAsStringAsync();
                var doc = JsonDocument.Parse(json).RootElement;
                var code = doc.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                // Defaults to 600 seconds when expires_in is absent or not a number. A fractional
                // number makes GetInt32 throw, and the catch below retries.
                int expiresIn = 600;
                if (doc.TryGetProperty("expires_in", out var e))
                {
                    if (e.ValueKind == JsonValueKind.Number) expiresIn = e.GetInt32();
                }
                if (string.IsNullOrEmpty(code))
                {
                    SetStatus("Server did not return a code. Retrying…", warn: true);
                    await RetryLater();
                    return;
                }

                TxtCode.Text = code;
                // Expiry is measured on the local clock from when the response arrived, so 600
                // gives a countdown starting at 10:00.
                _expiresAtUtc = DateTime.UtcNow.AddSeconds(expiresIn);
                SetStatus("Waiting for you to enter this code in your dashboard…", warn: false);
                UpdateCountdown();
                _pollTimer.Start();
                _countdownTimer.Start();
            }
            catch (Exception ex)
            {
                Log.Debug("Pairing start error: {Msg}", ex.Message);
                SetStatus("Network error — retrying…", warn: true);
                await RetryLater();
            }
        }

        // Shared retry helper: a single transient start failure (HTTP 429 burst,
        // network blip) would otherwise strand the dialog forever on the
        // placeholder with no countdown and nothing left to drive the poll.
        private async System.Threading.Tasks.Task RetryLater()
        {
            // The flags are rechecked after the five-second wait because the window may have been
            // paired or closed meanwhile. StartPairing can call back here, so retries continue
            // until a code arrives.
            await System.Threading.Tasks.Task.Delay(5000);
            if (!Paired && !_closing) await StartPairing();
        }

        private async System.Threading.Tasks.Task PollTick()
        {
            // The finally block clears _busy on every path, including the early return for a
            // failed status code.
            if (_busy || _closing) return;
            _busy = true;
            try
            {
                var resp = await _http.GetAsync(
                    $"{_apiBase}/api/devices/pair/status?hardware_id={Uri.EscapeDataString(_hardwareId)}");
                if (!resp.IsSuccessStatusCode) return; // transient — keep polling
                var json = await resp.Content.ReadAsStringAsync();
                var doc = JsonDocument.Parse(json).RootElement;
                var status = doc.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";

                if (status == "claimed")
                {
                    LicenseKey = doc.TryGetProperty("license_key", out var lk) ? lk.GetString() : null;
                    DeviceToken = doc.TryGetProperty("device_token", out var dt) ? dt.GetString() : null;
                    // bay_id may be any JSON value: a number such as 7 becomes its raw text "7".
                    BayId = doc.TryGetProperty("bay_id", out var b)
                        ? (b.ValueKind == JsonValueKind.String ? b.GetString() : b.ToString())
                        : null;

                    _pollTimer.Stop();
                    _countdownTimer.Stop();

                    if (!string.IsNullOrEmpty(LicenseKey))
                    {
                        // _closing is set before DialogResult, which closes a window shown with
                        // ShowDialog, so later ticks and retries do nothing.
                        Paired = true;
                        SetStatus("Paired! Finishing up…", warn: false);
                        _closing = true;
                        DialogResult = true;
                    }
                    else
                    {
                        // Paired server-side but no key came back. Generate a
                        // fresh code instead of stranding the dialog with no
                        // recovery path.
                        SetStatus("Pairing completed but no key was returned. Generating a new code…", warn: true);
                        await StartPairing();
                    }
                    return;
                }

                // Both statuses mean the server holds no live code for this hardware id, so a
                // fresh one is requested.
                if (status == "expired" || status == "none")
                {
                    _pollTimer.Stop();
                    SetStatus("Code expired. Generating a new one…", warn: true);
                    await StartPairing();
                    return;
                }

                // After this, no timer runs and no new code is requested, so the window stays
                // until it is cancelled or closed.
                if (status == "delivered")
                {
                    // Another poller on this same hardware_id already consumed
                    // the key — don't silently leave "Waiting…" on screen.
                    _pollTimer.Stop();
                    _countdownTimer.Stop();
                    SetStatus("This bay was already paired on another screen.", warn: true);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Network, timeout and JSON errors are only logged and the next tick tries again.
                // Unrecognised statuses also leave polling running.
                Log.Debug("Pairing poll error: {Msg}", ex.Message);
            }
            finally { _busy = false; }
        }

        private void UpdateCountdown()
        {
            if (_expiresAtUtc == DateTime.MinValue)
            {
                TxtExpiry.Text = "";
                return;
            }
            // 125.4 seconds left shows "Code expires in 2:05": TotalMinutes truncates to 2 and
            // Seconds is padded to two digits.
            var remaining = _expiresAtUtc - DateTime.UtcNow;
            if (remaining.TotalSeconds <= 0)
                TxtExpiry.Text = "Refreshing code…";
            else
                TxtExpiry.Text = $"Code expires in {(int)remaining.TotalMinutes}:{remaining.Seconds:00}";
            // The poll loop handles the actual regeneration when the server's
            // own clock says expired — don't auto-start here, that would race.
        }

        private void SetStatus(string msg, bool warn)
        {
            TxtStatus.Text = msg;
            TxtStatus.Foreground = warn
                ? new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26))
                : new SolidColorBrush(Color.FromRgb(0x5c, 0x6b, 0x85));
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _closing = true;
            _pollTimer.Stop();
            _countdownTimer.Stop();
            DialogResult = false;
        }

        /// <summary>
        /// Covers every way the dialog can be dismissed, not only Cancel. Disposal errors are
        /// swallowed so that base.OnClosed still runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _closing = true;
            _pollTimer.Stop();
            _countdownTimer.Stop();
            // HttpClient (and its underlying HttpMessageHandler + DNS entry)
            // would otherwise leak one instance per pairing attempt.
            try { _http.Dispose(); } catch { }
            base.OnClosed(e);
        }
    }
}
