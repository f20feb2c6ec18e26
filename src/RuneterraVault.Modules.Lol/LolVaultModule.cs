/*
 * Registers the LoL workbench with the shell. The view model is created on the first view request
 * and then reused for every later view. Activation starts a first load only while nothing is
 * loaded and no operation is running.
 */
using System.Windows;
using RuneterraVault.Core.Modular;
using RuneterraVault.Modules.Lol.ViewModels;
using RuneterraVault.Modules.Lol.Views;

namespace RuneterraVault.Modules.Lol;

public sealed class LolVaultModule : IVaultModule
{
    private LolWorkbenchViewModel? _vm;

    public VaultModuleDescriptor Descriptor { get; } = new(
        Key: "lol-extractor",
        DisplayName: "英雄联盟数据提取",
        EnglishName: "LoL Data Extractor",
        Version: "1.0.0",
        Tagline: "资源解包与语音转写",
        Description: "读取 Game\\DATA 归档，支持英雄目录、贴图 PNG 还原、3D 骨骼模型 GLB/OBJ 导出、Wwise 事件语音映射与 faster-whisper 智能转写。",
        Status: VaultModuleStatus.Active,
        Glyph: "M12,2L2,7L12,12L22,7L12,2M2,17L12,22L22,17M2,12L12,17L22,12");

    public object CreateView(VaultShellContext context)
    {
        // Later CreateView calls reuse this instance, so loaded champions, selections and
        // transcripts survive switching modules.
        _vm ??= new LolWorkbenchViewModel(context);
        return new LolWorkbenchView(_vm);
    }

    public void OnActivated()
    {
        // OnActivated does nothing before the first CreateView, because _vm is still null then.
        if (_vm is not null && _vm.Champions.Count == 0 && !_vm.IsBusy)
        {
            _vm.InitializeAsync();
        }
    }

    public void Dispose() => _vm?.Dispose();
}
