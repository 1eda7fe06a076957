/*
 * Menu item whose bindings resolve against the PrintingMenuViewModel injected through its
 * constructor.
 */
using System.Windows.Controls;
namespace FenraTor.Printing
{
   /// <summary>
   /// Interaction logic for PrintingMenuView.xaml
   /// </summary>
   public partial class PrintingMenuView : MenuItem
   {
      public PrintingMenuView(PrintingMenuViewModel viewModel)
      {
         InitializeComponent();
         DataContext = viewModel;
      }
   }
}
