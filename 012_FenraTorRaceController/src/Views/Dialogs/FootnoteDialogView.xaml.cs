/*
 * Loads the footnote dialog's XAML layout and, when one is supplied, binds it to a
 * FootnoteDialogViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using Prism.Commands;
using FenraTor.RaceController.ViewModels.Dialogs;

namespace FenraTor.RaceController.Views.Dialogs;

/// <summary>
/// Interaction logic for FootnoteDialogView.xaml
/// </summary>
public partial class FootnoteDialogView : UserControl
{
    /// <summary>
    /// Leaves DataContext unset, so the view inherits its data context from the parent element.
    /// </summary>
    public FootnoteDialogView()
    {
        this.InitializeComponent();
    }

    public FootnoteDialogView(FootnoteDialogViewModel viewModel)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
    }
}
