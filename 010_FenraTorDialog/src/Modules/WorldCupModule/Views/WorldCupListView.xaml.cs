/*
 * Code-behind for the World Cup list, in which a double-click runs the view model's edit command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using FenraTor.Dialog.Modules.WorldCupModule.ViewModels;

namespace FenraTor.Dialog.Modules.WorldCupModule.Views
{
    /// <summary>
    /// Description for WorldCupListView.
    /// </summary>
    public partial class WorldCupListView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the WorldCupListView class.
        /// </summary>
        public WorldCupListView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the XAML is loaded before DataContext is
        /// assigned.
        /// </summary>
        public WorldCupListView(WorldCupListViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }

        private void Control_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Nothing runs if DataContext is not a WorldCupListViewModel or if the edit command is
            // null. Otherwise the command executes with a null parameter.
            if (DataContext is WorldCupListViewModel viewModel)
            {
                viewModel.EditWorldCupCommand?.Execute(null);
            }
        }
    }
}
