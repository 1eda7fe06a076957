using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.RaceController.ViewModels;
using FenraTor.RaceController.Views.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace FenraTor.RaceController.Views;

/// <summary>
/// Interaction logic for TitleView.xaml
/// </summary>
public partial class TitleView : StackPanel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TitleView"/> class.
    /// </summary>
    public TitleView(TitleViewModel viewModel, IDialogService dialogService)
    {
        InitializeComponent();
        this.DataContext = viewModel;

        // Opens the dialog registered as "OpenEventViewModel" with empty parameters; its result is
        // ignored.
        this.CompetitionHeader.OpenEventSelectionCommand = new DelegateCommand(
            () =>
            dialogService.ShowDialog("OpenEventViewModel", new DialogParameters(), null));
    }
}
