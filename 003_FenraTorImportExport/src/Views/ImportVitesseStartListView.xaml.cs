/*
 * Code-behind for ImportVitesseStartListView: it sets the given view model as data context and
 * lets the user pick a JSON file, whose path it passes to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FenraTor.ImportExport.ViewModels;

namespace FenraTor.ImportExport.Views
{
   public partial class ImportVitesseStartListView : UserControl
   {
      public ImportVitesseStartListView(ImportVitesseStartListViewModel viewModel)
      {
         InitializeComponent();
         DataContext = viewModel;
      }

      private ImportVitesseStartListViewModel ViewModel
         => DataContext as ImportVitesseStartListViewModel;

      private void SelectFileButton_OnClick(object sender, RoutedEventArgs e)
      {
         OpenFileDialog openFileDialog = new OpenFileDialog
         {
            DefaultExt = ".json",
            Filter = "JSON Files (*.json)|*.json"
         };

         bool? result = openFileDialog.ShowDialog();

         // If the dialog is cancelled, or the data context is not this view model type,
         // ImportFilePath is left unchanged.
         if (result == true && ViewModel != null)
         {
            ViewModel.ImportFilePath = openFileDialog.FileName;
         }
      }
   }
}
