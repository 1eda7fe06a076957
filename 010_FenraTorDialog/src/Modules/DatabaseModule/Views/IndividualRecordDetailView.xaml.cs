/*
 * Hosts the individual record detail view model as its own data context.
 */
using System.Windows.Controls;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views
{
    /// <summary>
    /// Interaction logic for IndividualRecordDetailView.xaml
    /// </summary>
    public partial class IndividualRecordDetailView : UserControl
    {
        private readonly IndividualRecordDetailViewModel _viewModel;
        public IndividualRecordDetailView(IndividualRecordDetailViewModel viewModel)
        {
            _viewModel = viewModel;
            // This is set before InitializeComponent so that bindings created from the markup
            // already see the view model.
            DataContext = _viewModel;
            InitializeComponent();
        }
    }
}
