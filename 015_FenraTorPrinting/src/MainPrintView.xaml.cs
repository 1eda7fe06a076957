/*
 * Shows the view model's document in a document viewer as XPS and prints it. When the view model
 * reports a change to Document, the handler converts the new document to XPS under a wait cursor,
 * closing the previous XPS package first. A null document leaves the current display as it is. The
 * print handler brings the owning window forward, shows a print dialog and sends the viewer's
 * paginator to the chosen printer. Dispose unsubscribes from the view model and closes the XPS
 * package.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Xps.Packaging;
using GemBox.Document;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Printing
{
    public partial class MainPrintView : UserControl, IView<MainPrintViewModel>, System.IDisposable
    {
        /// <summary>
        /// XPS package behind DocViewer's content; it stays open while shown and is closed before
        /// being replaced and in Dispose.
        /// </summary>
        private XpsDocument xpsDocument;

        public MainPrintView(MainPrintViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.PropertyChanged += ViewModelOnPropertyChanged;
        }

        public string Title => "TODO: Modify title";

        public MainPrintViewModel ViewModel
        {
            get => (MainPrintViewModel)DataContext;
            set => DataContext = value;
        }

        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewModel.Document))
            {
                using (new WaitCursor())
                {
                    // Returning early keeps the previous XPS document on screen.
                    if (ViewModel.Document is null)
                    {
                        return;
                    }

                    // The viewer is detached before the old package is closed, so it never shows
                    // pages from a closed package.
                    DocViewer.Document = null;
                    xpsDocument?.Close();
                    xpsDocument = ViewModel.Document.ConvertToXpsDocument(new XpsSaveOptions());
                    DocViewer.Document = xpsDocument.GetFixedDocumentSequence();
                }
            }
        }
        public void Dispose()
        {
            // Unsubscribe from events
            ViewModel.PropertyChanged -= ViewModelOnPropertyChanged;

            // Clean up document references
            DocViewer.Document = null;

            xpsDocument?.Close();
            xpsDocument = null;

            // Clean up view model reference
            DataContext = null;
        }

        private void UserControl_Initialized(object sender, System.EventArgs e)
        {
            DocViewer.FitToHeight();
        }

        private void PrintWithOwner_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var win = Window.GetWindow(this);
            win?.Activate();
            // Binds the viewer's current document, or exits when none is loaded.
            if (DocViewer?.Document is not { } document)
            {
                return;
            }

            var dlg = new PrintDialog
            {
                PageRangeSelection = PageRangeSelection.AllPages,
                UserPageRangeEnabled = true,
            };
            // ShowDialog returns a nullable bool, so a null or false result is treated as a cancel
            // and nothing prints.
            if (dlg.ShowDialog() is true)
            {
                dlg.PrintDocument(document.DocumentPaginator, "FenraTor Print");
            }
            // Brings the owning window back to the front once the dialog has closed.
            win?.Activate();
        }

        private void PrintWithOwner_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enables the command only while the viewer holds a document.
            e.CanExecute = DocViewer?.Document is not null;
        }

        private class WaitCursor : System.IDisposable
        {
            private readonly Cursor _previousCursor;

            public WaitCursor()
            {
                // The previous override is saved and restored, so nested wait cursors put back the
                // outer cursor rather than clearing it.
                _previousCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
            }

            public void Dispose()
            {
                Mouse.OverrideCursor = _previousCursor;
            }
        }
    }
}
