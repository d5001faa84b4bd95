using System.Text.Json;
using GarraRex.Orchestrator.Services;
using Xunit;

namespace GarraRex.Orchestrator.Tests;

public class LicenseCacheTests
{
    [Fact]
    public void Grace_holds_only_for_the_same_key_and_hardware_id_until_cleared()
    {
        LicenseCache.Save("KEY-1", "HW-1", "bay-pc");
        Assert.True(LicenseCache.IsWithinGrace("KEY-1", "HW-1", out var left));
        // The 2.99-day lower bound only holds while DefaultGraceDays is at least 3.
        Assert.InRange(left, TimeSpan.FromDays(2.99), TimeSpan.FromDays(LicenseCache.DefaultGraceDays));
        Assert.False(LicenseCache.IsWithinGrace("KEY-2", "HW-1", out _));
        Assert.False(LicenseCache.IsWithinGrace("KEY-1", "HW-2", out _));

        LicenseCache.Clear();
        Assert.False(LicenseCache.IsWithinGrace("KEY-1", "HW-1", out _));
    }

    [Fact]
    public void An_entry_past_its_grace_days_fails()
    {
        var stale = new LicenseCache.Entry { LicenseKey = "KEY-1", HardwareId = "HW-1", ValidatedAtUtc = DateTime.UtcNow.AddDays(-4), GraceDays = 3 };
        // Writing the cache file directly gives an entry validated 4 days ago, one day past its 3
        // grace days.
        File.WriteAllText(Path.Combine(Config.ConfigDir, "license.cache.json"), JsonSerializer.Serialize(stale));
        Assert.False(LicenseCache.IsWithinGrace("KEY-1", "HW-1", out _));
    }
}
