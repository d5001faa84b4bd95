using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using LanleVik.Core;
using Serilog;

namespace GarraRex.Orchestrator
{
    public partial class App : Application
    {
        public static Windows.Diagnostics.TroubleshootOverlay? TroubleshootOverlayInstance { get; private set; }

        // Single-instance guard. The second copy signals the first (within the
        // per-user session) to raise its window, then exits. "Local\" names are
        // per-session, which is the per-user scope we want here.
        private const string SingleInstanceMutexName = "Local\\LanleVik.Orchestrator.SingleInstance";
        private const string ShowWindowEventName = "Local\\LanleVik.Orchestrator.ShowWindow";
        private Mutex? _singleInstanceMutex;
        private EventWaitHandle? _showWindowEvent;
        private Thread? _showWindowListener;

        // Diagnostic logging — a file-backed trail at
        // %LOCALAPPDATA%\NorleVo\logs\orchestrator-YYYYMMDD.log
        public static string LogDir => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorleVo", "logs");

        private static void InitEarlyLogging()
        {
            try
            {
                System.IO.Directory.CreateDirectory(LogDir);
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.File(
                        System.IO.Path.Combine(LogDir, "orchestrator-.log"),
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: 14,
                        fileSizeLimitBytes: 1024L * 1024 * 1024,
                        shared: true,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();
            }
            catch
            {
                // Logging must never take the launcher down — best effort.
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Attach log BEFORE everything else — if MigrateConfigIfNeeded or the
            // Windows-startup read itself throws, we want the exception on disk.
            InitEarlyLogging();
            DispatcherUnhandledException += (_, args) =>
            {
                Log.Error(args.Exception, "Unhandled dispatcher exception");
                args.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                try { Log.Fatal(args.ExceptionObject as Exception, "Unhandled AppDomain exception"); }
                catch { /* best-effort */ }
            };
            base.OnStartup(e);

            // Single-instance check. A second launch (Start Menu, taskbar pin, or the
            // Windows-startup entry firing alongside a manual launch) only raises the
            // window of the running copy.
            bool createdNew = true;
            try
            {
                _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
            }
            catch (Exception ex)
            {
                // Treat as the first instance rather than refusing to start at all.
                Log.Warning(ex, "Single-instance mutex unavailable; continuing.");
                createdNew = true;
            }

            if (!createdNew)
            {
                try
                {
                    if (EventWaitHandle.TryOpenExisting(ShowWindowEventName, out var existing))
                    {
                        existing.Set();
                        existing.Dispose();
                    }
                }
                catch { }
                Shutdown();
                return;
            }

            MigrateConfigIfNeeded();

            var controlPanel = new ControlPanelWindow();

            // Read config directly to check KioskOnStartup before loading the full panel.
            bool autoStart = false;
            try
            {
                var configPath = Config.ConfigFilePath;
                if (System.IO.File.Exists(configPath))
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(configPath));
                    if (doc.RootElement.TryGetProperty("Startup", out var startup) &&
                        startup.TryGetProperty("KioskOnStartup", out var kiosk))
                        autoStart = kiosk.GetBoolean();
                }
            }
            catch { /* Config not found or invalid — start normally */ }

            // Was this run launched by Windows startup, as opposed to the player
            // double-clicking it? Captured BEFORE AttemptAutoStart.
            bool launchedFromWindows = WindowsStartup.IsAutoStartLaunch(e.Args);

            // Listen for "bring window to front" IPC from duplicate launches.
            try
            {
                _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
                _showWindowListener = new Thread(() =>
                {
                    while (_showWindowEvent != null)
                    {
                        try
                        {
                            if (_showWindowEvent.WaitOne())
                            {
                                Dispatcher.Invoke(() => controlPanel.ShowFromTray());
                            }
                        }
                        catch
                        {
                            break;
                        }
                    }
                })
                {
                    IsBackground = true,
                    Name = "ShowWindowListener"
                };
                _showWindowListener.Start();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Show-window IPC unavailable; continuing.");
            }

            if (autoStart)
            {
                // Start supervisor silently; a Windows startup launch starts in the tray.
                controlPanel.AttemptAutoStart(startInTray: launchedFromWindows);
            }
            else if (launchedFromWindows)
            {
                // Auto-launch without kiosk start: don't pop a window. Tray only.
                controlPanel.ShowInTaskbar = false; // stays hidden until first real show
                // Window never shown — tray icon is still here, which is all we need.
            }
            else
            {
                controlPanel.Show();
            }

            // Bring up the troubleshooting overlay; always on for diagnosis.
            try
            {
                var overlay = new Windows.Diagnostics.TroubleshootOverlay();
                overlay.Show();
                TroubleshootOverlayInstance = overlay;
            }
            catch (Exception ex) { Log.Warning(ex, "TroubleshootOverlay failed to start"); }
        }

        /// <summary>
        /// Release the single-instance mutex + IPC event on shutdown so a later
        /// legitimate launch isn't blocked by a stale handle.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try { _showWindowEvent?.Dispose(); } catch { }
            try { _singleInstanceMutex?.ReleaseMutex(); _singleInstanceMutex?.Dispose(); } catch { }
            base.OnExit(e);
        }

        private void MigrateConfigIfNeeded()
        {
            // One-time copy: if no config exists in the user's data dir but one is
            // sitting next to the .exe, seed the user-writable copy from it.
            var userConfig = Config.ConfigFilePath;
            if (System.IO.File.Exists(userConfig)) return;
            var bundled = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            if (System.IO.File.Exists(bundled))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(userConfig)!);
                System.IO.File.Copy(bundled, userConfig);
            }
        }
    }
}
