/*
 * Shows a countdown to a booking's end time in a small borderless, always-on-top window near the
 * bottom-left of each monitor. SetBookingEnd stores the end time, creates or re-shows the windows
 * and starts a one-second timer whose ticks call Repaint to rewrite every label. A second
 * five-second timer hides the extension badge. Hide stops both timers and clears the end time, and
 * Dispose also closes the windows.
 */
using System.Windows.Media;

namespace GarraRex.Orchestrator.Services;

/// <summary>
/// V3.7.11 — booking-time countdown overlay. Sits bottom-left of every monitor
/// during a customer booking. The label turns red once the remaining time drops
/// into the warning window.
///
/// Show contract:
///     Time left: 42m                (more than 5 minutes left, rounded up)
///     Time left: 04:59              (under 5 minutes, counts down each tick)
///     ⏱ +30 min added                (one-shot, hidden 5 sec after applied)
///     Time's up                     (countdown reaches zero, timer stops)
/// </summary>
public sealed class BookingTimerOverlay : IDisposable
{
    /// <summary>
    /// Both are DispatcherTimers, so their ticks run on the dispatcher of the thread that
    /// constructs the overlay, which is also the thread that creates and owns the windows.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _tick;
    private readonly System.Windows.Threading.DispatcherTimer _extensionHideTimer;
    /// <summary>
    /// Null means no booking is active, and Repaint then does nothing. Hide clears it, so the first
    /// SetBookingEnd after a Hide is never treated as an extension.
    /// </summary>
    private DateTime? _endUtc;
    private readonly List<System.Windows.Window> _windows = new();
    private readonly List<System.Windows.Controls.TextBlock> _labels = new();
    private readonly List<System.Windows.Controls.TextBlock> _extensionLabels = new();
    private int _warnMinutes = 5;
    private bool _enabled = true;

    public BookingTimerOverlay()
    {
        _tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => Repaint();
        _extensionHideTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _extensionHideTimer.Tick += (_, _) =>
        {
            _extensionHideTimer.Stop();
            foreach (var l in _extensionLabels) try { l.Visibility = System.Windows.Visibility.Collapsed; } catch { }
        };
    }

    public void ApplyConfig(bool enabled, int warnMinutes)
    {
        _enabled = enabled;
        // Zero or a negative value becomes 0, which Repaint treats as never turning red. Disabling
        // also hides the windows and drops the stored end time.
        _warnMinutes = warnMinutes > 0 ? warnMinutes : 0;
        if (!_enabled) Hide();
    }

    public void SetBookingEnd(DateTime endUtc)
    {
        var previousEnd = _endUtc;
        _endUtc = endUtc;
        // The end time is recorded even while disabled, so the next enabled call still compares
        // against it when detecting an extension.
        if (!_enabled) return;
        EnsureWindows();
        // Detect an extension by comparing the new end time to the previous one.
        if (previousEnd.HasValue)
        {
            var added = endUtc - previousEnd.Value;
            if (added.TotalSeconds > 30)  // > 30s = real extension, not just a re-send of same value
            {
                // The added time is rounded to the nearest minute. A 30-minute extension adds 1800
                // s and shows +30, while a 45 s change passes the 30 s cutoff and rounds to +1.
                // Shortening the booking gives a negative span and no badge.
                var minutesAdded = (int)Math.Round(added.TotalMinutes);
                if (minutesAdded >= 1) ShowExtensionBadge(minutesAdded);
            }
        }
        Repaint();
        // This restarts the tick even after Repaint stopped it at Time's up, so extending an
        // expired booking resumes the countdown.
        _tick.Start();
    }

    private void ShowExtensionBadge(int minutesAdded)
    {
        var text = $"⏱ +{minutesAdded} min added";
        foreach (var l in _extensionLabels)
        {
            try
            {
                l.Text = text;
                l.Visibility = System.Windows.Visibility.Visible;
            }
            catch { }
        }
        // Restart the hide timer so multiple extensions in a row keep the badge visible
        // until extensions stop arriving.
        _extensionHideTimer.Stop();
        _extensionHideTimer.Start();
    }

    public void Hide()
    {
        _tick.Stop();
        _extensionHideTimer.Stop();
        _endUtc = null;
        foreach (var l in _extensionLabels)
        {
            try { l.Visibility = System.Windows.Visibility.Collapsed; } catch { }
        }
        foreach (var w in _windows)
        {
            try { w.Hide(); } catch { }
        }
    }

