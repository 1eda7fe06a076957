/*
 * Code-behind for the toolbar: it binds the injected view model and sorts both the File menu items
 * and the top-level menu items by their Tag values in ascending order.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using FenraTor.Toolbar.ViewModels;

namespace FenraTor.Toolbar.Views
{
    /// <summary>
    /// Interaction logic for ToolbarView.xaml
    /// </summary>
    public partial class ToolbarView : UserControl
    {
        public ToolbarView(ToolbarViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // The cast holds because ItemCollection derives from CollectionView; the sort makes
            // each item's Tag, not its declaration order, decide its position.
            var view = (CollectionView)FileMenuItem.Items;
            view.SortDescriptions.Add(new SortDescription
            {
                Direction = ListSortDirection.Ascending,
                PropertyName = "Tag"
            });

            view = (CollectionView)Menu.Items;
            view.SortDescriptions.Add(new SortDescription
            {
                Direction = ListSortDirection.Ascending,
                PropertyName = "Tag"
            });
        }
    }
}
