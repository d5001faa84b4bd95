// STAND-IN for the GarraRex / LanleVik cloud portal (the owner's dashboard server and the
// licence server), so the kiosk program can be tried without it. State lives in memory; the
// problem list is problems.json beside this file. It answers only what the kiosk reaches
// without passing the licence check:
//   - pairing: /api/devices/pair/start and /pair/status; an operator claims a code with
//     POST /stub/claim, giving the licence key their account holds, as the dashboard would.
//     The stand-in makes no key.
//   - /api/licenses/validate always refuses (403): the licence check stays in force.
//   - troubleshoot: problems, tickets, ticket screenshots (saved under screenshots/), ticket status.
// Listens on the "Urls" setting in appsettings.json (http://127.0.0.1:5080).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var root = app.Environment.ContentRootPath;
var pairings = new ConcurrentDictionary<string, Pairing>();   // by hardware id
var tickets = new ConcurrentDictionary<string, Ticket>();
int nextBay = 0, nextTicket = 0;
TimeSpan PairingLifetime = TimeSpan.FromMinutes(10), Cooldown = TimeSpan.FromMinutes(1);

static string? Str(JsonElement body, string name) =>
    body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

// ── Pairing ──────────────────────────────────────────────────────────────
app.MapPost("/api/devices/pair/start", (JsonElement body) =>
{
    var hardwareId = Str(body, "hardware_id");
    if (string.IsNullOrWhiteSpace(hardwareId)) return Results.BadRequest(new { error = "hardware_id required" });
    string code;
    do code = RandomNumberGenerator.GetInt32(10000).ToString("D4");
    while (pairings.Values.Any(p => p.Code == code && p.LicenseKey == null && DateTime.UtcNow < p.ExpiresUtc));
    pairings[hardwareId] = new Pairing(code, Str(body, "machine_name") ?? "", DateTime.UtcNow + PairingLifetime);
    app.Logger.LogInformation("Pairing code {Code} issued to {Machine}", code, Str(body, "machine_name"));
    return Results.Ok(new { code, expires_in = (int)PairingLifetime.TotalSeconds });
});

app.MapGet("/api/devices/pair/status", (string? hardware_id) =>
{
    if (hardware_id == null || !pairings.TryGetValue(hardware_id, out var p)) return Results.Ok(new { status = "none" });
    lock (p)
    {
        if (p.LicenseKey != null)
        {
            if (p.Delivered) return Results.Ok(new { status = "delivered" });
            p.Delivered = true;
            return Results.Ok(new { status = "claimed", license_key = p.LicenseKey, device_token = p.DeviceToken, bay_id = p.BayId });
        }
        return Results.Ok(new { status = DateTime.UtcNow < p.ExpiresUtc ? "pending" : "expired" });
    }
});

// What the owner's dashboard does when they type the code: bind it to a licence key they hold.
app.MapPost("/stub/claim", (JsonElement body) =>
{
    var code = Str(body, "code");
    var key = Str(body, "license_key");
    if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(key))
        return Results.BadRequest(new { error = "code and license_key required" });
    var p = pairings.Values.FirstOrDefault(x => x.Code == code && x.LicenseKey == null && DateTime.UtcNow < x.ExpiresUtc);
    if (p == null) return Results.NotFound(new { error = "no pending pairing with that code" });
    lock (p)
    {
        p.LicenseKey = key;
        p.DeviceToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        p.BayId = Str(body, "bay_id") ?? Interlocked.Increment(ref nextBay).ToString();
    }
    app.Logger.LogInformation("Code {Code} claimed for {Machine} as bay {Bay}", code, p.MachineName, p.BayId);
    return Results.Ok(new { claimed = true, bay_id = p.BayId });
});

// ── Licence: the stand-in never validates one ───────────────────────────
app.MapPost("/api/licenses/validate", () => Results.Json(
    new { status = "rejected", code = "stand_in_portal", error = "This stand-in portal does not validate licences." },
    statusCode: StatusCodes.Status403Forbidden));

// ── Troubleshoot ─────────────────────────────────────────────────────────
app.MapGet("/api/troubleshoot/problems", (string? key) =>
{
    if (string.IsNullOrEmpty(key)) return Results.Unauthorized();
    var problems = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(root, "problems.json")));
    return Results.Ok(new { problems });
});

app.MapPost("/api/troubleshoot/tickets", (string? key, JsonElement body) =>
{
    if (string.IsNullOrEmpty(key)) return Results.Unauthorized();
    var problemId = Str(body, "problem_id");
    if (string.IsNullOrWhiteSpace(problemId)) return Results.BadRequest(new { error = "problem_id required" });
    var cooldown = tickets.Values.Any(t => t.Key == key && t.ProblemId == problemId && DateTime.UtcNow - t.CreatedUtc < Cooldown);
    var id = Interlocked.Increment(ref nextTicket).ToString();
    tickets[id] = new Ticket(key, problemId, DateTime.UtcNow);
    app.Logger.LogInformation("Ticket {Id}: {Problem} (cooldown {Cooldown})", id, problemId, cooldown);
    return Results.Ok(new { ticket_id = id, cooldown });
});

app.MapPost("/api/troubleshoot/tickets/{id}/screenshot", async (string id, string? kind, HttpRequest request) =>
{
    if (!tickets.ContainsKey(id)) return Results.NotFound();
    kind = request.Headers["X-Screenshot-Kind"].FirstOrDefault() ?? kind ?? "screen";
    var dir = Path.Combine(root, "screenshots");
    Directory.CreateDirectory(dir);
    var path = Path.Combine(dir, $"ticket{id}-{Path.GetFileName(kind)}-{DateTime.UtcNow:HHmmssfff}.png");
    await using (var file = File.Create(path)) await request.Body.CopyToAsync(file);
    return Results.Ok(new { saved = Path.GetFileName(path) });
});

app.MapGet("/api/troubleshoot/tickets/{id}/status", (string id) =>
    tickets.ContainsKey(id) ? Results.Ok(new { status = "escalated", summary = "Sent to the venue's staff." }) : Results.NotFound());

app.Run();

class Pairing(string code, string machineName, DateTime expiresUtc)
{
    public string Code { get; } = code;
    public string MachineName { get; } = machineName;
    public DateTime ExpiresUtc { get; } = expiresUtc;
    public string? LicenseKey { get; set; }
    public string? DeviceToken { get; set; }
    public string? BayId { get; set; }
    public bool Delivered { get; set; }
}

// Nothing works a ticket here (the bay's fixes run behind the licence check), so each goes to the venue's staff: escalated.
record Ticket(string Key, string ProblemId, DateTime CreatedUtc);
