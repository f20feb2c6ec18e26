using CommunityToolkit.Mvvm.ComponentModel;
using RuneterraVault.Core.Modular;

namespace RuneterraVault.App.ViewModels;

/// <summary>侧栏中的一个模块入口。</summary>
public sealed partial class ModuleNavItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public ModuleNavItem(IVaultModule module)
    {
        Module = module;
    }

    public IVaultModule Module { get; }
}
