/*
 * A World Cup menu item whose injected view model becomes its data context once the XAML has
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenraTor.Dialog.Modules.WorldCupModule;

/// <summary>
/// Interaction logic for WorldCupMenuView.xaml
/// </summary>
public partial class WorldCupMenuView : MenuItem
{
    public WorldCupMenuView(WorldCupMenuViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
    }
}
