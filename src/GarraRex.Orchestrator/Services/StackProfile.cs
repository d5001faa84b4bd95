using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Serilog;

namespace GarraRex.Orchestrator.Services;

/// <summary>
/// The sim stack this bay runs (launch monitor, game, optional bridge), as
/// assigned on the dashboard. Hydrated from every heartbeat response; every
/// sim-specific code path reads <see cref="Current"/>.
/// </summary>
public sealed class StackProfile
{
    public static StackProfile Current { get; private set; } = new();

    public LaunchMonitorApp LaunchMonitor { get; init; } = new();
    public StackApp Game { get; init; } = new() { Name = "GSPro", Process = "GSPro" };
    public BridgeApp? Bridge { get; init; }

    public class StackApp
    {
        public string Name { get; set; } = "";
        public string Process { get; set; } = "";
        public string Exe { get; set; } = "";
    }

    public sealed class LaunchMonitorApp : StackApp
    {
        public LaunchMonitorApp() { Name = "Uneekor"; Process = Config.UneekorLauncherProcess; }
        public List<string> StartButtons { get; set; } = new();
    }

    public sealed class BridgeApp
    {
        public string Process { get; set; } = "";
    }

    /// <summary>Reads the heartbeat's <c>stack_profile</c> block. No block keeps the
    /// current profile; a missing launch_monitor / game block keeps the current one;
    /// a missing field takes its default.</summary>
    public static void UpdateFromHeartbeat(JsonElement response)
    {
        try
        {
            if (!response.TryGetProperty("stack_profile", out var sp) || sp.ValueKind != JsonValueKind.Object) return;

            var launchMonitor = Current.LaunchMonitor;
            if (sp.TryGetProperty("launch_monitor", out var lm) && lm.ValueKind == JsonValueKind.Object)
            {
                launchMonitor = new LaunchMonitorApp();
                Read(lm, launchMonitor);
                if (lm.TryGetProperty("start_buttons", out var sb) && sb.ValueKind == JsonValueKind.Array)
                    launchMonitor.StartButtons = sb.EnumerateArray()
                        .Where(b => b.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(b.GetString()))
                        .Select(b => b.GetString()!).ToList();
            }

            var game = Current.Game;
            if (sp.TryGetProperty("game", out var g) && g.ValueKind == JsonValueKind.Object)
            {
                game = new StackProfile().Game;
                Read(g, game);
            }

            BridgeApp? bridge = null;
            if (sp.TryGetProperty("bridge", out var br) && br.ValueKind == JsonValueKind.Object
                && br.TryGetProperty("process", out var bp) && bp.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(bp.GetString()))
                bridge = new BridgeApp { Process = bp.GetString()! };

            Current = new StackProfile { LaunchMonitor = launchMonitor, Game = game, Bridge = bridge };
        }
        catch (Exception ex)
        {
            Log.Debug("StackProfile parse failed: {Msg}", ex.Message);
        }
    }

    private static void Read(JsonElement block, StackApp app)
    {
        if (block.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(n.GetString()))
            app.Name = n.GetString()!;
        if (block.TryGetProperty("process", out var p) && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString()))
            app.Process = p.GetString()!;
        if (block.TryGetProperty("exe", out var e) && e.ValueKind == JsonValueKind.String)
            app.Exe = e.GetString() ?? "";
    }
}
