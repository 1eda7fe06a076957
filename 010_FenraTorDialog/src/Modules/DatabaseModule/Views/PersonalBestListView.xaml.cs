/*
 * Binds the injected view model as DataContext and turns clicks on grid column headers into Sort
 * calls on it. Repeated clicks on one header toggle the direction, and the last header and
 * direction are kept between clicks.
 */
using Prism.Regions;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views
{
    /// <summary>
    /// Interaction logic for PersonalBestListView.xaml
    /// </summary>
    public partial class PersonalBestListView : UserControl
    {
        private readonly PersonalBestListViewModel? _viewModel;
        private GridViewColumnHeader? _lastHeaderClicked;
        private System.ComponentModel.ListSortDirection _lastDirection = System.ComponentModel.ListSortDirection.Ascending;
        /// <summary>
        /// With this constructor _viewModel stays null, so header clicks change only the remembered
        /// state.
        /// </summary>
        public PersonalBestListView()
        {
            InitializeComponent();
        }
        public PersonalBestListView(PersonalBestListViewModel viewModel) : this()
        {
            _viewModel = viewModel;
            DataContext = viewModel;
        }
        private void ColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            // Padding headers fill the space right of the last column and carry no column, so they
            // are ignored.
            if (e.OriginalSource is GridViewColumnHeader headerClicked &&
                headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                // A different header starts ascending; the same header flips, so clicking Time,
                // Time, Name gives ascending, descending, ascending.
                System.ComponentModel.ListSortDirection direction = headerClicked != _lastHeaderClicked
                    ? System.ComponentModel.ListSortDirection.Ascending
                    : (_lastDirection == System.ComponentModel.ListSortDirection.Ascending
                        ? System.ComponentModel.ListSortDirection.Descending
                        : System.ComponentModel.ListSortDirection.Ascending);

                // The sort key is the path of the column's display binding, or else the header
                // text when the header is a string.
                string? headerString = (headerClicked.Column.DisplayMemberBinding as System.Windows.Data.Binding)?.Path.Path
                                       ?? headerClicked.Column.Header as string;

                _viewModel?.Sort(headerString!, direction);

                // Stored after sorting so the next click can tell whether the same header was hit
                // again.
                _lastHeaderClicked = headerClicked;
                _lastDirection = direction;
            }
        }
    }
}
