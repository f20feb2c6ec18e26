using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RuneterraVault.Core.Services;

public sealed record VaultVersionInfo(string? Version, string? Notes, string? Maintenance, string? Windows, string? Portable);

public sealed record HashManifestEntry(string Name, long Size);

public sealed record RemotePresetRecord(string Id, string Name, JsonElement Payload);

public sealed record RemoteTranscriptRecord
{
    public string Id { get; init; } = "";
    public string Champion { get; init; } = "";
    public string Skin { get; init; } = "";
    public string Locale { get; init; } = "";
    public string EventName { get; init; } = "";
    public string WemId { get; init; } = "";
    public string Text { get; init; } = "";
    public string Language { get; init; } = "";
    public string Model { get; init; } = "";
    public bool Shared { get; init; }
}

/// <summary>设备登录：服务端发放的设备码与验证页地址。</summary>
public sealed record HolosDeviceCode(string DeviceCode, string VerificationUrl, int Interval, int ExpiresIn);

/// <summary>轮询结果：pending / approved / denied / expired。</summary>
public sealed record HolosTokenResponse(string Status, string? AccessToken, string? Username, string? DisplayName);

/// <summary>RuneterraVault 服务端客户端（地址取自设置，登录后带 Bearer 令牌）。</summary>
public sealed class VaultApiClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly AppSettingsStore _settings;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public VaultApiClient(AppSettingsStore settings)
    {
        _settings = settings;
    }

    /// <summary>服务端不可达时返回 null。</summary>
    public Task<VaultVersionInfo?> CheckVersionAsync(CancellationToken ct = default)
        => GetJsonAsync<VaultVersionInfo>("/api/version", ct);

    public static bool IsNewerVersion(string? candidate, string current)
        => Version.TryParse(candidate?.Trim().TrimStart('v', 'V'), out var c)
           && Version.TryParse(current.Trim().TrimStart('v', 'V'), out var cur)
           && c > cur;

    /// <summary>相对路径解析到 ServerBaseUrl 之下，http(s) 绝对地址原样返回。</summary>
    public string ResolveUrl(string? pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl)) return "";
        if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var abs) && (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps))
            return pathOrUrl;
        return _settings.Current.ServerBaseUrl.TrimEnd('/') + "/" + pathOrUrl.TrimStart('/');
    }

    public async Task<IReadOnlyList<HashManifestEntry>> GetHashManifestAsync(CancellationToken ct = default)
        => await GetJsonAsync<List<HashManifestEntry>>("/api/hashes/manifest", ct).ConfigureAwait(false) ?? [];

    public async Task DownloadHashFileAsync(string fileName, string destinationPath, CancellationToken cancellationToken = default)
    {
        using var resp = await _http.SendAsync(Request(HttpMethod.Get, "/api/hashes/" + Uri.EscapeDataString(fileName)),
            HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var tmp = destinationPath + ".part";
        await using (var dst = File.Create(tmp))
        {
            await resp.Content.CopyToAsync(dst, cancellationToken).ConfigureAwait(false);
        }
        File.Move(tmp, destinationPath, overwrite: true);
    }

    public Task<bool> PutPresetAsync(string id, string name, object payload, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, "/api/presets/" + Uri.EscapeDataString(id), new { id, name, payload }, ct);

    public async Task<IReadOnlyList<RemotePresetRecord>> ListPresetsAsync(CancellationToken ct = default)
        => await GetJsonAsync<List<RemotePresetRecord>>("/api/presets", ct).ConfigureAwait(false) ?? [];

    public Task<bool> PutTranscriptAsync(RemoteTranscriptRecord record, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, "/api/transcripts/" + Uri.EscapeDataString(record.Id), record, ct);

    public async Task<IReadOnlyList<RemoteTranscriptRecord>> SearchPublicTranscriptsAsync(string champion, string locale, CancellationToken ct = default)
        => await GetJsonAsync<List<RemoteTranscriptRecord>>(
            $"/api/transcripts?champion={Uri.EscapeDataString(champion)}&locale={Uri.EscapeDataString(locale)}", ct).ConfigureAwait(false) ?? [];

    public async Task<HolosDeviceCode> RequestDeviceCodeAsync(CancellationToken ct = default)
    {
        using var resp = await _http.SendAsync(Request(HttpMethod.Post, "/api/auth/device"), ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<HolosDeviceCode>(Json, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("服务端未返回设备码");
    }

    public async Task<HolosTokenResponse> PollDeviceTokenAsync(string deviceCode, CancellationToken ct = default)
    {
        using var resp = await _http.SendAsync(Request(HttpMethod.Post, "/api/auth/token", new { deviceCode }), ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<HolosTokenResponse>(Json, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("服务端未返回令牌状态");
    }

    private HttpRequestMessage Request(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, ResolveUrl(path));
        if (!string.IsNullOrEmpty(_settings.Current.HolosAccessToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.Current.HolosAccessToken);
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType(), options: Json);
        return req;
    }

    /// <summary>失败（不可达、非 2xx、无效 JSON）时返回 default。</summary>
    private async Task<T?> GetJsonAsync<T>(string path, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.SendAsync(Request(HttpMethod.Get, path), ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false) : default;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return default;
        }
    }

    private async Task<bool> SendAsync(HttpMethod method, string path, object body, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.SendAsync(Request(method, path, body), ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return false;
        }
    }

    public void Dispose() => _http.Dispose();
}
