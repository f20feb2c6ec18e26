// Stand-in for the RuneterraVault server (the real one cannot be had here): version info, hash-table
// files, downloads, a plain Holos device sign-in, per-user presets and shared transcripts, kept in memory.
// Version info and folders come from configuration (appsettings.json or --Key=value on the command line).
using System.Collections.Concurrent;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
var app = builder.Build();
var config = app.Configuration;
string hashDir = Path.GetFullPath(config["HashDirectory"] ?? "data/hashes");
string downloadsDir = Path.GetFullPath(config["DownloadsDirectory"] ?? "data/downloads");
int codeSeconds = config.GetValue("DeviceCodeSeconds", 300);

var deviceCodes = new ConcurrentDictionary<string, DeviceCode>();
var tokens = new ConcurrentDictionary<string, Account>();
var presets = new ConcurrentDictionary<(string User, string Id), Preset>();
var transcripts = new ConcurrentDictionary<string, Transcript>();

Account? SignedIn(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.TryGetValue(header[7..], out var account) ? account : null;
}

IResult FileIn(string dir, string name) =>
    name == Path.GetFileName(name) && File.Exists(Path.Combine(dir, name))
        ? Results.File(Path.Combine(dir, name), "application/octet-stream", name)
        : Results.NotFound();

app.MapGet("/api/version", () => Results.Json(config.GetSection("Version").GetChildren().ToDictionary(c => c.Key, c => c.Value)));

app.MapGet("/api/hashes/manifest", () => Directory.Exists(hashDir)
    ? Results.Json(Directory.EnumerateFiles(hashDir, "hashes.*").Order().Select(f => new { name = Path.GetFileName(f), size = new FileInfo(f).Length }))
    : Results.Json(Array.Empty<object>()));
app.MapGet("/api/hashes/{name}", (string name) => FileIn(hashDir, name));
app.MapGet("/downloads/{file}", (string file) => FileIn(downloadsDir, file));

app.MapGet("/portal", () => Results.Content("<html><body><h1>RuneterraVault</h1><p>Portal stand-in.</p></body></html>", "text/html"));

app.MapPost("/api/auth/device", (HttpRequest request) =>
{
    string code = Guid.NewGuid().ToString("N");
    deviceCodes[code] = new DeviceCode(DateTime.UtcNow.AddSeconds(codeSeconds));
    return Results.Json(new
    {
        deviceCode = code,
        verificationUrl = $"{request.Scheme}://{request.Host}/portal/device?code={code}",
        interval = 1,
        expiresIn = codeSeconds,
    });
});

// The verification page approves the code for the user named in its query.
app.MapGet("/portal/device", (string code, string? user, string? displayName) =>
{
    if (!deviceCodes.TryGetValue(code, out var pending) || pending.ExpiresAt < DateTime.UtcNow)
        return Results.Content("<html><body>授权码无效或已过期</body></html>", "text/html", statusCode: 404);
    string name = string.IsNullOrWhiteSpace(user) ? "holos-user" : user;
    pending.Approved = new Account(name, string.IsNullOrWhiteSpace(displayName) ? name : displayName);
    return Results.Content($"<html><body>已授权 {name}，可以返回 RuneterraVault。</body></html>", "text/html");
});

app.MapPost("/api/auth/token", (TokenRequest body) =>
{
    if (!deviceCodes.TryGetValue(body.DeviceCode, out var pending) || pending.ExpiresAt < DateTime.UtcNow)
    {
        deviceCodes.TryRemove(body.DeviceCode, out _);
        return Results.Json(new { status = "expired" });
    }
    if (pending.Approved is not { } account) return Results.Json(new { status = "pending" });
    deviceCodes.TryRemove(body.DeviceCode, out _);
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = account;
    return Results.Json(new { status = "approved", accessToken = token, username = account.Username, displayName = account.DisplayName });
});

app.MapGet("/api/presets", (HttpRequest request) => SignedIn(request) is { } account
    ? Results.Json(presets.Where(p => p.Key.User == account.Username).Select(p => p.Value).OrderBy(p => p.Id))
    : Results.Unauthorized());

app.MapPut("/api/presets/{id}", (string id, Preset preset, HttpRequest request) =>
{
    if (SignedIn(request) is not { } account) return Results.Unauthorized();
    presets[(account.Username, id)] = preset with { Id = id };
    return Results.NoContent();
});

app.MapPut("/api/transcripts/{id}", (string id, Transcript transcript, HttpRequest request) =>
{
    if (SignedIn(request) is null) return Results.Unauthorized();
    transcripts[id] = transcript with { Id = id };
    return Results.NoContent();
});

app.MapGet("/api/transcripts", (string champion, string locale) => Results.Json(transcripts.Values
    .Where(t => t.Shared && t.Champion.Equals(champion, StringComparison.OrdinalIgnoreCase) && t.Locale.Equals(locale, StringComparison.OrdinalIgnoreCase))
    .OrderBy(t => t.Id)));

app.Run();

sealed record Account(string Username, string DisplayName);

sealed class DeviceCode(DateTime expiresAt)
{
    public DateTime ExpiresAt { get; } = expiresAt;
    public Account? Approved { get; set; }
}

sealed record TokenRequest(string DeviceCode);

sealed record Preset(string Id, string Name, JsonElement Payload);

sealed record Transcript(string Id, string Champion, string Skin, string Locale, string EventName, string WemId, string Text, string Language, string Model, bool Shared);