    private void EnsureWindows()
    {
        // Windows are built once and then reused. The monitor layout is therefore read only on the
        // first call, or again after Dispose empties the list.
        if (_windows.Count > 0)
        {
            foreach (var w in _windows)
            {
                try { w.Show(); } catch { }
            }
            return;
        }
        try
        {
            var monitors = MonitorManager.GetAllMonitorBounds();
            // With no monitor list, a single window is placed on the system work area.
            if (monitors is null || monitors.Count == 0)
            {
                CreateWindowAt(System.Windows.SystemParameters.WorkArea);
                return;
            }
            foreach (var m in monitors)
            {
                CreateWindowAt(new System.Windows.Rect(m.Left, m.Top, m.Right - m.Left, m.Bottom - m.Top));
            }
        }
        catch (Exception ex)
        {
            // An enumeration failure is logged, and the code falls back to one window on the work
            // area.
            Serilog.Log.Warning(ex, "BookingTimerOverlay: monitor enumeration failed.");
            CreateWindowAt(System.Windows.SystemParameters.WorkArea);
        }
    }

    private void CreateWindowAt(System.Windows.Rect monitor)
    {
        const int inset = 18;
        const int overlayWidth = 200;
        const int overlayHeight = 62;
        const int taskbarReserve = 80;

        var extensionLbl = new System.Windows.Controls.TextBlock
        {
            Text = "",
            Visibility = System.Windows.Visibility.Collapsed,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5B, 0xC5, 0x00)), // bright golf green
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            Padding = new System.Windows.Thickness(14, 6, 14, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = 0.4,
                BlurRadius = 8,
                ShadowDepth = 1,
            },
        };
        var label = new System.Windows.Controls.TextBlock
        {
            Text = "Time left: --",
            Foreground = new SolidColorBrush(System.Windows.Media.Colors.White),
            FontSize = 16,
            FontWeight = System.Windows.FontWeights.Bold,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            Padding = new System.Windows.Thickness(14, 8, 14, 8),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = 0.4,
                BlurRadius = 8,
                ShadowDepth = 1,
            },
        };
        var stack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        stack.Children.Add(extensionLbl);
        stack.Children.Add(label);
        var chrome = new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xCC, 0x10, 0x16, 0x27)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x80, 0x5B, 0xC5, 0x00)),
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(10),
            Child = stack,
        };
        // The position uses the fixed 62 px height. A 1920x1080 monitor at the origin gives Left
        // 18 and Top 1080 - 62 - 18 - 80 = 920. SizeToContent then lets the height follow the
        // content when the badge appears.
        var window = new System.Windows.Window
        {
            WindowStyle = System.Windows.WindowStyle.None,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowInTaskbar = false,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            Topmost = true,
            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
            Width = overlayWidth,
            Height = overlayHeight,
            Left = monitor.Left + inset,
            Top = monitor.Top + monitor.Height - overlayHeight - inset - taskbarReserve,
            Content = chrome,
            Title = "Booking timer",
            SizeToContent = System.Windows.SizeToContent.Height,
        };
        window.Show();
        // The three lists are appended together, so the same index always refers to one window,
        // its countdown label and its badge.
        _windows.Add(window);
        _labels.Add(label);
        _extensionLabels.Add(extensionLbl);
    }

    private void Repaint()
    {
        if (_endUtc is null) return;
        var remaining = _endUtc.Value - DateTime.UtcNow;
        if (remaining.TotalSeconds <= 0)
        {
            // Show "Time's up" and stop the timer so the label stays frozen.
            for (var i = 0; i < _labels.Count; i++)
            {
                ApplyVisual(_labels[i], "Time's up", red: true);
            }
            _tick.Stop();
            return;
        }
        // The label turns red only when a positive warning window is set and the remaining time
        // falls within it. With 5 warning minutes, 4:30 left is red and 12m left is white.
        var inWarn = remaining.TotalMinutes <= _warnMinutes && _warnMinutes > 0;
        string text;
        // The switch to mm:ss is fixed at five minutes, whatever the warning setting. For example,
        // 4 min 59.6 s truncates to 04:59, and 42 min 10 s rounds up to 43m.
        if (remaining.TotalMinutes < 5)
        {
            text = $"Time left: {(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";
        }
        else
        {
            text = $"Time left: {(int)Math.Ceiling(remaining.TotalMinutes)}m";
        }
        for (var i = 0; i < _labels.Count; i++)
        {
            ApplyVisual(_labels[i], text, red: inWarn);
        }
    }

    private static void ApplyVisual(System.Windows.Controls.TextBlock label, string text, bool red)
    {
        label.Text = text;
        // A new brush is created on every call, which means once per label each second.
        label.Foreground = new SolidColorBrush(red
            ? System.Windows.Media.Color.FromRgb(0xF8, 0x71, 0x71) // red-400
            : System.Windows.Media.Colors.White);
    }

    public void Dispose()
    {
        // Hide stops both timers first, so no later tick touches a closed window. Clearing the
        // lists lets a later EnsureWindows build fresh windows.
        Hide();
        foreach (var w in _windows)
        {
            try { w.Close(); } catch { }
        }
        _windows.Clear();
        _labels.Clear();
        _extensionLabels.Clear();
    }
}
