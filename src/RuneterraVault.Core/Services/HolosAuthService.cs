using System.Diagnostics;

namespace RuneterraVault.Core.Services;

public sealed record HolosProfile(string Username, string DisplayName);

/// <summary>Holos 设备登录：申请设备码，浏览器中确认，轮询取得令牌并存入设置。</summary>
public sealed class HolosAuthService
{
    private readonly AppSettingsStore _settings;
    private readonly VaultApiClient _api;

    public HolosAuthService(AppSettingsStore settings, VaultApiClient api)
    {
        _settings = settings;
        _api = api;
    }

    public bool IsSignedIn => !string.IsNullOrEmpty(_settings.Current.HolosAccessToken);

    public void SignOut()
    {
        _settings.Current.HolosAccessToken = "";
        _settings.Current.HolosUsername = "";
        _settings.Current.HolosDisplayName = "";
        _settings.Save();
    }

    public async Task<HolosProfile> SignInAsync(CancellationToken ct = default)
    {
        var code = await _api.RequestDeviceCodeAsync(ct).ConfigureAwait(false);
        Process.Start(new ProcessStartInfo(_api.ResolveUrl(code.VerificationUrl)) { UseShellExecute = true })?.Dispose();

        var deadline = DateTime.UtcNow.AddSeconds(code.ExpiresIn);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, code.Interval)), ct).ConfigureAwait(false);
            var token = await _api.PollDeviceTokenAsync(code.DeviceCode, ct).ConfigureAwait(false);
            switch (token.Status)
            {
                case "approved":
                    _settings.Current.HolosAccessToken = token.AccessToken ?? "";
                    _settings.Current.HolosUsername = token.Username ?? "";
                    _settings.Current.HolosDisplayName = token.DisplayName ?? "";
                    _settings.Save();
                    return new HolosProfile(_settings.Current.HolosUsername, _settings.Current.HolosDisplayName);
                case "denied":
                    throw new InvalidOperationException("Holos 授权已被拒绝");
                case "expired":
                    throw new TimeoutException("Holos 授权码已过期，请重新登录");
            }
        }
        throw new TimeoutException("Holos 授权码已过期，请重新登录");
    }
}
