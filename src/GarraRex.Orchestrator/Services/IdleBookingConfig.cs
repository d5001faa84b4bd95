/*
 * Turns the per-PC idle_booking JSON block into a set of booking-expiry and lock-screen settings.
 * Each key is read on its own, and any key that is missing or the wrong type falls back to the
 * matching default. Signature flattens all the values into one string, so two configs can be
 * compared with a single string compare.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using Serilog;

namespace GarraRex.Orchestrator.Services
{
    // Booking-expiry policy parsed from the per-PC config blob (s.idle_booking).
    // Kept immutable so the restart-on-change check can use a simple signature.
    public sealed class IdleBookingConfig
    {
        public bool BookingTimerEnabled { get; init; } = true;
        public int BookingTimerWarnMinutes { get; init; } = 5;
        public bool LockScreenAtEnd { get; init; } = true;
        public int GraceMinutes { get; init; } = 0;
        public int PreWelcomeMinutes { get; init; } = 2;
        public string LockdownMode { get; init; } = "soft";
        public bool AllowSimResetDuringIdle { get; init; } = true;
        // Messages rotated on the lock screen on a fixed interval.
        public IReadOnlyList<string> IdleMessages { get; init; } = Array.Empty<string>();
        public int IdleMessagesIntervalSeconds { get; init; } = 30;

        /// <summary>
        /// Every field goes into the string. Messages are joined with \x01, so ["a","b"] gives
        /// "a\x01b", while the single message "a|b" stays as is; this keeps message boundaries
        /// apart from the "|" field separators.
        /// </summary>
        public string Signature =>
            $"{BookingTimerEnabled}|{BookingTimerWarnMinutes}|{LockScreenAtEnd}|{GraceMinutes}|{PreWelcomeMinutes}|{LockdownMode}|{AllowSimResetDuringIdle}|{string.Join("\x01", IdleMessages)}|{IdleMessagesIntervalSeconds}";

        public static IdleBookingConfig Defaults() => new IdleBookingConfig();

        public static IdleBookingConfig FromJson(JsonElement block)
        {
            // Accepts JSON true/false, the number 1, or the string "1"/"true" in any case. Other
            // numbers or strings, such as 2 or "yes", give false rather than the fallback. Null,
            // objects and arrays give the fallback.
            bool boolFlag(string name, bool fallback)
            {
                if (!block.TryGetProperty(name, out var p)) return fallback;
                return p.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => p.TryGetInt32(out var n) && n == 1,
                    JsonValueKind.String => p.GetString() == "1" || string.Equals(p.GetString(), "true", StringComparison.OrdinalIgnoreCase),
                    _ => fallback
                };
            }
            // Strings like "5" are not parsed and yield the fallback. So do values outside Int32
            // or with a fraction, such as 2.5. Negative numbers pass through unchanged.
            int intVal(string name, int fallback)
            {
                if (!block.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number) return fallback;
                return p.TryGetInt32(out var v) ? v : fallback;
            }
            string strVal(string name, string fallback)
            {
                // A JSON null is not a String kind, so it takes the fallback here.
                if (!block.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String) return fallback;
                return p.GetString() ?? fallback;
            }
            // TryGetProperty throws on a non-object element, so this guard must run before any
            // helper is called. A null or array block yields Defaults().
            if (block.ValueKind != JsonValueKind.Object) return Defaults();

            // Rotating lock-screen messages.
            var msgList = new List<string>();
            if (block.TryGetProperty("idle_messages", out var mEl) && mEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in mEl.EnumerateArray())
                {
                    if (m.ValueKind == JsonValueKind.String)
                    {
                        var s = m.GetString();
                        // Non-string and blank entries are skipped and the rest are trimmed. A
                        // missing or non-array key leaves the list empty.
                        if (!string.IsNullOrWhiteSpace(s)) msgList.Add(s!.Trim());
                    }
                }
            }

            // These fallbacks repeat the property initializers, so an empty object produces the
            // same values and Signature as Defaults().
            return new IdleBookingConfig
            {
                BookingTimerEnabled = boolFlag("booking_timer_enabled", true),
                BookingTimerWarnMinutes = intVal("booking_timer_warn_minutes", 5),
                LockScreenAtEnd = boolFlag("lock_screen_at_end", true),
                GraceMinutes = intVal("grace_minutes", 0),
                PreWelcomeMinutes = intVal("pre_welcome_minutes", 2),
                LockdownMode = strVal("lockdown_mode", "soft"),
                AllowSimResetDuringIdle = boolFlag("allow_sim_reset_during_idle", true),
                IdleMessages = msgList,
                IdleMessagesIntervalSeconds = intVal("idle_messages_interval_seconds", 30)
            };
        }
    }
}
