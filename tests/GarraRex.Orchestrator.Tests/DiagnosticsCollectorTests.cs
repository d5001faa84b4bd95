using System.IO.Compression;
using System.Runtime.Versioning;
using GarraRex.Orchestrator.Services;
using Xunit;

namespace GarraRex.Orchestrator.Tests;

public class DiagnosticsCollectorTests
{
    [Fact]
    public async Task The_uploaded_bundle_holds_the_index_the_profile_and_the_programs_fresh_logs()
    {
        // TestEnvironment points LocalAppData at a temporary folder, so these log files never mix
        // with a real bay's logs.
        var logDir = Path.Combine(TestEnvironment.LocalAppData, "NorleVo", "logs");
        Directory.CreateDirectory(logDir);
        File.WriteAllText(Path.Combine(logDir, "orchestrator-today.log"), "fresh");
        var old = Path.Combine(logDir, "orchestrator-lastweek.log");
        File.WriteAllText(old, "stale");
        // Seven days old against the 24 passed to RunAsync, so the bundle must leave this file out
        // and take only the one written now.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-7));

        using var portal = new LocalPortal();
        await new DiagnosticsCollector(portal.BaseUrl, "KEY-1", new HttpClient())
            .RunAsync("b42", new[] { "gsa", "bogus" }, Array.Empty<string>(), false, 24);

        var upload = await portal.NextAsync();
        Assert.Equal("/api/diagnostics/upload/b42", upload.Path);
        using var zip = new ZipArchive(new MemoryStream(upload.Body));
        var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
        Assert.Contains("stack_profile.json", names);
        Assert.Contains(names, n => n.StartsWith("gsa/") && n.EndsWith("_orchestrator-today.log"));
        Assert.DoesNotContain(names, n => n.EndsWith("orchestrator-lastweek.log"));
        using var index = new StreamReader(zip.GetEntry("index.txt")!.Open());
        Assert.Contains("[skip] unknown source 'bogus'", index.ReadToEnd());
    }

    [Fact, UnsupportedOSPlatform("windows")]
    public async Task A_child_that_fills_its_error_stream_does_not_hang_the_event_log_export()
    {
        // A stand-in wevtutil.exe on PATH that writes 200 KB to stderr before its stdout.
        var bin = Directory.CreateDirectory(Path.Combine(TestEnvironment.LocalAppData, "bin")).FullName;
        var tool = Path.Combine(bin, "wevtutil.exe");
        // 200000 bytes on stderr is more than a pipe buffer holds, so a collector that reads
        // stdout to the end before draining stderr leaves the child blocked and never finishes.
        File.WriteAllText(tool, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' e >&2\n[ \"$1\" = qe ] && echo event-text\nexit 0\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // ":" is the Unix PATH separator, and the change lasts for the rest of the process.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

        using var portal = new LocalPortal();
        var run = Task.Run(() => new DiagnosticsCollector(portal.BaseUrl, "KEY-1", new HttpClient())
            .RunAsync("b43", new[] { "event_logs" }, Array.Empty<string>(), false, 1));

        // The 30-second race turns a hang into a failed assertion instead of a stuck test run.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
        using var zip = new ZipArchive(new MemoryStream((await portal.NextAsync()).Body));
        using var text = new StreamReader(zip.Entries.Single(e => e.FullName.Replace('\\', '/') == "event_logs/app.txt").Open());
        Assert.Contains("event-text", text.ReadToEnd());
    }
}
