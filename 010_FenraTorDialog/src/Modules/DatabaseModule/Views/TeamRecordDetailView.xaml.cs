/*
 * Code-behind for the team record detail view. DataContext is set to the injected view model
 * before InitializeComponent, so the XAML content inherits it from the start.
 */
using System.Windows.Controls;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views
{
    /// <summary>
    /// Interaction logic for TeamRecordDetailView.xaml
    /// </summary>
    public partial class TeamRecordDetailView
    {
        private readonly TeamRecordDetailViewModel _viewModel;
        public TeamRecordDetailView(TeamRecordDetailViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = _viewModel;
            InitializeComponent();
        }
    }
}
