// The control window's view model, switching the
// scoreboard's scenes, choosing event, competition and championship, and opening the options dialog.
using System.ComponentModel;
using System.Windows;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Resources.I18N;
using FenraTor.Scoreboard.Services.DLine;
using FenraTor.Scoreboard.Services.Venus;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.ViewModels;

/// <summary>
/// It keeps competition and championship lists for the selected event and turns app context changes
/// into its own property notifications, so it must unhook that handler when disposed.
/// </summary>
public class MainViewModel : ViewModel, IDisposable
{
    /// <summary>
    /// These start as empty lists, so bindings and the id lookups find no items before
    /// LoadSelections runs.
    /// </summary>
    private IReadOnlyList<Competition> _competitions = [];
    private IReadOnlyList<Championship> _championships = [];

    public MainViewModel(IScoreboardAppContext appContext, IScoreboardController scoreboardController, IDialogService dialogService,
        VenusOutputService venusOutput, DLineOutputService dLineOutput)
    {
        AppContext = appContext;
        ScoreboardController = scoreboardController;
        VenusOutput = venusOutput;
        DLineOutput = dLineOutput;
        ShowScreenCommand = new DelegateCommand<SceneNames>(scene => ScoreboardController.ShowScreen(scene));
        OptionsCommand = new DelegateCommand(() => dialogService.ShowDialog("OptionsView",
            new DialogParameters { { "title", Strings.OptionsViewWindow_Title } }));
        OpenEventCommand = new DelegateCommand<Event>(selected => AppContext.SelectedEvent = selected);
        TogglePreviewCommand = new DelegateCommand(() => AppContext.PreviewEnabled = !AppContext.PreviewEnabled);
        // The command does nothing unless the controller is a ScoreboardViewModel, because the
        // cast then gives null; it can only execute with a non-null screen.
        ActiveScreenCommand = new DelegateCommand<System.Windows.Forms.Screen>(
            screen => (ScoreboardController as ScoreboardViewModel)?.SetActiveScreen(screen), screen => screen != null);
        ExitCommand = new DelegateCommand(() => Application.Current.Shutdown());
        // Events are read once, newest start first, and are not refreshed later; the context is
        // disposed right after the query.
        using (var db = appContext.GetDbContext())
            Events = db.Set<Event>().OrderByDescending(x => x.Start).ToList();
        // The lists are filled before the handler is attached, so they match the event already
        // selected at construction.
        LoadSelections();
        AppContext.PropertyChanged += OnAppContextChanged;
    }

    public IScoreboardAppContext AppContext { get; }
    public IScoreboardController ScoreboardController { get; }
    public VenusOutputService VenusOutput { get; }
    public DLineOutputService DLineOutput { get; }

    public DelegateCommand<SceneNames> ShowScreenCommand { get; }
    public DelegateCommand OptionsCommand { get; }
    public DelegateCommand<Event> OpenEventCommand { get; }
    public DelegateCommand TogglePreviewCommand { get; }
    public DelegateCommand<System.Windows.Forms.Screen> ActiveScreenCommand { get; }
    public DelegateCommand ExitCommand { get; }

    public IReadOnlyList<Event> Events { get; }
    /// <summary>
    /// Each read queries the current monitor set again.
    /// </summary>
    public System.Windows.Forms.Screen[] Screens => System.Windows.Forms.Screen.AllScreens;

    public IReadOnlyList<Competition> Competitions { get => _competitions; private set => SetProperty(ref _competitions, value); }
    public IReadOnlyList<Championship> Championships { get => _championships; private set => SetProperty(ref _championships, value); }

    /// <summary>The lists come from their own database context, so selections are matched by id.</summary>
    public int? SelectedCompetitionId
    {
        get => AppContext.SelectedCompetition?.CompetitionId;
        // An id that is null or not in Competitions clears the selection. For example, id 7 with
        // only ids 3 and 5 loaded stores null.
        set => AppContext.SelectedCompetition = Competitions.FirstOrDefault(x => x.CompetitionId == value);
    }

    public int? SelectedChampionshipId
    {
        get => AppContext.SelectedChampionship?.ChampionshipId;
        set => AppContext.SelectedChampionship = Championships.FirstOrDefault(x => x.ChampionshipId == value);
    }

    public string PreviewText => AppContext.PreviewEnabled ? Strings.HidePreviewText : Strings.ShowPreviewText;

    private void LoadSelections()
    {
        var eventId = AppContext.SelectedEvent?.EventId;
        // Both lists come from one short-lived context, and each is replaced whole so SetProperty
        // raises a change notification.
        using var db = AppContext.GetDbContext();
        Competitions = db.Set<Competition>().Where(x => x.EventId == eventId).OrderBy(x => x.ScheduleNumber).ToList();
        Championships = db.Set<Championship>().Where(x => x.EventId == eventId).OrderBy(x => x.Name).ToList();
    }

    private void OnAppContextChanged(object sender, PropertyChangedEventArgs e)
    {
        // A new event reloads the lists, and the other cases only re-raise the derived properties
        // that bindings read.
        switch (e.PropertyName)
        {
            case nameof(IScoreboardAppContext.SelectedEvent):
                LoadSelections();
                break;
            case nameof(IScoreboardAppContext.SelectedCompetition):
                RaisePropertyChanged(nameof(SelectedCompetitionId));
                break;
            case nameof(IScoreboardAppContext.SelectedChampionship):
                RaisePropertyChanged(nameof(SelectedChampionshipId));
                break;
            case nameof(IScoreboardAppContext.PreviewEnabled):
                RaisePropertyChanged(nameof(PreviewText));
                break;
        }
    }

    /// <summary>Disposes the scoreboard controller (and with it the scene on show) at exit.</summary>
    public void Dispose()
    {
        // The handler is removed first so the app context no longer refers to this view model
        // after disposal.
        AppContext.PropertyChanged -= OnAppContextChanged;
        ScoreboardController.Dispose();
    }
}
