using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using Serilog;

namespace GarraRex.Orchestrator.Services
{
    /// <summary>
    /// Monitors GSPro (Golf Simulator Pro) for:
    /// - Current round/course state (via window title parsing)
    /// - Idle detection (no user input while a round is active)
    /// - Course availability enforcement (hide courses player has no access to)
    /// - Locked settings (baseline capture + restore)
    ///
    /// GSPro doesn't expose a REST API, so we use lightweight passive
    /// monitoring: polling the GSPro window title and process state on a timer.
    /// </summary>
    public class GSProService
    {
        private readonly MainWindow _mainWindow;
        private readonly DispatcherTimer _windowTimer;
        private readonly DispatcherTimer _idleTimer;

        // Persistent GSPro settings enforcement (lock + block-all).
        private bool _blockAllDownloads;
        private bool _lockSettings;
        private const string QuarantineFolderName = ".blocked";

        // Win32 — read last input timestamp for idle detection.
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        // Local policy (derived from this PC's plan/package assignments)
        private bool _localLock;
        private bool _serverLock;
        private bool _localBlockAll;
        private bool _serverBlockAll;

        // Monitored state
        public bool RoundActive { get; private set; }
        public DateTime? LastShotTime { get; private set; }
        public bool IsResponding { get; private set; }
        public DateTime? LastSuccessfulPoll { get; private set; }
        /// <summary>
        /// -1 means no poll has yet seen a non-blank window title; otherwise the age is clamped to
        /// at least 0.
        /// </summary>
        public int PollAgeSec => LastSuccessfulPoll.HasValue
            ? Math.Max(0, (int)(DateTime.UtcNow - LastSuccessfulPoll.Value).TotalSeconds) : -1;

        public int IdleMinutes => GetInputIdleMinutes();
        /// <summary>
        /// True in both "menu" and "playing".
        /// </summary>
        public bool IsConnected => State != "disconnected";
        private static int GetInputIdleMinutes()
        {
            try
            {
                var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
                // A failed call reports 0, so input is treated as recent rather than idle.
                if (!GetLastInputInfo(ref li)) return 0;
                // Environment.TickCount wraps to negative after about 24.9 days and dwTime wraps
                // after about 49.7 days. Subtracting as int and casting to uint keeps the
                // difference correct across a wrap. For example, dwTime 4294967000 becomes int
                // -296, and a tick count of 5000 gives 5296 ms.
                long millisSince = (long)(uint)(Environment.TickCount - unchecked((int)li.dwTime));
                // Whole minutes, truncated: 125000 ms gives 2 and 59999 ms gives 0.
                return (int)(millisSince / 60000L);
            }
            catch { return 0; }
        }

        public string? PlayerName { get; private set; } = "";
        public string? CourseName { get; private set; } = "";
        public string? CurrentClub { get; private set; } = "";
        public string State { get; private set; } = "disconnected";

        public string GSProInstallPath { get; set; } = "";

        // Merged, effective blacklist (local ∪ server).
        private readonly HashSet<string> _blacklist = new(StringComparer.OrdinalIgnoreCase);

        // Filesystem watchers on GSPro's course folders — intercept new-course
        // downloads the instant they appear and quarantine them.
        private readonly List<FileSystemWatcher> _courseWatchers = new();

        // Local PC policy (from ApplyLocalPolicy)
        private readonly HashSet<string> _localBlacklist = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _serverBlacklist = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _placeholderPaths = new(StringComparer.OrdinalIgnoreCase);

        public GSProService(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;

            _windowTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _windowTimer.Tick += (s, e) => PollWindowTitle();

            _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            _idleTimer.Tick += (s, e) => CheckIdleState();
        }

        public void Start()
        {
            _windowTimer.Start();
            _idleTimer.Start();
            // Polling once here stops State from reading "disconnected" for the first 10 s.
            PollWindowTitle();  // Immediate poll
            Log.Information("GSProService started (passive process/window monitoring)");
        }

        public void Stop()
        {
            _windowTimer.Stop();
            _idleTimer.Stop();
            // Placeholders, deny ACLs and quarantined courses stay on disk after Stop.
            StopCourseWatchers();
            State = "disconnected";
            Log.Information("GSProService stopped");
        }

