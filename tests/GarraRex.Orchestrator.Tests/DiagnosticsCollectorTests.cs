using System.IO.Compression;
using GarraRex.Orchestrator.Services;
using Xunit;

namespace GarraRex.Orchestrator.Tests;

public class DiagnosticsCollectorTests
{
    [Fact]
    public async Task The_uploaded_bundle_holds_the_index_the_profile_and_the_programs_fresh_logs()
    {
        var logDir = Path.Combine(TestEnvironment.LocalAppData, "NorleVo", "logs");
        Directory.CreateDirectory(logDir);
        File.WriteAllText(Path.Combine(logDir, "orchestrator-today.log"), "fresh");
        var old = Path.Combine(logDir, "orchestrator-lastweek.log");
        File.WriteAllText(old, "stale");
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
}
