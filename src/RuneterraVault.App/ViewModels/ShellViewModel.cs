/*
 * Acts as the main window's view model. It builds the settings store, API client and Holos auth
 * service, applies the saved theme, and registers modules as navigation items, activating the
 * first one. Modules receive a shared shell context whose callbacks update the status bar and
 * toast on the UI thread. Commands cover module and hub navigation, theme toggling, update checks,
 * sign-in, and opening external links. InitializeAsync must be awaited separately to run the
 * startup version check. Dispose releases every registered module and then the API client.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RuneterraVault.App.Services;
using RuneterraVault.App.Views;
using RuneterraVault.Core.Modular;
using RuneterraVault.Core.Services;
using RuneterraVault.Modules.Lol;

namespace RuneterraVault.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, IDisposable
{
    private readonly AppSettingsStore _settings;
    private readonly VaultApiClient _api;
    private readonly HolosAuthService _auth;
    private readonly VaultModuleRegistry _registry = new();
    private readonly VaultShellContext _shellContext;
    private readonly Dictionary<string, object> _viewCache = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<ModuleNavItem> Modules { get; } = new();

    [ObservableProperty]
    private IVaultModule? _activeModule;

    [ObservableProperty]
    private object? _activeView;

    [ObservableProperty]
    private bool _isHubSelected;

    [ObservableProperty]
    private bool _isDarkTheme;

    [ObservableProperty]
    private string _statusText = "就绪";

    [ObservableProperty]
    private string _versionBadge = "v1.0.0";

    [ObservableProperty]
    private string _updateBannerText = "";

    [ObservableProperty]
    private string _updateDownloadUrl = "";

    [ObservableProperty]
    private bool _hasUpdateAvailable;

    [ObservableProperty]
    private string _maintenanceBanner = "";

    [ObservableProperty]
    private bool _isSignedIn;

    [ObservableProperty]
    private string _accountLabel = "登录 Holos";

    [ObservableProperty]
    private bool _isToastVisible;

    [ObservableProperty]
    private string _toastTitle = "";

    [ObservableProperty]
    private string _toastDetail = "";

    /// <summary>
    /// Belongs to the toast currently shown; each new toast cancels it so that only the newest
    /// toast's timer hides the popup.
    /// </summary>
    private CancellationTokenSource? _toastCts;

    public ShellViewModel()
    {
        _settings = new AppSettingsStore();
        _api = new VaultApiClient(_settings);
        _auth = new HolosAuthService(_settings, _api);

        ThemeService.Apply(_settings.Current.Theme);
        // Any saved value other than "Light" counts as dark, matching the rule ThemeService.Apply
        // uses.
        IsDarkTheme = !string.Equals(_settings.Current.Theme, "Light", StringComparison.OrdinalIgnoreCase);
        SyncAuthState();

        // Modules may call these callbacks from background threads, so they marshal through
        // Dispatcher.Invoke, which blocks the caller until the UI thread has run them.
        _shellContext = new VaultShellContext
        {
            Settings = _settings,
            ApiClient = _api,
            AuthService = _auth,
            NotifyStatus = s => Application.Current.Dispatcher.Invoke(() => StatusText = s),
            ShowToast = (title, msg) => Application.Current.Dispatcher.Invoke(() => ShowToastMessage(title, msg))
        };

        _registry.Register(new LolVaultModule());
        foreach (var module in _registry.Modules)
            Modules.Add(new ModuleNavItem(module));

        // With no registered modules, nothing is active and ActiveView stays null.
        if (Modules.Count > 0)
            ActivateModule(Modules[0]);
    }

    /// <summary>
    /// Shows the theme the toggle will switch to, not the current one.
    /// </summary>
    public string CurrentThemeIconLabel => IsDarkTheme ? "浅色" : "深色";

    public async Task InitializeAsync()
    {
        await CheckVersionAsync(silent: true);
    }

    [RelayCommand]
    private void ActivateModule(ModuleNavItem item)
    {
        if (item == null) return;
        IsHubSelected = false;

        // ReferenceEquals ensures exactly the clicked item is marked selected.
        foreach (var nav in Modules)
            nav.IsSelected = ReferenceEquals(nav, item);

        var module = item.Module;
        ActiveModule = module;

        // Views are created once per descriptor Key (case-insensitive) and reused, so switching
        // back keeps a module's view state instead of rebuilding it.
        if (!_viewCache.TryGetValue(module.Descriptor.Key, out var view))
        {
            view = module.CreateView(_shellContext);
            _viewCache[module.Descriptor.Key] = view;
        }

        ActiveView = view;
        // Runs on every activation, including when a cached view is reused.
        module.OnActivated();
    }

    [RelayCommand]
    private void OpenModuleHub()
    {
        foreach (var nav in Modules)
            nav.IsSelected = false;

        IsHubSelected = true;
        ActiveModule = null;
        // Cached views stay in _viewCache, so returning to a module restores its earlier view.
        ActiveView = null;
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // The new choice is persisted before it is applied. CurrentThemeIconLabel is a computed
        // property, so its change notification is raised by hand afterwards.
        IsDarkTheme = !IsDarkTheme;
        var name = IsDarkTheme ? "Dark" : "Light";
        _settings.Current.Theme = name;
        _settings.Save();
        ThemeService.Apply(name);
        OnPropertyChanged(nameof(CurrentThemeIconLabel));
    }

    [RelayCommand]
    private async Task CheckVersionAsync(bool silent = false)
    {
        var info = await _api.CheckVersionAsync();
        // A null result means the server could not be reached; silent suppresses only the toast,
        // not the early return.
        if (info == null)
        {
            if (!silent) ShowToastMessage("版本检查", "暂无法连接服务端，本地功能可正常使用。");
            return;
        }

        // Set before the version comparison, so a null maintenance message clears any earlier
        // banner.
        MaintenanceBanner = info.Maintenance ?? "";

        // The comparison uses a fixed "1.0.0", the same value as the default VersionBadge.
        if (VaultApiClient.IsNewerVersion(info.Version, "1.0.0"))
        {
            HasUpdateAvailable = true;
            UpdateBannerText = $"发现新版本 v{info.Version}：{info.Notes}";
            // The Windows link is preferred; the Portable link is used only when the Windows one
            // is blank or whitespace.
            UpdateDownloadUrl = _api.ResolveUrl(string.IsNullOrWhiteSpace(info.Windows) ? info.Portable : info.Windows);
            if (!silent)
                ShowToastMessage($"发现新版本 v{info.Version}", info.Notes);
        }
        else
        {
            HasUpdateAvailable = false;
            if (!silent)
                ShowToastMessage("已是最新版本", "当前版本 v1.0.0 为最新版。");
        }
    }

    [RelayCommand]
    private void OpenUpdateDownload()
    {
        if (string.IsNullOrWhiteSpace(UpdateDownloadUrl)) return;
        Process.Start(new ProcessStartInfo(UpdateDownloadUrl) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenPortalWebsite()
    {
        // Trailing slashes are trimmed so a base URL ending in "/" does not produce a double slash
        // before "portal".
        Process.Start(new ProcessStartInfo(_settings.Current.ServerBaseUrl.TrimEnd('/') + "/portal")
        {
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private async Task ToggleHolosSignInAsync()
    {
        if (_auth.IsSignedIn)
        {
            _auth.SignOut();
            SyncAuthState();
            ShowToastMessage("已退出登录", "本地功能仍可正常使用");
            return;
        }

        try
        {
            // The finally block resets this text whether sign-in succeeds or throws.
            StatusText = "正在等待 Holos 授权确认...";
            var profile = await _auth.SignInAsync();
            SyncAuthState();
            ShowToastMessage("Holos 登录成功", $"欢迎，{profile.DisplayName}");
        }
        catch (Exception ex)
        {
            // On failure SyncAuthState is not called, so the account label keeps its previous
            // value.
            ShowToastMessage("Holos 登录未完成", ex.Message);
        }
        finally
        {
            StatusText = "就绪";
        }
    }

    [RelayCommand]
    private void ShowAbout()
    {
        var dialog = new AboutWindow(this)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
    }

    private void SyncAuthState()
    {
        IsSignedIn = _auth.IsSignedIn;
        // Prefers the saved display name, falls back to the username, and shows the sign-in prompt
        // when signed out.
        AccountLabel = IsSignedIn
            ? string.IsNullOrWhiteSpace(_settings.Current.HolosDisplayName)
                ? _settings.Current.HolosUsername
                : _settings.Current.HolosDisplayName
            : "登录 Holos";
    }

    /// <summary>
    /// Runs fire-and-forget. If toast A is shown at 0 s and toast B at 2 s, A's delay is cancelled
    /// and B hides at 6 s.
    /// </summary>
    private async void ShowToastMessage(string title, string detail)
    {
        _toastCts?.Cancel();
        _toastCts = new CancellationTokenSource();
        var token = _toastCts.Token;

        ToastTitle = title;
        ToastDetail = detail ?? "";
        IsToastVisible = true;

        try
        {
            // Cancellation by a newer toast lands in the empty catch and leaves the popup visible
            // for that newer toast.
            await Task.Delay(4000, token);
            IsToastVisible = false;
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Modules are disposed before the API client they were given through the shell context.
        foreach (var module in _registry.Modules)
            module.Dispose();

        _api.Dispose();
    }
}
