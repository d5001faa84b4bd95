using GarraRex.Orchestrator.Services;
using Xunit;

namespace GarraRex.Orchestrator.Tests;

public class UneekorServiceTests
{
    [Fact]
    public void The_newest_uneekor_log_is_found_with_its_age()
    {
        var uneekor = new UneekorService();
        // Before any log exists, LogFound is false and the age reads -1.
        Assert.False(uneekor.LogFound);
        Assert.Equal(-1, uneekor.LogAgeSec);

        var dir = Path.Combine(TestEnvironment.LocalAppData, "Uneekor", "logs");
        Directory.CreateDirectory(dir);
        // Both files are read through the same instance, so the service has to look at the folder
        // again. The newest file, eye.log at 90 seconds, sets the age, and 120 leaves room for a
        // slow run.
        foreach (var (name, age) in new[] { ("old.log", 3600), ("eye.log", 90) })
        {
            File.WriteAllText(Path.Combine(dir, name), "x");
            File.SetLastWriteTimeUtc(Path.Combine(dir, name), DateTime.UtcNow.AddSeconds(-age));
        }
        Assert.True(uneekor.LogFound);
        Assert.InRange(uneekor.LogAgeSec, 89, 120);
    }
}