        /// <summary>
        /// Find the game process and derive the current course from its main
        /// window title ("GSPro - Course" / "GSPro | Course").
        /// </summary>
        private void PollWindowTitle()
        {
            try
            {
                var processName = StackProfile.Current?.Game?.Process ?? "GSPro";
                var candidates = processName.Equals("GSPro", StringComparison.OrdinalIgnoreCase)
                    ? new[] { "GSPro", "GSPro.UI", "GSProUI" }
                    : new[] { processName };

                var processes = Array.Empty<Process>();
                foreach (var candidate in candidates)
                {
                    // The first candidate name with any running process wins, and later names
                    // aren't checked.
                    processes = Process.GetProcessesByName(candidate);
                    if (processes.Length > 0) break;
                }

                if (processes.Length == 0)
                {
                    if (State != "disconnected")
                    {
                        State = "disconnected";
                        CourseName = "";
                        PlayerName = "";
                        RoundActive = false;
                        Log.Debug("Game process not found (candidates: {Candidates})", string.Join(",", candidates));
                    }
                    IsResponding = false;
                    return;
                }

                try { IsResponding = processes[0].Responding; }
                catch { IsResponding = false; }

                var title = processes[0].MainWindowTitle;
                // The processes are disposed only after Responding and the title have been read
                // from the first one.
                foreach (var p in processes) p.Dispose();
                // With a blank title, State, CourseName and LastSuccessfulPoll all stay as they
                // were, so PollAgeSec keeps growing.
                if (string.IsNullOrWhiteSpace(title)) return;
                LastSuccessfulPoll = DateTime.UtcNow;

                var course = title;
                // Text after the first " - " is taken as the course name, and " - " wins over " |
                // " wherever it appears. For example, "GSPro - Some Course" gives "Some Course". A
                // title matching none of these forms is used whole as the course name.
                if (course.Contains(" - "))
                    course = course.Substring(course.IndexOf(" - ") + 3).Trim();
                else if (course.Contains(" | "))
                    course = course.Substring(course.IndexOf(" | ") + 3).Trim();
                else if (course.Equals("GSPro", StringComparison.OrdinalIgnoreCase)
                         || course.StartsWith("GSPro ", StringComparison.OrdinalIgnoreCase))
                    course = "";

                // LastShotTime only changes when the course name changes, not for each shot.
                if (course != CourseName)
                {
                    CourseName = course;
                    if (!string.IsNullOrEmpty(course))
                    {
                        RoundActive = true;
                        LastShotTime = DateTime.UtcNow;
                        Log.Information("GSPro course detected: {Course}", course);
                    }
                    else
                    {
                        RoundActive = false;
                        PlayerName = "";
                    }
                }

                // State is set on every successful poll, even when the course is unchanged.
                State = string.IsNullOrEmpty(course) ? "menu" : "playing";
            }
            catch (Exception ex)
            {
                Log.Debug("Window title poll error: {Error}", ex.Message);
            }
        }

        private void CheckIdleState()
        {
            if (IdleMinutes > 0 && RoundActive)
                Log.Debug("GSPro idle for {Minutes} minutes", IdleMinutes);
        }

        /// <summary>
        /// Apply the server's GSPro lock-settings / block-downloads flags
        /// </summary>
        public void ApplyConfig(JsonElement config)
        {
            try
            {
                // A missing property counts as off. A non-numeric value makes GetInt32 throw,
                // which is logged, and Recompute is skipped.
                _serverLock = config.TryGetProperty("lock_settings", out var ls) && ls.GetInt32() == 1;
                _serverBlockAll = config.TryGetProperty("block_downloads", out var bd) && bd.GetInt32() == 1;
                Recompute("server");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to apply GSPro config");
            }
        }

        /// <summary>
        /// Apply local policy from this PC's plan/package assignments
        /// </summary>
        public void ApplyLocalPolicy(bool lockSettings, bool blockAllDownloads, IEnumerable<string> blockedCourseNames)
        {
            _localLock = lockSettings;
            _localBlockAll = blockAllDownloads;

            _localBlacklist.Clear();
            // Blank names are dropped and names are trimmed. Names differing only in case collapse
            // into one entry.
            foreach (var name in blockedCourseNames)
                if (!string.IsNullOrWhiteSpace(name))
                    _localBlacklist.Add(name.Trim());

            Recompute("local");
        }

