using System.Windows;
using RuneterraVault.App.ViewModels;

namespace RuneterraVault.App;

public partial class App : Application
{
    private ShellViewModel? _shell;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The shell is built after the merged dictionaries load, since ThemeService swaps them.
        _shell = new ShellViewModel();
        MainWindow = new MainWindow { DataContext = _shell };
        MainWindow.Show();
        _ = _shell.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _shell?.Dispose();
        base.OnExit(e);
    }
}
