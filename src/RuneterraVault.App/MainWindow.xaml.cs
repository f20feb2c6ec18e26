using System.Windows;

namespace RuneterraVault.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
