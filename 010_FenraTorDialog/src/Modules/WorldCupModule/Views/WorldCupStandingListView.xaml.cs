/*
 * Code-behind for the World Cup standings list. It loads its XAML and, when given a
 * WorldCupStandingListViewModel, sets it as the data context for bindings.
 */
using System.Windows.Controls;
using FenraTor.Dialog.Modules.WorldCupModule.ViewModels;

namespace FenraTor.Dialog.Modules.WorldCupModule.Views
{
    /// <summary>
    /// Interaction logic for WorldCupStandingListView.xaml
    /// </summary>
    public partial class WorldCupStandingListView : UserControl
    {
        public WorldCupStandingListView()
        {
            this.InitializeComponent();
        }

        public WorldCupStandingListView(WorldCupStandingListViewModel viewModel) : this() =>
            DataContext = viewModel;
    }
}