        /// <summary>
        /// Merge local and server policy into the effective state:
        ///   Lock     = local OR server
        ///   BlockAll = local OR server
        ///   Blacklist= local ∪ server
        /// then enforce + (re)start the watchers accordingly.
        /// </summary>
        private void Recompute(string source)
        {
            _lockSettings = _localLock || _serverLock;
            _blockAllDownloads = _localBlockAll || _serverBlockAll;

            // This lock also guards _placeholderPaths wherever it is taken.
            lock (_blacklist)   // the course watchers read it on their own threads
            {
                _blacklist.Clear();
                foreach (var n in _localBlacklist) _blacklist.Add(n);
                foreach (var n in _serverBlacklist) _blacklist.Add(n);
            }

            // When locking, snapshot the known-good GSPro settings so they can be
            // restored if changed. Cleared when not locked.
            if (_lockSettings) CaptureSettingsBaselineIfNeeded();
            else ClearSettingsBaseline();

            Log.Information(
                "GSPro policy ({Source}) applied: Lock={Lock}, BlockAllNew={Block}, Blocked={Count} course(s)",
                source, _lockSettings, _blockAllDownloads, _blacklist.Count);

            // Enforcement runs before the watchers are rebuilt, and each Recompute disposes and
            // recreates every watcher.
            EnforceCoursePolicy();
            StartCourseWatchers();
        }

        /// <summary>
        /// Server course list. Each entry is an object with course_name and
        /// is_visible; courses marked not visible are blacklisted so they are
        /// dropped from GSPro's course folders.
        /// </summary>
        public void ApplyCourseBlacklist(JsonElement[] courses)
        {
            _serverBlacklist.Clear();
            foreach (var entry in courses)
            {
                // Entries without course_name are skipped. A missing is_visible counts as visible,
                // and a non-numeric is_visible throws to the caller before Recompute runs.
                if (entry.TryGetProperty("course_name", out var cn))
                {
                    var courseName = cn.GetString() ?? "";
                    // Only hide courses the server marked as not visible.
                    // Visible: true → stays in GSPro's course dir.
                    if (entry.TryGetProperty("is_visible", out var vis) &&
                        vis.GetInt32() == 0 && !string.IsNullOrEmpty(courseName))
                        _serverBlacklist.Add(courseName);
                }
            }
            Recompute("server-courses");
        }

        /// <summary>
        /// Candidate GSPro course directories under the install path
        /// (only those that exist).
        /// </summary>
        private IEnumerable<string> GetCourseDirs()
        {
            // With no install path there are no course dirs, so enforcement and watchers do
            // nothing.
            if (string.IsNullOrEmpty(GSProInstallPath)) yield break;
            var candidates = new[]
            {
                Path.Combine(GSProInstallPath, "Courses"),
                Path.Combine(GSProInstallPath, "Data", "Courses"),
                Path.Combine(GSProInstallPath, "Core", "GSP", "Courses"),
            };
            foreach (var c in candidates)
                if (Directory.Exists(c)) yield return c;
        }

