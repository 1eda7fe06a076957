/*
 * Code-behind for ImportSkatersView; the second constructor builds the XAML UI and sets the given
 * view model as data context.
 */
using System.Windows.Controls;
using FenraTor.ImportExport.ViewModels;

namespace FenraTor.ImportExport.Views
{
   public partial class ImportSkatersView : UserControl
   {
      public ImportSkatersView()
      {
         InitializeComponent();
      }

      public ImportSkatersView(ImportSkatersViewModel viewModel) : this()
      {
         base.DataContext = viewModel;
      }
   }
}
