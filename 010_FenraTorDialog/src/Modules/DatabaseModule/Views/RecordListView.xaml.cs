/*
 * Code-behind for the record list. It sets the injected view model as DataContext and hosts a
 * detail area by registering DetailControl as the Prism region RecordDetailRegion on the injected
 * region manager. Clicks on column headers become Sort calls on the view model.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Prism.Regions;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using System.Windows;
using System.Windows.Data;

namespace FenraTor.Dialog.Modules.DatabaseModule.Views
{
    /// <summary>
    /// Interaction logic for RecordListView.xaml
    /// </summary>
    public partial class RecordListView 
    {
        private readonly RecordListViewModel _viewModel;
        private readonly IRegionManager _manager;
        private GridViewColumnHeader? _lastHeaderClicked;
        private System.ComponentModel.ListSortDirection _lastDirection = System.ComponentModel.ListSortDirection.Ascending;
        public RecordListView(RecordListViewModel viewModel, IRegionManager manager)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _manager = manager;

            DataContext = _viewModel;

            // Region names are unique within a region manager. A region already registered under
            // this name is removed first so that registering DetailControl again does not clash
            // with it.
            if (manager.Regions.ContainsRegionWithName("RecordDetailRegion"))
            {
                manager.Regions.Remove("RecordDetailRegion");
            }

            // Attaching the injected manager and then the name makes content navigated to
            // RecordDetailRegion appear inside DetailControl.
            RegionManager.SetRegionManager(DetailControl, manager);
            RegionManager.SetRegionName(DetailControl, "RecordDetailRegion");
            
        }
        
        /// <summary>
        /// Clicking a new header sorts ascending and clicking the same one again flips the
        /// direction; padding headers, which have no column, do nothing.
        /// </summary>
        private void ColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is GridViewColumnHeader headerClicked &&
                headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                System.ComponentModel.ListSortDirection direction = headerClicked != _lastHeaderClicked
                    ? System.ComponentModel.ListSortDirection.Ascending
                    : (_lastDirection == System.ComponentModel.ListSortDirection.Ascending
                        ? System.ComponentModel.ListSortDirection.Descending
                        : System.ComponentModel.ListSortDirection.Ascending);

                // The key is the display binding path when the column has one, otherwise the
                // header text.
                string? headerString = (headerClicked.Column.DisplayMemberBinding as Binding)?.Path.Path
                                       ?? headerClicked.Column.Header as string;

                _viewModel.Sort(headerString!, direction);

                _lastHeaderClicked = headerClicked;
                _lastDirection = direction;
            }
        }
    }
}
