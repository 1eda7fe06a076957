/*
 * Dialog view for importing age categories; the view-model constructor sets DataContext, while the
 * parameterless one leaves it unset.
 */
namespace FenraTor.ImportExport.Views
{
    using System.Windows.Controls;
    using ViewModels;

    public partial class ImportAgeCategoryView : UserControl
    {
        public ImportAgeCategoryView()
        {
            this.InitializeComponent();
        }

        public ImportAgeCategoryView(ImportAgeCategoriesViewModel viewModel)
            : this()
        {
            this.DataContext = viewModel;
        }
    }
}
