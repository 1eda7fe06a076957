/*
 * Hosts the import view and, when its ImportScgViewModel raises OnSyncronizeData, runs the view
 * model's SyncronizeData through a progress dialog, reporting any error in a message box. The
 * handler is attached on load and detached on unload.
 */
using System;
using FenraTor.ImportExport.ViewModels;
using System.Windows;
using System.Windows.Controls;
using FenraTor.Infrastructure.Controls.ProgressDialog;

namespace FenraTor.ImportExport.Views
{
    /// <summary>
    /// Interaction logic for ImportScgView.xaml
    /// </summary>
    public partial class ImportScgView : UserControl
    {
        public ImportScgView()
        {
            InitializeComponent();
        }

        public ImportScgView(ImportScgViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ImportScgViewModel viewModel)
            {
                // Removing before adding keeps repeated Loaded events from stacking duplicate
                // handlers, which would open one dialog per subscription.
                viewModel.OnSyncronizeData -= ViewModelOnOnSyncronizeData;
                viewModel.OnSyncronizeData += ViewModelOnOnSyncronizeData;
            }
            Unloaded -= OnViewUnloaded;
            Unloaded += OnViewUnloaded;
        }

        private void OnViewUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here stops the view model's event from keeping a reference to this view.
            if (DataContext is ImportScgViewModel viewModel) viewModel.OnSyncronizeData -= ViewModelOnOnSyncronizeData;
        }

        private void ViewModelOnOnSyncronizeData(object sender, EventArgs eventArgs)
        {
            if (!(DataContext is ImportScgViewModel viewModel)) return;
            var pd = new ProgressDialog
            {
                Owner = Window.GetWindow(this),
                DialogText = "Syncronizing Old crappy data to FenraTor"
            };
            pd.RunWorkerThread(viewModel.SyncronizeData);

            // A non-null Error is shown in a message box owned by the dialog's window.
            if (pd.Error != null)
                MessageBox.Show(Window.GetWindow(this), pd.Error.Message, "Error!");

        }
    }
}
