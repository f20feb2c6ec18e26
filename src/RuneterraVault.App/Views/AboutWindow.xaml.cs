using System.Windows;
using RuneterraVault.App.ViewModels;

namespace RuneterraVault.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow(ShellViewModel shell)
    {
        InitializeComponent();
        DataContext = shell;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