        /// <summary>
        /// Block courses that should be hidden (blacklist) and unblock those
        /// that are no longer blacklisted.
        ///
        /// Blocking is done by quarantining the whole course directory —
        /// moving it out of GSPro's Courses folder and into a hidden
        /// `.blocked/` folder — and leaving a locked, empty placeholder in its
        /// place. Only courses found in `.blocked/` are ever restored.
        /// </summary>
        private void EnforceCoursePolicy()
        {
            // Heal: a path we locked but no longer want blacklisted.
            List<string> placeholders;
            // This is a snapshot under the lock, because watcher tasks add to _placeholderPaths on
            // their own threads.
            lock (_blacklist) placeholders = _placeholderPaths.ToList();
            foreach (var stale in placeholders)
            {
                // The match is on folder name only, so a placeholder stays in every course dir
                // while its name is blacklisted.
                if (!_blacklist.Contains(Path.GetFileName(stale)))
                {
                    RemoveLockedPlaceholder(stale);
                    lock (_blacklist) _placeholderPaths.Remove(stale);
                }
            }

            foreach (var courseDir in GetCourseDirs())
            {
                try
                {
                    var qroot = Path.Combine(courseDir, QuarantineFolderName);

                    // Unblock: restore any quarantined course no longer in the
                    // blacklist; while all downloads are blocked, only one that the
                    // blacklist held (it had our placeholder), not a blocked download.
                    // (Checked before blocking so a course listed in neither set is
                    // simply left alone.)
                    if (Directory.Exists(qroot))
                    {
                        foreach (var qpath in Directory.GetDirectories(qroot))
                        {
                            var name = Path.GetFileName(qpath);
                            // placeholders was taken before the heal loop above, so it still holds
                            // paths that loop just removed. That lets those courses come back
                            // under block-all.
                            if (!_blacklist.Contains(name) && (!_blockAllDownloads || placeholders.Contains(Path.Combine(courseDir, name))))
                                RestoreCourse(courseDir, name);
                        }
                    }

                    // Block: quarantine any blacklisted course that is present
                    // and carries content. Empty folders (e.g. our own
                    // placeholders) are left in place.
                    foreach (var name in _blacklist)
                    {
                        var coursePath = Path.Combine(courseDir, name);
                        // An empty folder is treated as a placeholder and not quarantined.
                        if (Directory.Exists(coursePath) && !IsEmptyDir(coursePath))
                            QuarantineCourse(courseDir, name);

                        // A locked placeholder so GSPro can't recreate the course.
                        CreateLockedPlaceholder(courseDir, name);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("EnforceCoursePolicy error in {Dir}: {Err}", courseDir, ex.Message);
                }
            }
        }

        /// <summary>A dir with no entries at all.</summary>
        private static bool IsEmptyDir(string path)
        {
            try { return !Directory.EnumerateFileSystemEntries(path).Any(); }
            catch { return false; }
        }

        /// <summary>
        /// Block a course by MOVING its folder out of GSPro's Courses directory
        /// into a hidden quarantine (courses/.blocked/name). A folder that is
        /// not in Courses/ is not selectable, and the content is preserved
        /// under `.blocked/` so RestoreCourse can bring it back.
        /// </summary>
        private void QuarantineCourse(string courseDir, string name)
        {
            try
            {
                var active = Path.Combine(courseDir, name);
                if (!Directory.Exists(active)) return;

                // Lift any write-deny ACL first so it can't block the move.
                TryRemoveDeny(active);

                var qroot = Path.Combine(courseDir, QuarantineFolderName);
                Directory.CreateDirectory(qroot);
                // The hidden attribute is best effort; failing to set it doesn't stop the move.
                try { new DirectoryInfo(qroot).Attributes |= FileAttributes.Hidden; } catch { }

                var dest = Path.Combine(qroot, name);
                // A stale quarantine entry of the same name must go first, or
                // Directory.Move throws IOException ("destination exists").
                if (Directory.Exists(dest)) Directory.Delete(dest, true);

                Directory.Move(active, dest);
                Log.Information("Course blocked (quarantined): {Name}", name);
            }
            catch (Exception ex)
            {
                Log.Debug("Could not quarantine course {Name}: {Err}", name, ex.Message);
            }
        }

        private void RestoreCourse(string courseDir, string name)
        {
            try
            {
                var qpath = Path.Combine(courseDir, QuarantineFolderName, name);
                var active = Path.Combine(courseDir, name);

                // An empty folder at the course's place (e.g. our locked
                // placeholder) would make the move back fail. Clear it first.
                if (Directory.Exists(active) && IsEmptyDir(active))
                {
                    TryRemoveDeny(active);
                    // If the delete fails, the active path still exists and the move below is
                    // skipped.
                    try { Directory.Delete(active, true); } catch { /* races GSPro; move may still be tried */ }
                }

                // If the course folder still exists (non-empty, or the delete lost a race), the
                // quarantined copy stays where it is.
                if (Directory.Exists(qpath) && !Directory.Exists(active))
                {
                    Directory.Move(qpath, active);
                    Log.Information("Course unblocked: {Name}", name);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Could not restore course {Name}: {Err}", name, ex.Message);
            }
        }

        // ---------- write-deny ACLs ----------

        private static SecurityIdentifier Everyone =>
            new SecurityIdentifier(WellKnownSidType.WorldSid, null);

        /// <summary>
        /// Plant a locked, empty, hidden folder at courseDir\name and deny
        /// writes on it, so GSPro's downloader can't populate it again.
        /// The folder and its deny ACL are removed only by us.
        /// </summary>
        private void CreateLockedPlaceholder(string courseDir, string name)
        {
            try
            {
                var path = Path.Combine(courseDir, name);
                // Listed before it exists, so the course watcher doesn't take it for a download.
                lock (_blacklist) _placeholderPaths.Add(path);
                Directory.CreateDirectory(path);
                try { new DirectoryInfo(path).Attributes |= FileAttributes.Hidden; } catch { }
                // Delete is denied too, so the placeholder can't be swapped out.
                // RemoveLockedPlaceholder and RestoreCourse lift the deny before deleting it.
                DenyWrite(path, includeDelete: true);
                Log.Information("Locked placeholder set for blocked course: {Name}", name);
            }
            catch (Exception ex)
            {
                Log.Debug("Could not lock placeholder for {Name}: {Err}", name, ex.Message);
            }
        }

        private void RemoveLockedPlaceholder(string path)
        {
            try
            {
                TryRemoveDeny(path);
                // Only an empty placeholder is removed; real content is left alone.
                if (Directory.Exists(path) && IsEmptyDir(path)) Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                Log.Debug("Could not remove placeholder {Path}: {Err}", path, ex.Message);
            }
        }

        /// <summary>
        /// Revoke write permission on a folder's content so GSPro cannot
        /// (re)populate it. Adds a Deny rule for the Everyone group, inherited
        /// by subfolders and files (ContainerInherit|ObjectInherit).
        /// `includeDelete` also denies delete rights.
        /// </summary>
        private static void DenyWrite(string dir, bool includeDelete)
        {
            var di = new DirectoryInfo(dir);
            var ds = di.GetAccessControl();
            // This drops every existing rule for Everyone, allow rules included, so only the deny
            // added below remains for that SID.
            ds.PurgeAccessRules(Everyone);
            // In .NET, CreateFiles shares its value with WriteData and AppendData shares its value
            // with CreateDirectories. On a folder this denies adding both files and subfolders.
            var rights = FileSystemRights.CreateFiles
                       | FileSystemRights.AppendData
                       | FileSystemRights.WriteAttributes;
            if (includeDelete)
                rights |= FileSystemRights.DeleteSubdirectoriesAndFiles
                        | FileSystemRights.Delete;
            ds.AddAccessRule(new FileSystemAccessRule(
                Everyone,
                rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Deny));
            di.SetAccessControl(ds);
        }

        /// <summary>Remove all Everyone rules (our deny) from a dir (best effort).</summary>
        private static void TryRemoveDeny(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                var di = new DirectoryInfo(dir);
                var ds = di.GetAccessControl();
                // This clears all Everyone rules, not just the deny set by DenyWrite.
                ds.PurgeAccessRules(Everyone);
                di.SetAccessControl(ds);
            }
            catch { /* our own deny / not ours — already removed or not present */ }
        }

        /// <summary>
        /// (Re)start FileSystemWatchers on the course dirs so new course
        /// folders are caught as soon as they appear.
        /// </summary>
        private void StartCourseWatchers()
        {
            StopCourseWatchers();
            foreach (var dir in GetCourseDirs())
            {
                try
                {
                    // Only folder create and rename events directly under the course dir are
                    // raised. They arrive on thread-pool threads.
                    var fsw = new FileSystemWatcher(dir)
                    {
                        NotifyFilter = NotifyFilters.DirectoryName,
                        IncludeSubdirectories = false,
                        EnableRaisingEvents = true
                    };
                    fsw.Created += OnCourseDirChanged;
                    // Renamed also catches a folder that appears under a temporary name and is
                    // then renamed into place.
                    fsw.Renamed += OnCourseDirChanged;
                    _courseWatchers.Add(fsw);
                    Log.Information("Course watcher active on {Dir}", dir);
                }
                catch (Exception ex)
                {
                    Log.Warning("Could not watch course dir {Dir}: {Err}", dir, ex.Message);
                }
            }
        }

        private void StopCourseWatchers()
        {
            foreach (var w in _courseWatchers)
            {
                try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
            }
            _courseWatchers.Clear();
        }

        /// <summary>
        /// A new course folder appeared. If all downloads are blocked or the
        /// course is blacklisted, deny writes at once, then keep trying to
        /// quarantine it for a while (GSPro may still hold handles on it).
        /// </summary>
        private void OnCourseDirChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Trailing separators are trimmed so GetFileName returns the folder name rather
                // than "".
                var name = Path.GetFileName(e.FullPath.TrimEnd(Path.DirectorySeparatorChar));
                // The .blocked folder is created by QuarantineCourse itself and must not be
                // treated as a download.
                if (string.IsNullOrEmpty(name) || name.Equals(QuarantineFolderName, StringComparison.OrdinalIgnoreCase))
                    return;
                // Our own locked placeholder appearing is no download either.
                lock (_blacklist)
                    if ((!_blockAllDownloads && !_blacklist.Contains(name)) || _placeholderPaths.Contains(e.FullPath))
                        return;

                var courseDir = Path.GetDirectoryName(e.FullPath) ?? "";
                var path = Path.Combine(courseDir, name);

                Task.Run(async () =>
                {
                    try
                    {
                        // Delete is left allowed so the folder can still be moved into quarantine
                        // below.
                        DenyWrite(path, includeDelete: false);
                        Log.Information("Blocked course download (write-denied): {Name}", name);
                    }
                    catch { }

                    // Up to 12 tries 2 s apart, about 24 s in all. The loop stops early once the
                    // folder is gone from the course dir.
                    for (int attempt = 0; attempt < 12; attempt++)
                    {
                        try
                        {
                            if (!Directory.Exists(path)) break;
                            QuarantineCourse(courseDir, name);
                            if (!Directory.Exists(path)) break;
                        }
                        catch { }
                        await Task.Delay(2000);
                    }

                    // Only blacklisted names get a placeholder. A download blocked only by
                    // block-all is quarantined and not replaced.
                    lock (_blacklist)
                        if (_blacklist.Contains(name))
                            CreateLockedPlaceholder(courseDir, name);
                });
            }
            catch (Exception ex)
            {
                Log.Debug("OnCourseDirChanged error: {Err}", ex.Message);
            }
        }

