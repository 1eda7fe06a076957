/*
 * Binds the file reader settings view and lets the user pick a data folder with a Windows Forms
 * dialog, writing the chosen path into the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

using FenraTor.Options.ViewModels.Clocks;

namespace FenraTor.Options.Views.Clocks;

public partial class LifFileReaderView
{
    public LifFileReaderView() => InitializeComponent();

    public LifFileReaderView(LifFileReaderViewModel viewModel) : this() => DataContext = viewModel;

    /// <summary>
    /// Casts DataContext on every access, so it throws if the context holds another type.
    /// </summary>
    public LifFileReaderViewModel ViewModel => (LifFileReaderViewModel)DataContext;

    private void BrowseFolderButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dlg = new FolderBrowserDialog { ShowNewFolderButton = true };
        // Cancelling leaves DataFolder unchanged.
        if (dlg.ShowDialog() == DialogResult.OK)
            ViewModel.DataFolder = dlg.SelectedPath;
    }
}
