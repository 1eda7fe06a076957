/*
 * Window whose closing is cancelled while its data context is a DatabaseUpdateRecoveryViewModel
 * reporting CanClose false; any other data context lets it close.
 */
using System.ComponentModel;
using System.Windows;
using FenraTor.Infrastructure.Services.Updates;

namespace FenraTor.Infrastructure.Controls.ApplicationUpdate
{
   public partial class DatabaseUpdateRequiredWindow : Window
   {
      public DatabaseUpdateRequiredWindow()
      {
         InitializeComponent();
      }

      private void OnClosing(object sender, CancelEventArgs e)
      {
         if (DataContext is DatabaseUpdateRecoveryViewModel viewModel && !viewModel.CanClose)
         {
            e.Cancel = true;
         }
      }
   }
}