        // ---------- locked settings: baseline capture + restore ----------

        private static string GSProUserDataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "GSPro");

        private static string SettingsBaselineDir => Path.Combine(Config.ConfigDir, "gspro_settings_baseline");

        // GSPro settings files held at their baseline while settings are locked.
        private static readonly string[] LockedSettingsFiles = { "Settings.vgs" };

        private void CaptureSettingsBaselineIfNeeded()
        {
            try
            {
                Directory.CreateDirectory(SettingsBaselineDir);
                foreach (var file in LockedSettingsFiles)
                {
                    var source = Path.Combine(GSProUserDataDir, file);
                    var baseline = Path.Combine(SettingsBaselineDir, file);
                    // An existing baseline is never overwritten here.
                    if (File.Exists(source) && !File.Exists(baseline))
                    {
                        File.Copy(source, baseline, true);
                        Log.Information("Captured GSPro settings baseline: {File}", file);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to capture GSPro settings baseline");
            }
        }

        private void ClearSettingsBaseline()
        {
            try
            {
                if (Directory.Exists(SettingsBaselineDir))
                    Directory.Delete(SettingsBaselineDir, true);
            }
            catch (Exception ex)
            {
                Log.Debug("Clear settings baseline: {Err}", ex.Message);
            }
        }

        /// <summary>
        /// Copy the captured baseline settings back over GSPro's settings
        /// files. Only while settings are locked and GSPro isn't running.
        /// </summary>
        public void RestoreLockedSettings()
        {
            // This is a no-op unless settings are locked.
            if (!_lockSettings) return;
            try
            {
                if (Process.GetProcessesByName("GSPro").Length > 0)
                {
                    Log.Debug("Skipping settings restore: GSPro is running.");
                    return;
                }
                foreach (var file in LockedSettingsFiles)
                {
                    var baseline = Path.Combine(SettingsBaselineDir, file);
                    var target = Path.Combine(GSProUserDataDir, file);
                    // A file with no baseline is left as GSPro wrote it.
                    if (File.Exists(baseline))
                    {
                        File.Copy(baseline, target, true);
                        Log.Information("Restored locked GSPro setting: {File}", file);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to restore locked GSPro settings");
            }
        }
    }
}
