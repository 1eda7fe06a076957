using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenraTor.RaceController.ViewModels.Dialogs;

namespace FenraTor.RaceController.Views.Dialogs;

/// <summary>
/// Interaction logic for IsuCodesDialogView.xaml
/// </summary>
public partial class IsuCodesDialogView : UserControl
{
    public IsuCodesDialogView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Does not chain to the parameterless constructor, so it calls InitializeComponent itself.
    /// </summary>
    public IsuCodesDialogView(IsuCodesDialogViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
    }

    /// <summary>
    /// Handles the KeyDown event of the IsuCodesDialogView control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data.</param>
    private void IsuCodesDialogView_OnKeyDown(object sender, KeyEventArgs e)
    {
        // Escape cancels through the view model. If the DataContext is not an
        // IsuCodesDialogViewModel, the key does nothing.
        if (e.Key == Key.Escape)
        {
            (this.DataContext as IsuCodesDialogViewModel)?.Cancel();
        }
    }
}
