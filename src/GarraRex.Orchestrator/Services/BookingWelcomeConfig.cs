using System.Text.Json;

namespace GarraRex.Orchestrator.Services;

/// <summary>
/// V3.7.12: parses the `booking_welcome` config blob that the cloud ships in the
/// heartbeat response. Used to render the welcome screen that fires at the start of
/// every booking. Variables in the template get substituted client-side via
/// <see cref="Resolve"/>.
///
/// Storage lives in process memory only — the values are re-read on every heartbeat.
///
/// Default template (fallback if no cloud config has arrived yet):
/// <code>
/// Welcome to {{club-name}}!
/// Welcome {{player-name}}
/// You're playing on {{bay-name}}
/// </code>
/// </summary>
public static class BookingWelcomeConfig
{
    public const string DefaultTemplate = "Welcome to {{club-name}}!\nWelcome {{player-name}}\nYou're playing on {{bay-name}}";

    /// <summary>
    /// Empty until a heartbeat carries the blob. Resolve then falls back to DefaultTemplate.
    /// </summary>
    public static string Template { get; private set; } = "";
    public static string ClubName { get; private set; } = "";

    /// <summary>
    /// Re-reads the blob from a heartbeat response so cloud-side edits propagate
    /// without a service restart.
    /// </summary>
    public static void UpdateFromHeartbeat(JsonElement response)
    {
        try
        {
            // A missing or non-object blob leaves the previous Template and ClubName in place.
            if (!response.TryGetProperty("booking_welcome", out var bw)) return;
            if (bw.ValueKind != JsonValueKind.Object) return;
            // If the blob is present but has no string "text", the template resets to empty, which
            // selects the default template.
            Template = bw.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() ?? ""
                : "";
            ClubName = bw.TryGetProperty("club_name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() ?? ""
                : "";
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug("BookingWelcomeConfig parse failed: {Msg}", ex.Message);
        }
    }

    /// <summary>
    /// Substitutes {{var}} tokens with values from the booking context. Missing
    /// standard tokens get default values. Unknown tokens stay literal so the
    /// operator can see what didn't resolve when previewing.
    /// </summary>
    public static string Resolve(IDictionary<string, string> values)
    {
        // A blank or whitespace-only template also selects the default.
        var tpl = string.IsNullOrWhiteSpace(Template) ? DefaultTemplate : Template;
        // Use the club name from cloud config unless the caller supplied one.
        if (!values.ContainsKey("{{club-name}}")) values["{{club-name}}"] = ClubName ?? "";
        // Fill in default values for the remaining standard tokens.
        if (!values.ContainsKey("{{player-name}}")) values["{{player-name}}"] = "friend";
        if (!values.ContainsKey("{{bay-name}}")) values["{{bay-name}}"] = "Bay";
        if (!values.ContainsKey("{{duration}}")) values["{{duration}}"] = "60";
        if (!values.ContainsKey("{{start-time}}")) values["{{start-time}}"] = "";
        // Replacements run in dictionary order, so a substituted value that contains a later key's
        // token is replaced as well.
        foreach (var (key, val) in values)
        {
            tpl = tpl.Replace(key, val ?? "");
        }
        return tpl;
    }
}
