/*
 * Menu item holding the export actions, placed after the import menu in the file menu region by
 * its "02" sort hint.
 */
namespace FenraTor.ImportExport.Views
{
    using Prism.Regions;
    using System.Windows.Controls;
    using ViewModels;

    /// <summary>
    /// A MenuItem for export actions.
    /// </summary>
    [ViewSortHint("02")]
    public partial class ExportMenuView : MenuItem
    {
        public ExportMenuView()
        {
            this.InitializeComponent();
        }
        
        /// <summary>
        /// Used when resolved from the container, which supplies the view model.
        /// </summary>
        public ExportMenuView(ExportMenuViewModel viewModel)
            : this()
        {
            this.DataContext = viewModel;
        }
    }
}
