using RuneterraVault.Core.Services;

namespace RuneterraVault.Core.Modular;

/// <summary>模块描述信息：唯一键、名称、版本、简介、状态与图标路径。</summary>
public sealed record VaultModuleDescriptor(
    string Key,
    string DisplayName,
    string EnglishName,
    string Version,
    string Tagline,
    string Description,
    VaultModuleStatus Status,
    string Glyph);

/// <summary>外壳交给模块的共享服务与回调。</summary>
public sealed class VaultShellContext
{
    public required AppSettingsStore Settings { get; init; }
    public required VaultApiClient ApiClient { get; init; }
    public required HolosAuthService AuthService { get; init; }
    public required Action<string> NotifyStatus { get; init; }
    public required Action<string, string> ShowToast { get; init; }
}

/// <summary>按注册顺序保存模块。</summary>
public sealed class VaultModuleRegistry
{
    private readonly List<IVaultModule> _modules = new();

    public IReadOnlyList<IVaultModule> Modules => _modules;

    public void Register(IVaultModule module) => _modules.Add(module);
}
