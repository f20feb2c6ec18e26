/*
 * Binds the workbench view model and sends each model preview to the WAD viewport while tab index
 * 2 is active, otherwise to the catalog viewport.
 */
using System.Windows.Controls;
using RuneterraVault.Modules.Lol.ViewModels;

namespace RuneterraVault.Modules.Lol.Views;

public partial class LolWorkbenchView : UserControl
{
    public LolWorkbenchView(LolWorkbenchViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.PreviewModelUpdated += (model, texture) =>
        {
            if (viewModel.ActiveTabIndex == 2)
            {
                WadModelViewport.SetModel(model, texture);
                return;
            }

            CatalogModelViewport.SetModel(model, texture);
        };
    }
}
