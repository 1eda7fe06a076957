/*
 * Dialog view model that lists the selected event's competitions ordered by schedule time, then
 * schedule number, and builds a draw-list view model for the chosen competition's distance type. A
 * change of the current item in the CollectionView flows through CurrentChanged into
 * SelectedCompetition. SelectedCompetition asks for confirmation when the draw view model last
 * built by CreateDrawViewModel reports DrawChanged. Until CreateDrawViewModel has returned a view
 * model implementing IDrawChanged, every selection change is accepted.
 */
using System;
using System.Linq;
using System.Resources;
using System.Windows.Data;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

public class SelectCompetitionDrawViewModel : ViewModel, IDialogAware
{
    private readonly IFenraTorContext _appContext;
    private Competition _selectedCompetition;
    private readonly ResourceManager _rm = new(typeof(Resources.I18N.Strings));
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Set only by CreateDrawViewModel. It stays null when the created view model does not
    /// implement IDrawChanged, and CanContinueNavigation then approves every change.
    /// </summary>
    private IDrawChanged _drawViewModel;

    public SelectCompetitionDrawViewModel(IFenraTorContext appContext, IDialogService dialogService)
    {
        _appContext = appContext;
        _dialogService = dialogService;
        using (var context = _appContext.GetDbContext())
        {
            var lst = context.Set<Competition>()
                .Where(x => x.EventId == _appContext.SelectedEvent.EventId)
                .OrderBy(x => x.ScheduleTime)
                .ThenBy(x => x.ScheduleNumber)
                .ToList();
            Competitions = new CollectionView(lst);
            // If no listed competition matches the context's selected one, FirstOrDefault yields
            // null and no competition is positioned as current.
            Competitions.MoveCurrentTo(lst
                .FirstOrDefault(x => x.CompetitionId == _appContext.SelectedCompetition.CompetitionId));
            // Subscribed after the initial MoveCurrentTo, so that positioning never reaches
            // SelectedCompetition or the confirmation check.
            Competitions.CurrentChanged += CompetitionsOnCurrentChanged;
        }
    }

    private void CompetitionsOnCurrentChanged(object sender, EventArgs e)
    {
        SelectedCompetition = (Competition)Competitions.CurrentItem;
    }

    public CollectionView Competitions { get; private set; }

    public Competition SelectedCompetition
    {
        get => _selectedCompetition;
        set
        {
            if (value != _selectedCompetition)
            {
                // When confirmation is refused, _selectedCompetition keeps its old value. The
                // CollectionView's current item is not moved back here.
                if (CanContinueNavigation())
                {
                    SetProperty(ref _selectedCompetition, value);
                }
            }
        }
    }

    public bool CanContinueNavigation()
    {
        var isConfirmed = true;
        if (_drawViewModel == null)
            return isConfirmed;
        // isConfirmed is read after ShowConfirmation returns, so only an answer delivered to the
        // callback before then counts. Any button other than Yes makes it false.
        if (_drawViewModel.DrawChanged)
            _dialogService.ShowConfirmation(
                _rm.GetString("DrawHasChangedWarning_Content"),
                _rm.GetString("DrawHasChangedWarning_Title"),
                MessageBoxImage.Warning,
                result => { isConfirmed = result.Result == ButtonResult.Yes; });
        return isConfirmed;
    }
    
    public IViewModel CreateDrawViewModel(Competition selectedCompetition)
    {
        IViewModel? res = null;

        // The three checks are independent. Distance types other than IndividualDistance,
        // TeamRelay, TeamPursuit, TeamSprint or MassStart leave res null.
        if (selectedCompetition.Distance.DistanceType == DistanceType.IndividualDistance)
        {
            res = new IndividualDrawListViewModel(_appContext, selectedCompetition.CompetitionId, _dialogService);
        }

        if (selectedCompetition.Distance.DistanceType == DistanceType.TeamRelay
            || selectedCompetition.Distance.DistanceType == DistanceType.TeamPursuit
            || selectedCompetition.Distance.DistanceType == DistanceType.TeamSprint)
        {
            res = new TeamDrawListViewModel(_appContext, selectedCompetition.CompetitionId, _dialogService);
        }

        if (selectedCompetition.Distance.DistanceType == DistanceType.MassStart)
        {
            res = new MassStartDrawListViewModel(_appContext, selectedCompetition.CompetitionId, _dialogService);
        }

        // The as cast gives null for a null res or a view model without IDrawChanged. Later
        // selection changes then skip confirmation.
        _drawViewModel = res as IDrawChanged;
        return res;
    }
    
    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // Title is read from the "title" dialog parameter passed when the dialog is opened.
        Title = parameters.GetValue<string>("title");
    }

    public event Action<IDialogResult> RequestClose;

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    private string _title;
}
