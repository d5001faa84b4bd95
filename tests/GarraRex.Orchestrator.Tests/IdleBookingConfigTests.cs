using System.Text.Json;
using GarraRex.Orchestrator.Services;
using Xunit;

namespace GarraRex.Orchestrator.Tests;

public class IdleBookingConfigTests
{
    private static IdleBookingConfig Parse(string json) => IdleBookingConfig.FromJson(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void Numbers_and_words_are_read_and_flags_are_on_for_1_the_string_1_or_true_and_off_otherwise()
    {
        // Number 1, string "1" and "True" all count as on, so the string check ignores case.
        var on = Parse("""
            {"booking_timer_enabled": 1, "lock_screen_at_end": "1", "allow_sim_reset_during_idle": "True",
             "pre_welcome_minutes": 4, "grace_minutes": 3, "booking_timer_warn_minutes": 10, "idle_messages_interval_seconds": 45, "lockdown_mode": "hard"}
            """);
        Assert.True(on.BookingTimerEnabled && on.LockScreenAtEnd && on.AllowSimResetDuringIdle);
        Assert.Equal((4, 3, 10, 45, "hard"), (on.PreWelcomeMinutes, on.GraceMinutes, on.BookingTimerWarnMinutes, on.IdleMessagesIntervalSeconds, on.LockdownMode));

        // 2, "yes" and JSON false all count as off: no other number or word turns a flag on.
        var off = Parse("""{"booking_timer_enabled": 2, "lock_screen_at_end": "yes", "allow_sim_reset_during_idle": false}""");
        Assert.False(off.BookingTimerEnabled || off.LockScreenAtEnd || off.AllowSimResetDuringIdle);
    }

    [Fact]
    public void Wrong_types_fall_back_to_defaults()
    {
        // The string "10", a null, a number for a word, an array for a flag and a string for the
        // message list are each ignored, so every field keeps its default and the signatures
        // match.
        var cfg = Parse("""{"booking_timer_warn_minutes": "10", "grace_minutes": null, "lockdown_mode": 5, "booking_timer_enabled": [], "idle_messages": "hi"}""");
        Assert.Equal(IdleBookingConfig.Defaults().Signature, cfg.Signature);
        // A root that is not an object also gives the defaults.
        Assert.Equal(IdleBookingConfig.Defaults().Signature, Parse("[1, 2]").Signature);
    }

    [Fact]
    public void Blank_idle_messages_are_dropped_and_the_rest_trimmed()
    {
        // The number 7 is dropped like the blank entries, and the rest keep their order.
        var cfg = Parse("""{"idle_messages": ["  Book online  ", "", "   ", 7, "Ask the desk"]}""");
        Assert.Equal(new[] { "Book online", "Ask the desk" }, cfg.IdleMessages);
    }

    [Fact]
    public void Signature_changes_when_a_message_changes()
    {
        // Both lists have two entries, so the signature has to depend on the text of the messages,
        // not only on how many there are.
        Assert.NotEqual(Parse("""{"idle_messages": ["a", "b"]}""").Signature, Parse("""{"idle_messages": ["a", "c"]}""").Signature);
    }
}
