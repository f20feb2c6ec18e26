/*
 * Module lifecycle states and the module contract: a descriptor, view creation from a shell
 * context, an activation hook, and disposal.
 */
namespace RuneterraVault.Core.Modular;

/// <summary>模块生命周期状态。</summary>
public enum VaultModuleStatus
{
    Active,
    Preview,
    Planned
}

/// <summary>模块接口：提供描述信息、创建视图并接收激活回调。</summary>
public interface IVaultModule : IDisposable
{
    VaultModuleDescriptor Descriptor { get; }
    object CreateView(VaultShellContext context);
    void OnActivated();
}
