/*
 * Menu item holding the import actions, placed before the export menu in the file menu region by
 * its "01" sort hint; its only constructor takes the view model.
 */
namespace FenraTor.ImportExport.Views
{
    using Prism.Regions;
    using System.Resources;
    using System.Windows.Controls;
    using Resources.I18N;
    using ViewModels;

    /// <summary>
    /// A MenuItem for import actions.
    /// </summary>
    [ViewSortHint("01")]
    public partial class ImportMenuView : MenuItem
    {
        private readonly ResourceManager _resourceManager = new(typeof(Strings));

        /// <summary>
        /// Direct cast: throws if DataContext holds another type.
        /// </summary>
        public ImportMenuViewModel ViewModel => (ImportMenuViewModel)this.DataContext;

        public ImportMenuView(ImportMenuViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
