using System.Text.Json;
using GarraRex.Orchestrator.Services;
using Xunit;

namespace GarraRex.Orchestrator.Tests;

// One class: the welcome config is process-wide state, so these run one after another.
public class BookingWelcomeConfigTests
{
    /// <summary>
    /// Every test goes through this one static config, so a heartbeat here changes what any later
    /// test in the class sees.
    /// </summary>
    private static void Heartbeat(string json) => BookingWelcomeConfig.UpdateFromHeartbeat(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void Without_a_cloud_template_the_default_template_and_tokens_apply()
    {
        // An empty booking_welcome block counts as no cloud template, and with no variables given
        // the expected text leaves the club name blank.
        Heartbeat("""{"booking_welcome": {}}""");
        Assert.Equal("Welcome to !\nWelcome friend\nYou're playing on Bay", BookingWelcomeConfig.Resolve(new Dictionary<string, string>()));
    }

    [Fact]
    public void Template_and_club_name_come_from_the_heartbeat()
    {
        Heartbeat("""{"booking_welcome": {"text": "Hi {{player-name}}, {{duration}} min at {{club-name}} on {{tee-box}}", "club_name": "Pine Club"}}""");
        var vars = new Dictionary<string, string> { ["{{player-name}}"] = "Sam", ["{{duration}}"] = "90" };
        // A token with no entry in vars, here {{tee-box}}, stays in the text as written, while
        // {{club-name}} is filled from the heartbeat's club_name.
        Assert.Equal("Hi Sam, 90 min at Pine Club on {{tee-box}}", BookingWelcomeConfig.Resolve(vars));
    }
}
