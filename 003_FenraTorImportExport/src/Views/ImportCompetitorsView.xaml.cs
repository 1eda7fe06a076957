using System.Windows.Controls;
using FenraTor.ImportExport.ViewModels;

namespace FenraTor.ImportExport.Views
{
   /// <summary>
   /// Shows the competitor rows read from a spreadsheet, laid out as the skater import.
   /// </summary>
   public partial class ImportCompetitorsView : UserControl
   {
      public ImportCompetitorsView()
      {
         InitializeComponent();
      }

      public ImportCompetitorsView(ImportCompetitorsViewModel viewModel) : this()
      {
         DataContext = viewModel;
      }
   }
}
