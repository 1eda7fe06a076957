/*
 * Code-behind for the transponder grid. It gives the view model a delegate that commits the grid's
 * pending edits and sets the view model as DataContext. It also passes rows the grid creates to
 * the view model for initialization and supplies the localized title that IView asks for.
 */
using System.Windows;
using System.Windows.Controls;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views
{
    /// <summary>
    /// Interaction logic for TransponderListView.xaml
    /// </summary>
    public partial class TransponderListView : IView
    {
        private readonly TransponderListViewModel? _viewModel;

        public TransponderListView()
        {
            InitializeComponent();
        }
        public TransponderListView(TransponderListViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            // The cell is committed before the row so that a value still being typed reaches the
            // item first; && returns false at the first commit that fails.
            _viewModel.TryCommitPendingEdits = // this tries to commit outstanding transponder edits before reading transponders
                () => TransponderGrid.CommitEdit(DataGridEditingUnit.Cell, true) &&
                      TransponderGrid.CommitEdit(DataGridEditingUnit.Row, true);
            DataContext = viewModel;
        }

        public string Title => WPFLocalizeExtension.Extensions.LocExtension.GetLocalizedValue<string>("FenraTor.Dialog:Strings:Transponder");

        private void TransponderGrid_OnInitializingNewItem(object sender, InitializingNewItemEventArgs e)
        {
            // The grid's new item is cast to EditableTransponder and handed to the view model to
            // fill in.
            _viewModel!.InitializeTransponder((EditableTransponder)e.NewItem);
        }
    }
}
