using System.Text.Json;
using GarraRex.Orchestrator.Services;
using Xunit;

namespace GarraRex.Orchestrator.Tests;

// One class: StackProfile.Current is process-wide state, so these run one after another.
public class StackProfileTests
{
    private static void Heartbeat(string json) => StackProfile.UpdateFromHeartbeat(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void A_full_block_is_applied_and_a_heartbeat_without_one_keeps_it()
    {
        // The blank start button is expected to be dropped, leaving only "Go".
        Heartbeat("""
            {"stack_profile": {
              "launch_monitor": {"name": "EYE XO", "process": "EYEXO", "exe": "C:\\LM\\eyexo.exe", "start_buttons": ["Go", ""]},
              "game": {"name": "E6", "process": "E6Connect", "exe": "C:\\E6\\e6.exe"},
              "bridge": {"process": "E6Bridge"}}}
            """);
        var profile = StackProfile.Current;
        Assert.Equal(("EYE XO", "EYEXO", @"C:\LM\eyexo.exe"), (profile.LaunchMonitor.Name, profile.LaunchMonitor.Process, profile.LaunchMonitor.Exe));
        Assert.Equal(new[] { "Go" }, profile.LaunchMonitor.StartButtons);
        Assert.Equal(("E6", "E6Connect", @"C:\E6\e6.exe"), (profile.Game.Name, profile.Game.Process, profile.Game.Exe));
        Assert.Equal("E6Bridge", profile.Bridge?.Process);

        // A heartbeat with no stack_profile must keep the same object, not build a copy.
        Heartbeat("""{"commands": []}""");
        Assert.Same(profile, StackProfile.Current);

        // A block with only a game section must keep the launch monitor from the earlier block.
        Heartbeat("""{"stack_profile": {"game": {"name": "GSPro", "process": "GSPro"}}}""");
        var lm = StackProfile.Current.LaunchMonitor;
        Assert.Equal(("EYE XO", "EYEXO", @"C:\LM\eyexo.exe"), (lm.Name, lm.Process, lm.Exe));
        Assert.Equal("GSPro", StackProfile.Current.Game.Process);
    }

    [Fact]
    public void A_missing_field_keeps_its_default()
    {
        // Within a section that is present, a missing field takes its default, not a value from an
        // earlier heartbeat. Test order is not fixed, so this has to hold after the other test has
        // run too.
        Heartbeat("""{"stack_profile": {"launch_monitor": {"exe": "C:\\LM\\lm.exe"}, "game": {"name": "GSPro"}}}""");
        var profile = StackProfile.Current;
        Assert.Equal(("Uneekor", Config.UneekorLauncherProcess), (profile.LaunchMonitor.Name, profile.LaunchMonitor.Process));
        Assert.Empty(profile.LaunchMonitor.StartButtons);
        Assert.Equal(("GSPro", ""), (profile.Game.Process, profile.Game.Exe));
        // With no bridge section, Bridge is null.
        Assert.Null(profile.Bridge);
    }
}
