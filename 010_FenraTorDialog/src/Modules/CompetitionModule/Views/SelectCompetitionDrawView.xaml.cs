using System.ComponentModel;
using System.Windows.Controls;
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

namespace FenraTor.Dialog.Modules.CompetitionModule.Views;

/// <summary>
/// Picks a competition and shows its start list with the draw view that fits its distance.
/// </summary>
public partial class SelectCompetitionDrawView : UserControl
{
    private readonly SelectCompetitionDrawViewModel _viewModel;

    public SelectCompetitionDrawView(SelectCompetitionDrawViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelChanged;
        // Runs after the view model's own handler: a declined switch moves the list back.
        viewModel.Competitions.CurrentChanged += (_, _) =>
        {
            if (viewModel.SelectedCompetition != null && !Equals(viewModel.Competitions.CurrentItem, viewModel.SelectedCompetition))
                Dispatcher.BeginInvoke(() => viewModel.Competitions.MoveCurrentTo(viewModel.SelectedCompetition));
        };
        // The list starts on the event's selected competition.
        viewModel.SelectedCompetition = (DAL.Entities.Competition)viewModel.Competitions.CurrentItem;
        ShowDraw();
    }

    private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectCompetitionDrawViewModel.SelectedCompetition)) ShowDraw();
    }

    private void ShowDraw()
    {
        var competition = _viewModel.SelectedCompetition;
        DrawContent.Content = competition == null ? null : _viewModel.CreateDrawViewModel(competition);
    }
}
