using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Automation;
using Serilog;

namespace GarraRex.Orchestrator.Services
{
    /// <summary>
    /// Clicks the launch-monitor launcher's start button through UI Automation,
    /// so nobody has to press it by hand after a (re)launch.
    /// </summary>
    public static class UiAutoClicker
    {
        /// <summary>
        /// A button matches when its trimmed name equals any candidate, ignoring case. The order of
        /// candidates does not decide which button wins; the first matching button found in the
        /// tree does.
        /// </summary>
        public static string[] StartButtonCandidates { get; } = { Config.UneekorStartButtonName, "Start" };

        /// <summary>For up to a minute, look through the process's top-level windows for a
        /// button named like one of <paramref name="buttonNames"/> and invoke it.</summary>
        public static Task AutoClickStartNow(string processName, string[] buttonNames) => Task.Run(async () =>
        {
            var deadline = DateTime.UtcNow.AddMinutes(1);
            var buttonCondition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button);
            while (DateTime.UtcNow < deadline)
            {
                // Processes are looked up again on every pass, so a launcher that starts late or
                // restarts within the minute is still found.
                foreach (var p in Process.GetProcessesByName(processName))
                {
                    // A window can close during the scan and throw. That is logged at debug level
                    // and the scan moves on; each Process handle is disposed either way.
                    try
                    {
                        var windows = AutomationElement.RootElement.FindAll(TreeScope.Children,
                            new PropertyCondition(AutomationElement.ProcessIdProperty, p.Id));
                        foreach (AutomationElement window in windows)
                        {
                            foreach (AutomationElement button in window.FindAll(TreeScope.Descendants, buttonCondition))
                            {
                                var name = button.Current.Name ?? "";
                                if (!buttonNames.Any(b => string.Equals(b, name.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
                                // Buttons without InvokePattern are skipped and the scan
                                // continues.
                                if (button.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern))
                                {
                                    ((InvokePattern)pattern).Invoke();
                                    Log.Information("Auto-clicked '{Button}' in {Process}", name, processName);
                                    // Stops after the first successful invoke, so one call clicks
                                    // at most once.
                                    return;
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Log.Debug("Auto-click scan of {Process}: {Msg}", processName, ex.Message); }
                    finally { p.Dispose(); }
                }
                // With two seconds between passes, the minute allows about 30 scans.
                await Task.Delay(2000);
            }
            Log.Warning("Auto-click: no start button ({Buttons}) found in {Process} within a minute",
                string.Join(", ", buttonNames), processName);
        });
    }
}
