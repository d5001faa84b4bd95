/*
 * Drives full-screen canvas windows, one per monitor, through a small state machine: boot status,
 * rotating idle messages, a pre-welcome screen, a grace countdown and lockdown, with the windows
 * closed while a session runs. Each Enter method sets State, stops or starts the two dispatcher
 * timers, and draws through Render, which creates windows on demand via EnsureWindows. When the
 * grace countdown reaches zero it switches to lockdown or in-session, depending on config. Soft
 * dismissal and the welcome button come back from the windows as events. The DispatcherTimers bind
 * to the constructing thread's dispatcher, so calls belong on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using GarraRex.Orchestrator.Views;
using Serilog;

namespace GarraRex.Orchestrator.Services;

public sealed class UnifiedCanvasController : IDisposable
{
    /// <summary>
    /// InSession means no windows are open; the other states redraw the windows, and RestoreWindows
    /// uses the current state to rebuild them.
    /// </summary>
    public enum CanvasState
    {
        None,
        Booting,
        Idle,
        PreWelcome,
        InSession,
        Grace,
        Lockdown,
    }

    /// <summary>
    /// MinimizeWindows leaves State unchanged, so RestoreWindows can redraw the same screen.
    /// </summary>
    public CanvasState State { get; private set; } = CanvasState.None;
    public event EventHandler? WelcomeStartClicked;

    private readonly List<UnifiedCanvasWindow> _windows = new();
    private readonly DispatcherTimer _idleRotation;
    private readonly DispatcherTimer _graceCountdown;
    private IdleBookingConfig _cfg = IdleBookingConfig.Defaults();
    private int _idleIdx;
    /// <summary>
    /// Null means no countdown is active; TickGrace clears it when the countdown expires.
    /// </summary>
    private DateTime? _graceEndsUtc;

    private string _bootStatus = "Initializing...";
    /// <summary>
    /// Last welcome texts, kept with nulls replaced by empty strings so RestoreWindows can redraw
    /// PreWelcome.
    /// </summary>
    private string _lastWelTier1 = "";
    private string _lastWelTier2 = "";
    private string _lastWelTier3 = "";
    private string _lastWelTime = "";

    public UnifiedCanvasController()
    {
        _idleRotation = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _idleRotation.Tick += (_, _) => RotateIdle();
        // Grace is shown in whole minutes, so a 15-second tick shows each minute change at most 15
        // seconds late.
        _graceCountdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _graceCountdown.Tick += (_, _) => TickGrace();
    }

    public void RefreshBrandLogo()
    {
        var path = FindCachedBrandLogo();
        Log.Debug("UnifiedCanvas: refreshing brand logo on {N} window(s); path={Path}",
            _windows.Count, path ?? "(default)");
        foreach (var w in _windows)
        {
            // Exceptions are swallowed per window so one failing window does not stop the others
            // being updated.
            try { w.ApplyBrandLogo(path); } catch { }
        }
    }

    public void UpdateConfig(IdleBookingConfig cfg)
    {
        _cfg = cfg ?? IdleBookingConfig.Defaults();
        // Intervals under 5 seconds are ignored, and the previous interval stays in effect.
        if (_cfg.IdleMessagesIntervalSeconds >= 5)
            _idleRotation.Interval = TimeSpan.FromSeconds(_cfg.IdleMessagesIntervalSeconds);

        if (State == CanvasState.Idle || State == CanvasState.Lockdown)
        {
            // Wraps the index if the list shrank: index 4 with 3 messages becomes 1.
            if (_cfg.IdleMessages.Count > 0)
                _idleIdx %= Math.Max(1, _cfg.IdleMessages.Count);
            RenderIdle();
            // Restarting the timer makes the next rotation a full interval after this redraw; it
            // only runs with two or more messages.
            _idleRotation.Stop();
            if (_cfg.IdleMessages.Count > 1) _idleRotation.Start();
        }

        // Pushes the mode to existing windows; new windows read it through MapDismissal at
        // creation.
        foreach (var w in _windows)
            w.DismissalMode = MapDismissal();
    }

    /// <summary>
    /// Only "hard", in any letter case, gives Hard; any other value, including null, gives Soft.
    /// </summary>
    private UnifiedCanvasWindow.InputDismissalMode MapDismissal() =>
        string.Equals(_cfg.LockdownMode, "hard", StringComparison.OrdinalIgnoreCase)
            ? UnifiedCanvasWindow.InputDismissalMode.Hard : UnifiedCanvasWindow.InputDismissalMode.Soft;

    private void EnsureWindows()
    {
        // Windows are built once and reused until CloseAllWindows clears the list, and the next
        // render then rebuilds them.
        if (_windows.Count > 0) return;
        try
        {
            var monitors = MonitorManager.GetAllMonitorBounds();
            if (monitors == null || monitors.Count == 0)
            {
                // Index -1 tells CreateCanvasWindow to skip per-monitor positioning and use the
                // primary work area.
                CreateCanvasWindow(-1, SystemParameters.WorkArea);
                return;
            }
            for (int i = 0; i < monitors.Count; i++)
            {
                var m = monitors[i];
                // Converts edges to a size, e.g. Left 1920 and Right 3840 give width 1920.
                CreateCanvasWindow(i, new Rect(m.Left, m.Top, m.Right - m.Left, m.Bottom - m.Top));
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "UnifiedCanvas: monitor enumeration failed; falling back to a single window.");
            CreateCanvasWindow(-1, SystemParameters.WorkArea);
        }
    }

    private void CreateCanvasWindow(int monitorIndex, Rect r)
    {
        var w = new UnifiedCanvasWindow
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowState = WindowState.Normal,
            Left = r.Left, Top = r.Top, Width = r.Width, Height = r.Height,
            DismissalMode = MapDismissal(),
        };
        w.DismissRequested += (_, _) => HandleSoftDismiss();
        w.WelcomeStartClicked += (s, e) => WelcomeStartClicked?.Invoke(this, EventArgs.Empty);
        var customLogo = FindCachedBrandLogo();
        Log.Information("UnifiedCanvas: window create monitor={Idx} at {Left},{Top} {W}x{H}; brand logo source = {Source}",
            monitorIndex, r.Left, r.Top, r.Width, r.Height, customLogo ?? "(embedded GSA default)");
        w.ApplyBrandLogo(customLogo);
        w.Show();
        if (monitorIndex >= 0)
        {
            try
            {
                // EnsureHandle returns the native handle that the monitor placement call needs.
                var hwnd = new WindowInteropHelper(w).EnsureHandle();
                MonitorManager.PositionWindowOnMonitor(hwnd, monitorIndex);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "UnifiedCanvas: PositionWindowOnMonitor failed for idx={Idx}", monitorIndex);
            }
        }
        // Maximizing after positioning makes the window fill the monitor it was moved to.
        try { w.WindowState = WindowState.Maximized; w.Activate(); } catch { }
        _windows.Add(w);
    }

    private static string? FindCachedBrandLogo()
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GolfSimPro");
            if (!Directory.Exists(dir)) return null;
            // The first raster file in the order GetFiles returns wins; an SVG is only logged and
            // never returned.
            var candidates = Directory.GetFiles(dir, "brand_logo.*");
            string? firstSvg = null;
            foreach (var c in candidates)
            {
                var ext = Path.GetExtension(c).ToLowerInvariant();
                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp" || ext == ".bmp")
                    return c;
                if (ext == ".svg") firstSvg = c;
            }
            if (firstSvg != null)
                Log.Information("UnifiedCanvas: brand_logo.svg present but WPF can't render SVG natively — upload PNG/JPG/WEBP from the dashboard's Idle & Booking Time → Idle screen → Brand logo bar.");
        }
        catch { }
        // Null makes the window fall back to its embedded default logo.
        return null;
    }

    private void CloseAllWindows()
    {
        // Clears the list so EnsureWindows rebuilds the windows later; State is left as it is.
        foreach (var w in _windows) { try { w.Close(); } catch { } }
        _windows.Clear();
        _idleRotation.Stop();
        _graceCountdown.Stop();
    }

    /// <summary>
    /// The first pass shows and fills every window, and the second pass activates them all.
    /// </summary>
    private void Render(Action<UnifiedCanvasWindow> apply)
    {
        EnsureWindows();
        foreach (var w in _windows)
        {
            try { w.Show(); apply(w); } catch { }
        }
        foreach (var w in _windows)
        {
            try { w.Activate(); } catch { }
        }
    }

    public void EnterBoot(string statusText)
    {
        _bootStatus = statusText ?? "Initializing...";
        State = CanvasState.Booting;
        _idleRotation.Stop();
        _graceCountdown.Stop();
        Render(w => w.ShowBoot(_bootStatus));
    }

    public void UpdateBootStatus(string statusText)
    {
        // The status is stored even outside Booting so a later restore shows the latest text; null
        // keeps the previous value.
        _bootStatus = statusText ?? _bootStatus;
        if (State != CanvasState.Booting) return;
        // Unlike Render, this does not create windows; it only updates those already open.
        foreach (var w in _windows) w.ShowBoot(_bootStatus);
    }

    public void EnterIdle()
    {
        State = CanvasState.Idle;
        _idleIdx = 0;
        _graceCountdown.Stop();
        RenderIdle();
        if (_cfg.IdleMessages.Count > 1) _idleRotation.Start(); else _idleRotation.Stop();
    }

    private void RotateIdle()
    {
        if (_cfg.IdleMessages.Count == 0) return;
        // Cycles through the messages: with 3 of them the index runs 0, 1, 2, 0.
        _idleIdx = (_idleIdx + 1) % _cfg.IdleMessages.Count;
        RenderIdle();
    }

    private void RenderIdle()
    {
        // Math.Min keeps the index in range if the list shrank since the last rotation.
        var msg = _cfg.IdleMessages.Count > 0
            ? _cfg.IdleMessages[Math.Min(_idleIdx, _cfg.IdleMessages.Count - 1)]
            : "Welcome — please wait while we prepare your bay.";
        Render(w => w.ShowIdleMessage(msg));
    }

    public void EnterPreWelcome(string tier1, string tier2, string tier3, string timeLine)
    {
        State = CanvasState.PreWelcome;
        _idleRotation.Stop();
        _graceCountdown.Stop();
        _lastWelTier1 = tier1 ?? "";
        _lastWelTier2 = tier2 ?? "";
        _lastWelTier3 = tier3 ?? "";
        _lastWelTime = timeLine ?? "";
        Render(w => w.ShowWelcome(tier1, tier2, tier3, timeLine));
    }

    public void EnterInSession()
    {
        State = CanvasState.InSession;
        _idleRotation.Stop();
        _graceCountdown.Stop();
        // CloseAllWindows stops both timers again, so no timer keeps running while in session.
        CloseAllWindows();
    }

    public void EnterGrace(DateTime endsUtc)
    {
        State = CanvasState.Grace;
        _idleRotation.Stop();
        _graceEndsUtc = endsUtc;
        // Ticks at once so the countdown appears without waiting 15 seconds; an end time already
        // past ends grace immediately.
        TickGrace();
        _graceCountdown.Start();
    }

    private void TickGrace()
    {
        if (_graceEndsUtc == null) return;
        var remaining = _graceEndsUtc.Value - DateTime.UtcNow;
        // Rounds up: 90 seconds left gives 2 and 10 seconds gives 1, so 0 appears only once time
        // has run out.
        int remainMin = (int)Math.Ceiling(remaining.TotalMinutes);
        if (remainMin <= 0)
        {
            _graceCountdown.Stop();
            // Cleared before the state change so a restore cannot re-enter an expired grace
            // period.
            _graceEndsUtc = null;
            if (_cfg.LockScreenAtEnd) EnterLockdown(); else EnterInSession();
            return;
        }
        EnsureWindows();
        foreach (var w in _windows)
        {
            try { w.Show(); w.ShowGrace(remainMin); w.Activate(); } catch { }
        }
    }

    public void EnterLockdown()
    {
        State = CanvasState.Lockdown;
        _idleIdx = 0;
        _graceCountdown.Stop();
        EnsureWindows();
        // Shows any hidden windows; RenderIdle then fills in the current message.
        foreach (var w in _windows) { try { w.Show(); } catch { } }
        RenderIdle();
        if (_cfg.IdleMessages.Count > 1) _idleRotation.Start(); else _idleRotation.Stop();
    }

    public void ForceDismiss()
    {
        Log.Information("UnifiedCanvas: hard-dismiss requested (Ctrl+Shift+B).");
        // A hard dismissal has the same effect as a session starting.
        EnterInSession();
    }

    public void MinimizeWindows()
    {
        Log.Information("UnifiedCanvas: minimize requested (Ctrl+Shift+I). State={State}", State);
        // Closes the windows but keeps State, so RestoreWindows can bring back the same screen.
        CloseAllWindows();
    }

    public void RestoreWindows()
    {
        Log.Information("UnifiedCanvas: restore requested (Ctrl+Shift+L). State={State}", State);
        // Re-enters the current state; Idle and Lockdown restart their messages from index 0.
        switch (State)
        {
            case CanvasState.Idle:      EnterIdle(); break;
            case CanvasState.Lockdown:  EnterLockdown(); break;
            case CanvasState.PreWelcome: EnterPreWelcome(_lastWelTier1, _lastWelTier2, _lastWelTier3, _lastWelTime); break;
            // Without a stored end time there is nothing to count down, so Idle is shown instead.
            case CanvasState.Grace:     if (_graceEndsUtc != null) EnterGrace(_graceEndsUtc.Value); else EnterIdle(); break;
            case CanvasState.InSession: break;
            case CanvasState.Booting:   EnterBoot(_bootStatus); break;
            default:                     EnterIdle(); break;
        }
    }

    private void HandleSoftDismiss()
    {
        // Soft dismissal from Booting or PreWelcome is ignored.
        if (State == CanvasState.Idle || State == CanvasState.Lockdown || State == CanvasState.Grace)
        {
            Log.Information("UnifiedCanvas: soft-dismiss from {State} -> InSession", State);
            EnterInSession();
        }
    }

    public void Dispose()
    {
        // Closing the windows also stops both timers, so no tick runs after disposal.
        CloseAllWindows();
    }
}
