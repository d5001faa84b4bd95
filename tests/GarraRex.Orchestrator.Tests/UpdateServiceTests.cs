using System.Text.Json;
using GarraRex.Orchestrator.Services;
using Xunit;

namespace GarraRex.Orchestrator.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task A_version_the_build_already_meets_is_reported_applied_and_not_downloaded()
    {
        using var portal = new LocalPortal();
        var updates = new UpdateService(portal.BaseUrl, "KEY-1", new HttpClient(), null!);
        // "0.0.1" is at or below the running build's version, so the service should report it
        // applied and never fetch the installer URL.
        var heartbeat = JsonDocument.Parse($$$"""{"pending_update": {"version": "0.0.1", "url": "{{{portal.BaseUrl}}}/installer.exe"}}""").RootElement;

        await updates.HandleHeartbeatAsync(heartbeat);

        var report = await portal.NextAsync();
        Assert.Equal("/api/updates/bay-status", report.Path);
        Assert.Equal("applied", JsonDocument.Parse(report.Body).RootElement.GetProperty("status").GetString());
        await Task.Delay(1000);   // a download set going without awaiting would arrive by now
        // An empty queue after the wait shows that no installer request ever reached the portal.
        Assert.False(portal.TryNext(out _));
    }
}
