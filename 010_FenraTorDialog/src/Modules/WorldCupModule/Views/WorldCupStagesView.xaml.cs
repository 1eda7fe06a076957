/*
 * Code-behind for the World Cup stages view. It loads its XAML and, when given a
 * WorldCupStagesViewModel, uses it as the binding data context.
 */
using System.Windows.Controls;
using FenraTor.Dialog.Modules.WorldCupModule.ViewModels;

namespace FenraTor.Dialog.Modules.WorldCupModule.Views
{
    /// <summary>
    /// Interaction logic for WorldCupStagesView.xaml
    /// </summary>
    public partial class WorldCupStagesView : UserControl
    {
        public WorldCupStagesView()
        {
            this.InitializeComponent();
        }

        public WorldCupStagesView(WorldCupStagesViewModel viewModel) : this() =>
            DataContext = viewModel;
    }
}
