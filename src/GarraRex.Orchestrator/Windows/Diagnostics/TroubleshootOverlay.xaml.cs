/*
 * Shows a small corner icon that expands into a panel where a player picks a problem from a
 * catalogue fetched over HTTP, then follows the server ticket that choice creates until it reaches
 * an outcome. TryLoadProblems fills _problems on load and every two minutes, and RenderProblems
 * turns that list into buttons whose clicks call SelectProblem. SelectProblem captures
 * screenshots, creates the ticket, uploads the images and then hands off to PollOutcomeLoop.
 * Shared fields hold the active ticket and its status text, hint and visual; the Set* helpers only
 * change these fields, and UpdateStatusIfVisible or RenderInProgress paints them, so status keeps
 * changing while the panel is collapsed. A terminal outcome starts an auto-reset timer that clears
 * this state and, if the panel is open, returns it to the problem list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GarraRex.Orchestrator.Services;
using Serilog;

namespace GarraRex.Orchestrator.Windows.Diagnostics;

/// <summary>
/// Player-facing "Report a problem!" overlay. A small icon sits in the corner
/// of the bay screen; tapping it expands a panel listing the problems the player can
/// report. Picking one POSTs a ticket to the server, which decides the outcome.
///
/// While a ticket is open the status card pulses, the ticket status is polled, and the
/// panel is re-raised topmost so it does not drift behind the simulator when it steals focus.
/// </summary>
public partial class TroubleshootOverlay : Window
{
    /// <summary>
    /// Window sizes in device-independent units; Reposition combines the current size with MARGIN
    /// to pin the window to the bottom-right corner of the work area.
    /// </summary>
    private const int COLLAPSED_W = 64;
    private const int COLLAPSED_H = 64;
    private const int EXPANDED_W = 336;
    private const int EXPANDED_H = 480;
    private const int MARGIN = 16;

    /// <summary>
    /// True while the panel is shown; it gates hover opacity changes and whether status changes are
    /// painted at all.
    /// </summary>
    private bool _expanded;
    /// <summary>
    /// Set when a problem is picked and cleared only by ResetActiveState; it chooses in-progress
    /// over idle rendering and keeps the poll loop alive.
    /// </summary>
    private bool _running;
    /// <summary>Success / “called support” / user Got-it / failed — stop timers, keep panel until dismissed or auto-reset.</summary>
    private bool _terminalReached;
    /// <summary>
    /// Replaced on every StartAutoReset call, so at most one pending reset exists at a time.
    /// </summary>
    private DispatcherTimer? _autoResetTimer;

    /// <summary>
    /// Ticket id from the create response; the poll loop exits once this no longer equals the id it
    /// was started with, for example after a reset sets it back to "".
    /// </summary>
    private string _activeTicketId = "";
    private string _activeProblemLabel = "";

    private readonly DispatcherTimer _refreshTimer;
    /// <summary>Problem catalogue fetched from the dashboard.</summary>
    private List<ProblemDef> _problems = new();

    private StatusVisual _statusVisual = StatusVisual.Working;
    private string _statusText = "";
    private string? _statusHint;
    private Storyboard? _pulseStory;

    public TroubleshootOverlay()
    {
        InitializeComponent();

        // Periodic catalogue refresh, so dashboard changes appear without restarting.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _refreshTimer.Tick += async (_, _) => await TryLoadProblems();

        // The window is first sized and placed, then the catalogue is loaded once, and only then
        // does the two-minute refresh start.
        Loaded += async (_, _) =>
        {
            ApplyCollapsedLayout();
            await TryLoadProblems();
            _refreshTimer.Start();
        };
    }

    /// <summary>
    /// Collapsing leaves all ticket state alone, so an open ticket keeps polling and its status is
    /// shown again on the next expand.
    /// </summary>
    private void ApplyCollapsedLayout()
    {
        _expanded = false;
        Width = COLLAPSED_W;
        Height = COLLAPSED_H;
        IconButton.Visibility = Visibility.Visible;
        IconButton.Opacity = 0.35;
        ExpandedPanel.Visibility = Visibility.Collapsed;
        Reposition();
    }

    private void ApplyExpandedLayout()
    {
        _expanded = true;
        Width = EXPANDED_W;
        Height = EXPANDED_H;
        IconButton.Visibility = Visibility.Collapsed;
        ExpandedPanel.Visibility = Visibility.Visible;
        Reposition();

        // Expanding mid-ticket shows the status card rather than the problem list.
        if (_running)
            RenderInProgress();
        else
            RenderIdle();
    }

    /// <summary>
    /// Rebuilds the problem buttons on every call, so a catalogue refreshed while collapsed shows
    /// up the next time the panel opens.
    /// </summary>
    private void RenderIdle()
    {
        PanelTitle.Text = "Report a problem!";
        PanelTitle.Visibility = Visibility.Visible;
        PanelSubtitle.Visibility = Visibility.Visible;
        PanelSubtitle.Text = "Tap what's going wrong — we'll try to fix it.";
        StatusCard.Visibility = Visibility.Collapsed;
        StopPulse();
        ProblemsPanel.Visibility = Visibility.Visible;
        ProblemsPanel.IsEnabled = true;
        CloseBtn.Content = "Cancel";
        RenderProblems();
    }

    private void RenderInProgress()
    {
        PanelTitle.Text = string.IsNullOrEmpty(_activeProblemLabel) ? "Working on it" : _activeProblemLabel;
        PanelTitle.Visibility = Visibility.Visible;
        PanelSubtitle.Visibility = Visibility.Collapsed;
        ProblemsPanel.Visibility = Visibility.Collapsed;
        // The buttons are removed here and rebuilt only by RenderIdle, after the ticket state has
        // been reset.
        ProblemsPanel.Children.Clear();
        StatusCard.Visibility = Visibility.Visible;
        ApplyStatusVisualState();
        // "Got it" marks a finished ticket; Cancel_Click resets state only in that case, while
        // "Hide" just collapses and leaves the ticket running.
        CloseBtn.Content = _terminalReached ? "Got it" : "Hide";
        if (_terminalReached)
            StopPulse();
        else
            StartPulse();
        ForceTopmost();
    }

    /// <summary>Re-assert always-on-top (golf sim may steal z-order after focus changes).</summary>
    private void ForceTopmost()
    {
        try
        {
            // Dropping and re-setting Topmost forces the window to be placed above other topmost
            // windows again; Activate also gives it focus.
            Topmost = false;
            Topmost = true;
            Activate();
        }
        catch { /* Ignore */ }
    }

    /// <summary>Applies the current status to the panel when it is expanded, switching to the status card layout if needed.</summary>
    private void UpdateStatusIfVisible()
    {
        // While collapsed nothing is drawn; the fields keep the latest status until
        // ApplyExpandedLayout calls RenderInProgress.
        if (!_expanded)
            return;
        // If the panel is open but still showing the idle layout, the full in-progress layout is
        // built instead of only refreshing the card.
        if (StatusCard.Visibility != Visibility.Visible)
        {
            RenderInProgress();
            return;
        }

        ApplyStatusVisualState();
        CloseBtn.Content = _terminalReached ? "Got it" : "Hide";
        if (_terminalReached)
            StopPulse();
        else
            StartPulse();
    }

    private void ApplyStatusVisualState()
    {
        // An empty status falls back to a generic message, and an empty or null hint hides the
        // hint line entirely.
        StatusBig.Text = string.IsNullOrEmpty(_statusText) ? "Working on it…" : _statusText;
        StatusHint.Visibility = string.IsNullOrEmpty(_statusHint) ? Visibility.Collapsed : Visibility.Visible;
        StatusHint.Text = _statusHint ?? "";

        // Light / warm backgrounds only — the panel is universally readable over the sim.
        (Color bg, Color dot, Color hint) = _statusVisual switch
        {
            StatusVisual.Resolved => (
                Color.FromRgb(0xDC, 0xFC, 0xE7),  // soft green wash
                Color.FromRgb(0x16, 0xA3, 0x4A),
                Color.FromRgb(0x15, 0x80, 0x3D)),
            StatusVisual.Waiting => (
                Color.FromRgb(0xFE, 0xF3, 0xC7),  // warm amber wash
                Color.FromRgb(0xF5, 0x9E, 0x0B),
                Color.FromRgb(0x92, 0x40, 0x0E)),
            StatusVisual.Failed => (
                Color.FromRgb(0xFE, 0xE2, 0xE2),  // soft red wash
                Color.FromRgb(0xDC, 0x26, 0x26),
                Color.FromRgb(0x99, 0x1B, 0x1B)),
            // Working + default: still in progress, not an error.
            _ => (
                Color.FromRgb(0xFF, 0xFA, 0xEB),
                Color.FromRgb(0xF5, 0x9E, 0x0B),
                Color.FromRgb(0x92, 0x40, 0x0E)),
        };
        // The third colour of each tuple tints the large status text, not the hint line.
        StatusCardBg.Color = bg;
        StatusDotBrush.Color = dot;
        StatusBigBrush.Color = hint;
    }

    private void StartPulse()
    {
        // The null check keeps a single running storyboard, so repeated status updates do not
        // stack animations.
        if (_pulseStory != null)
            return;
        // The dot fades from full opacity to 0.35 over 0.9 seconds and back, a 1.8-second cycle
        // that repeats until stopped.
        var sb = new DoubleAnimation
        {
            From = 1.0,
            To = 0.35,
            Duration = new Duration(TimeSpan.FromSeconds(0.9)),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        Storyboard.SetTarget(sb, StatusDot);
        Storyboard.SetTargetProperty(sb, new PropertyPath(OpacityProperty));
        _pulseStory = new Storyboard
        {
            Children = { sb },
        };
        // Beginning it as controllable is what lets StopPulse stop it later through Stop(this).
        try { _pulseStory.Begin(this, isControllable: true); }
        catch { /* Never block the troubleshoot flow */ }
    }

    private void StopPulse()
    {
        try { _pulseStory?.Stop(this); } catch { /* ignore */ }
        _pulseStory = null;
        // Opacity is set back to full so a stopped pulse does not leave the dot faded.
        StatusDot.Opacity = 1.0;
    }

    /// <summary>
    /// Clearing _running and _activeTicketId makes any poll loop still running exit at its next
    /// loop check.
    /// </summary>
    private void ResetActiveState()
    {
        _running = false;
        _terminalReached = false;
        _activeTicketId = "";
        _activeProblemLabel = "";
        _statusText = "";
        _statusHint = null;
        _statusVisual = StatusVisual.Working;
        try { _autoResetTimer?.Stop(); } catch { /* ignore */ }
        _autoResetTimer = null;
        StopPulse();
    }

    /// <summary>
    /// After the given delay, clears the active ticket and, if the panel is open, returns it to the problem list.
    /// </summary>
    private void StartAutoReset(int seconds)
    {
        try { _autoResetTimer?.Stop(); } catch { /* ignore */ }
        // A new call replaces any earlier timer; for example, an escalation's 300-second reset is
        // superseded by a 60-second one when the ticket is later resolved manually.
        _autoResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        _autoResetTimer.Tick += (_, _) =>
        {
            // Stopping the timer first makes it fire only once.
            try { _autoResetTimer?.Stop(); } catch { /* ignore */ }
            ResetActiveState();
            if (_expanded)
                ApplyExpandedLayout();
        };
        _autoResetTimer.Start();
    }

    private void Reposition()
    {
        // WorkArea excludes the taskbar; with a work area right edge of 1920 and bottom of 1040,
        // the expanded panel sits at Left 1920-336-16 = 1568 and Top 1040-480-16 = 544.
        var wa = SystemParameters.WorkArea;
        Left = wa.Right - Width - MARGIN;
        Top = wa.Bottom - Height - MARGIN;
    }

    private void IconButton_MouseEnter(object sender, MouseEventArgs e)
    {
        // The collapsed icon rests at 0.35 opacity and brightens to full only while hovered.
        if (!_expanded)
            IconButton.Opacity = 1.0;
    }

    private void IconButton_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!_expanded)
            IconButton.Opacity = 0.35;
    }

    private void IconButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyExpandedLayout();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Only a finished ticket is cleared; an in-progress ticket keeps polling in the background
        // while the panel collapses.
        if (_running && _terminalReached)
            ResetActiveState();
        ApplyCollapsedLayout();
    }

    // ── Problem catalogue ─────────────────────────────────────────────────────

    private async Task TryLoadProblems()
    {
        try
        {
            // The trailing slash is trimmed before paths are appended; with no URL or key the load
            // is skipped, which leaves any earlier catalogue in place.
            var api = (Config.ApiBaseUrl ?? "").TrimEnd('/');
            var key = Config.LicenseKey;
            if (string.IsNullOrEmpty(api) || string.IsNullOrEmpty(key))
                return;

            using var http = NewHttp();
            var resp = await http.GetAsync($"{api}/api/troubleshoot/problems?key={Uri.EscapeDataString(key)}");
            // A non-success response also leaves the previous catalogue untouched.
            if (!resp.IsSuccessStatusCode)
                return;

            var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("problems", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return;

            // Missing fields become empty strings, and entries without an id or label are dropped;
            // the catalogue is replaced whole only when parsing reaches this point.
            _problems = arr.EnumerateArray()
                .Select(p => new ProblemDef(
                    p.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                    p.TryGetProperty("label", out var lbl) ? lbl.GetString() ?? "" : "",
                    p.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                    p.TryGetProperty("icon", out var ic) ? ic.GetString() ?? "" : ""))
                .Where(p => !string.IsNullOrEmpty(p.Id) && !string.IsNullOrEmpty(p.Label))
                .ToList();
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level, and the panel keeps showing whatever list it
            // had, or the "Not connected" message when that list is empty.
            Log.Debug("Troubleshoot problems load failed: {Msg}", ex.Message);
        }
    }

    private void RenderProblems()
    {
        ProblemsPanel.Children.Clear();

        // An empty catalogue (never loaded, or filtered to nothing) shows a pairing hint instead
        // of buttons.
        if (_problems.Count == 0)
        {
            ProblemsPanel.Children.Add(new TextBlock
            {
                Text = "Not connected to the dashboard yet. Pair this bay from the Control Panel first.",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x7a, 0x8a, 0xa8)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
            return;
        }

        foreach (var p in _problems)
        {
            var btn = new Button
            {
                Margin = new Thickness(0, 0, 0, 8),
                Height = 48,
                Cursor = Cursors.Hand,
                Background = new SolidColorBrush(Color.FromRgb(0xee, 0xf2, 0xf8)),
                Foreground = new SolidColorBrush(Color.FromRgb(0x0f, 0x1b, 0x33)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xd8, 0xdf, 0xeb)),
                BorderThickness = new Thickness(1),
                FontSize = 14,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 0, 12, 0),
            };

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            if (!string.IsNullOrEmpty(p.Icon))
            {
                row.Children.Add(new TextBlock
                {
                    Text = p.Icon,
                    FontSize = 18,
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
            row.Children.Add(new TextBlock
            {
                Text = p.Label,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            btn.Content = row;

            // Copies taken inside the loop so each button's handler submits its own problem.
            var problemId = p.Id;      // capture for closure
            var problemLabel = p.Label;
            btn.Click += async (_, _) => await SelectProblem(problemId, problemLabel);
            ProblemsPanel.Children.Add(btn);
        }
    }

    private async Task SelectProblem(string problemId, string label)
    {
        // State is set and the in-progress card drawn before any network call, so the player sees
        // a response at once.
        _running = true;
        _terminalReached = false;
        _activeProblemLabel = label;
        SetWorking("On it — let's take a look…");
        RenderInProgress();

        try
        {
            var api = (Config.ApiBaseUrl ?? "").TrimEnd('/');
            var key = Config.LicenseKey;
            using var http = NewHttp();

            // Capture screenshots before the ticket is created.
            var screenshots = ScreenCapture.CaptureAllMonitors(new Window[] { this });

            // Create ticket + submit client screenshots
            var body = JsonSerializer.Serialize(new { problem_id = problemId });
            var resp = await http.PostAsync(
                $"{api}/api/troubleshoot/tickets?key={Uri.EscapeDataString(key)}",
                new StringContent(body, Encoding.UTF8, "application/json"));

            // A rejected create ends the flow: failed visuals, then a reset back to the list after
            // 15 seconds.
            if (!resp.IsSuccessStatusCode)
            {
                _terminalReached = true;
                SetFailed("Couldn't reach the server", "Please try again in a moment.");
                UpdateStatusIfVisible();
                StartAutoReset(15);
                return;
            }

            var raw = await resp.Content.ReadAsStringAsync();
            var doc = JsonDocument.Parse(raw);
            // GetProperty throws when ticket_id is absent, which lands in the outer catch with the
            // "Something went sideways" message.
            _activeTicketId = doc.RootElement.GetProperty("ticket_id").GetString() ?? "";
            // Cooldown counts only when the JSON value is literally true; any other value, or a
            // missing field, means a fresh ticket.
            var alreadyEscalated = doc.RootElement.TryGetProperty("cooldown", out var cd) && cd.ValueKind == JsonValueKind.True;
            var serverMsg = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";

            // Empty or null images are skipped, and each upload failure is logged and ignored so
            // the ticket flow still continues.
            foreach (var (kind, png) in screenshots)
            {
                if (png is not { Length: > 0 }) continue;
                try
                {
                    var content = new ByteArrayContent(png);
                    content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    await http.PostAsync(
                        $"{api}/api/troubleshoot/tickets/{_activeTicketId}/screenshot?key={Uri.EscapeDataString(key)}&kind={kind}",
                        content);
                }
                catch (Exception shotEx)
                {
                    Log.Debug("Screenshot upload failed: {Msg}", shotEx.Message);
                }
            }

            if (alreadyEscalated)
            {
                // A recent ticket for the same problem — server reports the earlier outcome.
                _terminalReached = true;
                // The server's message replaces the default hint when one is present; this path
                // returns before polling, with a 30-second reset.
                SetWaiting("Looping in our expert…",
                    string.IsNullOrEmpty(serverMsg)
                        ? "We tried that fix just a minute ago — passing it to a human now."
                        : serverMsg);
                UpdateStatusIfVisible();
                StartAutoReset(30);
                return;
            }

            // Status text moves from the initial message to the polling phase before the first
            // poll.
            SetWorking("Getting started…");
            UpdateStatusIfVisible();

            // Poll for result
            await PollOutcomeLoop(http, api, key, _activeTicketId);
        }
        catch (Exception ex)
        {
            // Any unexpected failure, including malformed JSON, ends in failed visuals with a
            // 15-second reset.
            Log.Warning(ex, "Troubleshoot SelectProblem failed");
            _terminalReached = true;
            SetFailed("Something went sideways", "Please try again, or grab the front desk.");
            UpdateStatusIfVisible();
            StartAutoReset(15);
        }
    }

    /// <summary>
    /// The Set* helpers change fields only; callers follow them with UpdateStatusIfVisible or
    /// RenderInProgress to show the change.
    /// </summary>
    private void SetWorking(string text, string? hint = null)
    {
        _statusText = text;
        _statusHint = hint;
        _statusVisual = StatusVisual.Working;
    }

    private void SetWaiting(string text, string? hint = null)
    {
        _statusText = text;
        _statusHint = hint;
        _statusVisual = StatusVisual.Waiting;
    }

    private void SetResolved(string text, string? hint = null)
    {
        _statusText = text;
        _statusHint = hint;
        _statusVisual = StatusVisual.Resolved;
    }

    private void SetFailed(string text, string? hint = null)
    {
        _statusText = text;
        _statusHint = hint;
        _statusVisual = StatusVisual.Failed;
    }

    /// <summary>
    /// The loop ends on a resolved status, on a reset, or when a newer ticket changes
    /// _activeTicketId; unknown statuses and failed requests just wait and retry.
    /// </summary>
    private async Task PollOutcomeLoop(HttpClient http, string api, string key, string ticketId)
    {
        // Poll until a terminal outcome (worker fixes can still be running).
        while (_running && ticketId == _activeTicketId)
        {
            try
            {
                var r = await http.GetAsync(
                    $"{api}/api/troubleshoot/tickets/{ticketId}/status?key={Uri.EscapeDataString(key)}");
                if (r.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                    var ticketStatus = doc.RootElement.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
                    var summary = doc.RootElement.TryGetProperty("summary", out var sm) ? sm.GetString() ?? "" : "";

                    if (ticketStatus == "running_fixes")
                    {
                        // The card is repainted only when the server summary is non-empty and
                        // differs from the text already shown.
                        if (!string.IsNullOrEmpty(summary) && summary != _statusText)
                        {
                            SetWorking(summary);
                            UpdateStatusIfVisible();
                        }
                    }
                    else if (ticketStatus == "resolved_auto")
                    {
                        // Both resolved statuses are terminal, clear after 60 seconds and break
                        // out of the loop.
                        _terminalReached = true;
                        SetResolved("✓ You're good to go!", "Go ahead and tee off.");
                        UpdateStatusIfVisible();
                        StartAutoReset(60);
                        break;
                    }
                    else if (ticketStatus == "resolved_manual")
                    {
                        _terminalReached = true;
                        SetResolved("✓ Our expert sorted it!", "You're good to go.");
                        UpdateStatusIfVisible();
                        StartAutoReset(60);
                        break;
                    }
                    else if (ticketStatus == "escalated" && !_terminalReached)
                    {
                        _terminalReached = true;
                        SetWaiting("This one's taking a bit longer…",
                            "Our expert is on it — they'll have you back in the game shortly.");
                        UpdateStatusIfVisible();
                        StartAutoReset(300);
                        // Keep polling so a later resolve-manual updates this panel.
                    }
                }
            }
            catch (Exception pollEx)
            {
                // Poll errors are logged at debug level and the loop carries on with the next
                // attempt.
                Log.Debug("Status poll: {Msg}", pollEx.Message);
            }

            // Keep overlay on top of the simulator and other windows.
            try { Dispatcher.Invoke(ForceTopmost); } catch { /* ignore */ }
            // Polls every 3 seconds while fixes run, and every 5 seconds after escalation, when
            // only a manual resolve is still awaited.
            await Task.Delay(_terminalReached ? 5000 : 3000);
        }
    }

    /// <summary>
    /// Each caller disposes its own client through using; the 15-second timeout bounds every
    /// request, including screenshot uploads.
    /// </summary>
    private static HttpClient NewHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            // The device token header is added only when one loads and is non-empty; any error
            // while loading leaves the client without it.
            var token = DeviceCredentials.LoadToken();
            if (!string.IsNullOrEmpty(token))
                http.DefaultRequestHeaders.Add("X-Device-Token", token);
        }
        catch { /* best effort; server falls back to license key */ }
        return http;
    }

    /// <summary>Declarative problem row from the dashboard (id + player label).</summary>
    private record ProblemDef(string Id, string Label, string Description, string Icon);

    /// <summary>
    /// Selects the colour set in ApplyStatusVisualState; Working also serves as the neutral default
    /// after a reset.
    /// </summary>
    private enum StatusVisual
    {
        Working,
        Waiting,
        Resolved,
        Failed,
    }
}
