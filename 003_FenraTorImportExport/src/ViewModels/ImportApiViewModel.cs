/*
 * Runs a dialog that lists events from a results API and lets the user pick one event and one
 * competition. It downloads that data into the local database through ApiObjectSyncHandler
 * commands, and it uploads results and finish photos back to the API. The event list is fetched
 * page by page through ApiEventCatalogService and shown in a ListCollectionView that filters by
 * search text and season. Picking an event starts a load of that event's competitions. Every
 * download or upload goes through Execute, which writes a start line, a saved count or an error to
 * Log, newest first. Version counters, _dialogClosed and busy flags make late async results drop
 * out and keep commands disabled while their work runs.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.API.Client;
using FenraTor.API.Filters;
using FenraTor.API.Model;
using FenraTor.API.Model.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.ImportExport.Commands;
using FenraTor.ImportExport.CommandHandlers;
using FenraTor.ImportExport.Models;
using FenraTor.ImportExport.Resources.I18N;
using FenraTor.ImportExport.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Data.Entity;

namespace FenraTor.ImportExport.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so the dialog service supplies Title and starts the event load in
    /// OnDialogOpened, and OnDialogClosed makes every pending async load discard its result.
    /// </summary>
    public class ImportApiViewModel : ViewModel, IDialogAware
    {
        private readonly IFenraTorContext _appContext;
        private readonly ApiObjectSyncHandler _handler;
        private readonly IResultApiClient _resultApiClient;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Looks up all user-visible texts from the Strings resources: labels, summaries, status
        /// and error messages.
        /// </summary>
        private readonly ResourceManager _rm = new ResourceManager(typeof(Strings));
        private ApiCompetition _selectedCompetition;
        private ApiEvent _selectedEvent;
        /// <summary>
        /// Each busy flag is read by its command's CanExecute and is set and cleared around the
        /// work in try/finally, so a second click is refused while the first run is active, even
        /// when that run fails.
        /// </summary>
        private bool _uploadingResults;
        private bool _downloadJuniorRecords;
        private bool _downloadingRecords;
        private bool _uploadingFinishPhotos;
        /// <summary>
        /// IsuId of the event whose competition list is currently in Competitions. It is cleared
        /// when the event changes and set only when a current LoadApiCompetitions finishes.
        /// UploadResultsCommand requires it to equal SelectedEvent.IsuId.
        /// </summary>
        private string _competitionListIsuId;
        /// <summary>
        /// Raised on every event change and on close. A competition load keeps the value it started
        /// with and drops its result if the value has moved on. Example: select event A (version 1)
        /// and then event B (version 2); when A's list arrives, 1 != 2, so it is ignored.
        /// </summary>
        private int _competitionLoadVersion;
        /// <summary>
        /// Local seasons from the last full event load. They are passed again to the catalog
        /// service when more pages are loaded, and to ApiEventSeason.GetName.
        /// </summary>
        private List<Season> _eventSeasons = new List<Season>();
        /// <summary>
        /// Holds every loaded event row; Events is a filtered view over it. LoadEventsAsync
        /// replaces the collection and LoadMoreEventsAsync appends to it.
        /// </summary>
        private ObservableCollection<ApiEventRow> _eventRows = new ObservableCollection<ApiEventRow>();
        /// <summary>
        /// Page URIs already fetched for the current list, used to detect an API whose next link
        /// points back to an earlier page.
        /// </summary>
        private readonly HashSet<string> _loadedEventPages = new HashSet<string>();
        private bool _isEventSelectorExpanded;
        /// <summary>
        /// Shared by LoadEventsAsync and LoadMoreEventsAsync. Only the most recently started event
        /// load may write rows, errors or the loading flag.
        /// </summary>
        private int _eventLoadVersion;
        private bool _dialogClosed;
        private string _searchText;
        private string _selectedSeason;
        private ApiEventRow _selectedEventRow;
        private bool _isLoadingEvents;
        private string _eventError;
        /// <summary>
        /// Next page URI from the API, or null or blank when no further page exists.
        /// LoadMoreEventsCommand is enabled only when it is set.
        /// </summary>
        private string _nextEventPage;
        private int _totalEventCount;

        public ObservableCollection<string> Seasons { get; } = new ObservableCollection<string>();

        public ImportApiViewModel(IFenraTorContext appContext, ApiObjectSyncHandler handler, IResultApiClient resultApiClient, IDialogService dialogService)
        {
            _appContext = appContext;
            // The selector starts expanded only when the application has no selected event with an
            // IsuId.
            _isEventSelectorExpanded = string.IsNullOrWhiteSpace(_appContext.SelectedEvent?.IsuId);
            _handler = handler;
            Log = new ObservableCollection<LogEntry>();
            _resultApiClient = resultApiClient;
            _dialogService = dialogService;
            // The guard inside repeats CanSelectEvent because the command can be executed without
            // CanExecute being checked first. Choosing a row collapses the selector.
            SelectEventCommand = new DelegateCommand<ApiEventRow>(row =>
            {
                if (!CanSelectEvent(row)) return;
                SelectedEventRow = row;
                IsEventSelectorExpanded = false;
            }, CanSelectEvent);
            // Each download command wraps its worker in Execute, which logs and swallows failures,
            // so these async lambdas never surface an exception to the command.
            DownloadEventCommand = new DelegateCommand(async () =>
            {
                await Execute(() => ExecuteDownloadEvent(), "Download Skating Event");
            }, () => SelectedEvent != null);
            DownloadCompetitorsCommand = new DelegateCommand(async () =>
            {
                await Execute(() => ExecuteDownloadCompetitors(), "Download Competitor List");
            }, () => SelectedEvent != null);
            DownloadStartListCommand = new DelegateCommand(async () =>
            {
                await Execute(() => ExecuteDownloadStartList(), "Download Start List");
            }, () => SelectedEvent != null && SelectedCompetition != null);
            DownloadOfficialsCommand = new DelegateCommand(async () =>
            {
                await Execute(() => ExecuteDownloadOfficials(), "Download Officials");
            }, () => SelectedEvent != null);
            DownloadCompetitionListCommand = new DelegateCommand(async () =>
            {
                await Execute(() => ExecuteDownloadCompetitionList(), "Download Competition List");
            }, () => SelectedEvent != null && Competitions != null);
            // SelectedCompetition and SelectedEvent are read when the command runs, for both the
            // worker and the log label.
            DownloadCompetitionCommand = new DelegateCommand(async () =>
            {
                await Execute(async () => await ExecuteDownloadCompetition(SelectedCompetition, SelectedEvent.IsuId), $"Download Competition {SelectedCompetition.ScheduleNumber}: {SelectedCompetition.Title}");
            }, () => SelectedEvent != null && SelectedCompetition != null);
            // DownloadRecords manages its own busy flag and Execute calls, so it is not wrapped
            // here. The flag keeps the button disabled during a run.
            DownloadRecordsCommand = new DelegateCommand(async () =>
                await DownloadRecords(),
                () => SelectedEvent != null && !_downloadingRecords);
            DownloadPersonalBestsCommand = new DelegateCommand(async () =>
            {
                await Execute(async () => await ExecuteDownloadPersonalBests(), "Download Personal Bests");
            }, () => SelectedEvent != null);
            DownloadCompetitionPersonalBestsCommand = new DelegateCommand(async () =>
            {
                await Execute(async () => await ExecuteDownloadPersonalBests(SelectedCompetition), $"Download Competition Personal Bests {SelectedCompetition}");
            }, () => SelectedCompetition != null);
            DownloadTeamsCommand = new DelegateCommand(async () =>
            {
                await Execute(() => ExecuteDownloadTeams(), "Download Teams");
            }, () => SelectedEvent != null);
            DownloadResultsCommand = new DelegateCommand(async () =>
            {
                await Execute(() => ExecuteDownloadResults(), "Download Results");
            }, () => SelectedCompetition != null);
            DownloadConditionsCommand = new DelegateCommand(async () =>
            {
                await Execute(() => ExecuteDownloadConditions(), "Download Conditions");
            }, () => SelectedCompetition != null);
            DownloadFinishPhotoCommand = new DelegateCommand(async () =>
            {
                await Execute(() => ExecuteDownloadFinishPhoto(), "Download Finish Photo");
            }, () => SelectedCompetition != null);
            UploadFinishPhotoCommand = new DelegateCommand(ExecuteUploadFinishPhotos, () => !_uploadingFinishPhotos && !string.IsNullOrWhiteSpace(SelectedEvent?.IsuId));
            // Upload is allowed only when the loaded competition list belongs to the selected
            // event and the selected competition is an item of that list, so a list left from an
            // earlier event cannot be used.
            UploadResultsCommand = new DelegateCommand(ExecuteUploadResults,
                () => !_uploadingResults
                      && !string.IsNullOrWhiteSpace(SelectedEvent?.IsuId)
                      && _competitionListIsuId == SelectedEvent?.IsuId
                      && SelectedCompetition != null
                      && Competitions?.Contains(SelectedCompetition) == true);
            // More events can be loaded only while the dialog is open, no load is running and a
            // next page URI exists.
            LoadMoreEventsCommand = new DelegateCommand(async () => await LoadMoreEventsAsync(), () => !_dialogClosed && !IsLoadingEvents && !string.IsNullOrWhiteSpace(_nextEventPage));
            AddLogEntry("Init...");
        }

        /// <summary>
        /// async void command handler: failures inside the upload are caught by Execute, and
        /// finally always re-enables the command. The competition is captured first so its schedule
        /// number stays fixed for the call and the log label.
        /// </summary>
        private async void ExecuteUploadResults()
        {
            var competition = SelectedCompetition;
            if (competition == null) return;

            _uploadingResults = true;
            UploadResultsCommand.RaiseCanExecuteChanged();
            try
            {
                // The service gets the context factory method, not a context instance, together
                // with the API client.
                var service = new ResultUploadService(_appContext.GetDbContext, _resultApiClient);
                await Execute(() => service.UploadAsync(SelectedEvent.IsuId, competition.ScheduleNumber),
                    $"Upload Results {competition.ScheduleNumber}");
            }
            finally
            {
                _uploadingResults = false;
                UploadResultsCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Chooses the result endpoint by competition type and converts the typed results to
        /// IApiResult for SaveFinishPhotoListCommand. An unknown type throws
        /// ArgumentOutOfRangeException, which Execute logs as an error.
        /// </summary>
        private async Task<int> ExecuteDownloadFinishPhoto()
        {
            // Event and competition are captured before the fetch, so a selection change while the
            // list is fetched does not save the photos under another competition.
            var isuId = SelectedEvent.IsuId;
            var scheduleNumber = SelectedCompetition.ScheduleNumber;
            var competition = SelectedCompetition.CompetitionType();
            List<IApiResult> finishPhotos;
            switch (competition)
            {
                case ApiCompetitionType.Individual:
                    var individualResults = await _resultApiClient.ResultListEndPointAsync<ApiIndividualResult>(SelectedEvent.IsuId, SelectedCompetition.ScheduleNumber);
                    finishPhotos = individualResults.Cast<IApiResult>().ToList();
                    break;
                case ApiCompetitionType.TeamPursuit:
                case ApiCompetitionType.TeamSprint:
                case ApiCompetitionType.TeamRelay:
                    var teamResults = await _resultApiClient.ResultListEndPointAsync<ApiTeamResult>(SelectedEvent.IsuId, SelectedCompetition.ScheduleNumber);
                    finishPhotos = teamResults.Cast<IApiResult>().ToList();
                    break;
                case ApiCompetitionType.MassStart:
                    var massStartResults = await _resultApiClient.ResultListEndPointAsync<ApiMassStartResult>(SelectedEvent.IsuId, SelectedCompetition.ScheduleNumber);
                    finishPhotos = massStartResults.Cast<IApiResult>().ToList();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // Uses the IsuId and schedule number read at the start of the method.
            var command = new SaveFinishPhotoListCommand(isuId, scheduleNumber, finishPhotos.ToArray());

            return await _handler.HandleAsync(command);
        }

        /// <summary>
        /// Checks CanExecute again because the handler can be reached while an upload is running or
        /// no event is selected. The IsuId is captured before the flag flips so the whole run uses
        /// one event.
        /// </summary>
        private async void ExecuteUploadFinishPhotos()
        {
            if (!UploadFinishPhotoCommand.CanExecute())
                return;
            var isuId = SelectedEvent.IsuId;

            _uploadingFinishPhotos = true;
            UploadFinishPhotoCommand.RaiseCanExecuteChanged();
            try
            {
                await Execute(() => UploadFinishPhotosAsync(isuId), $"Upload Finish Photos {isuId}");
            }
            finally
            {
                _uploadingFinishPhotos = false;
                UploadFinishPhotoCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Asks once whether to delete uploaded photos, loads every finish photo of the event,
        /// uploads them one by one and then saves once. A failed upload is logged and the photo is
        /// kept. Returns the number of photos uploaded, for example 5 when 6 were tried and 1
        /// failed.
        /// </summary>
        private async Task<int> UploadFinishPhotosAsync(string isuId)
        {
            var photoUploaded = 0;
            
            var answer = await _dialogService.ShowConfirmationAsync(
                _rm.GetString("DeleteFinishPhotoAfterUploadMessage"),
                _rm.GetString("DeleteFinishPhotoAfterUploadTitle"),
                MessageBoxImage.Question);
            
            // Any answer other than Yes keeps all photos locally.
            var deletePhoto = answer == ButtonResult.Yes;
            
            // One context serves the whole run, so the Remove calls below are tracked and
            // committed together by the SaveChangesAsync after the loop.
            using var context = _appContext.GetDbContext();
            // The Include chain loads competitor and competition with each photo, so the loop
            // reads ScheduleNumber, StartNumber and ApiIdentifier without more queries. The event
            // filter goes through the Competition.Event navigation.
            var photos = await context.Set<FinishPhoto>()
                .Include(x => x.ClockResult.Result.Competitor)
                .Include(x => x.ClockResult.Result.Competition)
                .Where(x => x.ClockResult.Result.Competition.Event.IsuId == isuId)
                .ToListAsync();
            foreach (var photo in photos)
            {
                // The competition's schedule number is passed as the name argument of the upload
                // call.
                var name = photo.ClockResult.Result.Competition.ScheduleNumber;
                // Stays an empty string when the competitor is neither an IndividualCompetitor nor
                // a TeamCompetitor.
                var competitor = "";
                if (photo.ClockResult.Result.Competitor is IndividualCompetitor ind)
                {
                    competitor = ind.ApiIdentifier;
                }
                if (photo.ClockResult.Result.Competitor is TeamCompetitor team)
                {
                    competitor = team.ApiIdentifier;
                }

                try
                {
                    AddLogEntry($"[App] Uploading Finish Photo: {photo.ClockResult.Result.Competition.ScheduleNumber}_{photo.ClockResult.Result.StartNumber}_{competitor}");
                    await _resultApiClient.UploadFinishPhotoAsync(isuId, name, competitor, photo.Photo, "photo.jpg");

                    if (deletePhoto)
                    {
                        AddLogEntry($"[App] Photo flagged for deletion: {photo.ClockResult.Result.Competition.ScheduleNumber}_{photo.ClockResult.Result.StartNumber}_{competitor}");
                        // Removal is only staged here. Rows are deleted when the context is saved
                        // after the loop.
                        context.Set<FinishPhoto>().Remove(photo);
                    }
                    
                    photoUploaded++;
                }
                catch (Exception ex)
                {
                    // A failed upload skips the Remove and the count for this photo only, and the
                    // loop goes on with the next one.
                    AddLogEntry($"[API] Failed to upload photo for {isuId}/{name}/{competitor} - {ex.Message}");
                }
            }

            await context.SaveChangesAsync();
            return photoUploaded;
        }

        /// <summary>
        /// Fetches the competition detail and saves its conditions. A null detail saves nothing and
        /// reports 0.
        /// </summary>
        private async Task<int> ExecuteDownloadConditions()
        {
            var isuId = SelectedEvent.IsuId;
            var scheduleNumber = SelectedCompetition.ScheduleNumber;
            var competition = await _resultApiClient.CompetitionDetailEndPointAsync(SelectedEvent.IsuId, SelectedCompetition.ScheduleNumber);
            if (competition != null)
            {
                var command = new SaveApiConditionsCommand(isuId, scheduleNumber, competition.Conditions.ToArray());
                return await _handler.HandleAsync(command);
            }
            return 0;
        }

        /// <summary>
        /// Fetches the team list of the selected event and saves it under the event's IsuId.
        /// </summary>
        private async Task<int> ExecuteDownloadTeams()
        {
            var isuId = SelectedEvent.IsuId;
            var teams = await _resultApiClient.TeamListEndPointAsync(SelectedEvent.IsuId);
            var command = new SaveApiTeamListCommand(isuId, teams.ToArray());
            return await _handler.HandleAsync(command);
        }

        /// <summary>
        /// On change, the setter points SelectedEventRow at the matching row, clears all
        /// competition state and then loads the new event's competitions. The callback is an async
        /// lambda, so the setter returns before the load finishes, and load errors are caught
        /// inside it.
        /// </summary>
        public ApiEvent SelectedEvent
        {
            get => _selectedEvent;
            set
            {
                SetProperty(ref _selectedEvent, value, async () =>
                {
                    // Writes the backing field directly and raises the change by hand, so the
                    // SelectedEventRow setter does not run and set SelectedEvent again. Rows are
                    // matched by reference, so a row from a replaced list never matches.
                    _selectedEventRow = _eventRows.FirstOrDefault(x => ReferenceEquals(x.Event, value));
                    RaisePropertyChanged(nameof(SelectedEventRow));
                    RaisePropertyChanged(nameof(EventSelectionSummary));
                    // Cleared before the new load, so UploadResultsCommand stays disabled until
                    // the list of the new event arrives.
                    _competitionListIsuId = null;
                    SelectedCompetition = null;
                    Competitions = null;
                    RaisePropertyChanged(nameof(Competitions));
                    UploadResultsCommand.RaiseCanExecuteChanged();
                    RaiseEventCommandStates();
                    var loadVersion = ++_competitionLoadVersion;
                    try
                    {
                        await LoadApiCompetitions(_selectedEvent?.IsuId, loadVersion);
                    }
                    catch (Exception ex)
                    {
                        // Only the newest load may log its error. A failure from a load that was
                        // overtaken, or one that finishes after close, stays silent.
                        if (!_dialogClosed && loadVersion == _competitionLoadVersion)
                            AddLogEntry($"[API] Failed to load API Competitions: {ex.Message}");
                    }
                    // Re-raised after the load because DownloadCompetitionListCommand also depends
                    // on Competitions being set.
                    if (!_dialogClosed && loadVersion == _competitionLoadVersion)
                        RaiseEventCommandStates();
                });
            }
        }

        /// <summary>
        /// Refreshes the commands whose CanExecute depends on SelectedEvent or Competitions.
        /// Commands that depend on the competition are refreshed by the SelectedCompetition setter.
        /// </summary>
        private void RaiseEventCommandStates()
        {
            DownloadEventCommand.RaiseCanExecuteChanged();
            DownloadCompetitorsCommand.RaiseCanExecuteChanged();
            DownloadOfficialsCommand.RaiseCanExecuteChanged();
            DownloadCompetitionListCommand.RaiseCanExecuteChanged();
            DownloadRecordsCommand.RaiseCanExecuteChanged();
            DownloadPersonalBestsCommand.RaiseCanExecuteChanged();
            DownloadTeamsCommand.RaiseCanExecuteChanged();
            UploadFinishPhotoCommand.RaiseCanExecuteChanged();
        }

        public ApiCompetition SelectedCompetition
        {
            get => _selectedCompetition;
            set
            {
                SetProperty(ref _selectedCompetition, value, () =>
                {
                    DownloadStartListCommand.RaiseCanExecuteChanged();
                    DownloadCompetitionCommand.RaiseCanExecuteChanged();
                    DownloadCompetitionPersonalBestsCommand.RaiseCanExecuteChanged();
                    DownloadResultsCommand.RaiseCanExecuteChanged();
                    DownloadConditionsCommand.RaiseCanExecuteChanged();
                    UploadResultsCommand.RaiseCanExecuteChanged();
                    DownloadFinishPhotoCommand.RaiseCanExecuteChanged();
                });
            }
        }

        public bool IsEventSelectorExpanded
        {
            get => _isEventSelectorExpanded;
            set => SetProperty(ref _isEventSelectorExpanded, value);
        }

        /// <summary>
        /// With no selected row it shows the no-selection text. Otherwise it fills the row's name,
        /// country, start and end into the ApiEventSelectionSummary format.
        /// </summary>
        public string EventSelectionSummary
        {
            get
            {
                return SelectedEventRow == null
                    ? _rm.GetString("ApiEventNoSelection")
                    : string.Format(_rm.GetString("ApiEventSelectionSummary"),
                        SelectedEventRow.Name, SelectedEventRow.Country, SelectedEventRow.Start, SelectedEventRow.End);
            }
        }

        public ListCollectionView Events { get; private set; }
        public string AllSeasonsLabel => _rm.GetString("ApiAllSeasons");

        public string SearchText
        {
            get => _searchText;
            // Changing the search text re-filters the view and may clear a selection that no
            // longer matches.
            set => SetProperty(ref _searchText, value, RefreshEvents);
        }

        public string SelectedSeason
        {
            get => _selectedSeason;
            set => SetProperty(ref _selectedSeason, value, RefreshEvents);
        }

        /// <summary>
        /// Only an actual change forwards the row's Event to SelectedEvent. Setting null clears the
        /// event and its competitions.
        /// </summary>
        public ApiEventRow SelectedEventRow
        {
            get => _selectedEventRow;
            set
            {
                if (SetProperty(ref _selectedEventRow, value))
                    SelectedEvent = value?.Event;
            }
        }

        public DelegateCommand<ApiEventRow> SelectEventCommand { get; }

        /// <summary>
        /// The row must belong to the current row collection, not an older one replaced by a
        /// reload, and must pass the current search and season filter.
        /// </summary>
        private bool CanSelectEvent(ApiEventRow row)
        {
            return !_dialogClosed && row != null && _eventRows.Contains(row) && MatchesEvent(row);
        }

        public DelegateCommand LoadMoreEventsCommand { get; }

        public bool IsLoadingEvents
        {
            get => _isLoadingEvents;
            private set => SetProperty(ref _isLoadingEvents, value,
                () => LoadMoreEventsCommand.RaiseCanExecuteChanged());
        }

        public int LoadedEventCount => _eventRows.Count;
        /// <summary>
        /// Never smaller than the number of loaded rows. Example: the API reports a total of 0
        /// while 20 rows are loaded, so 20 is shown.
        /// </summary>
        public int TotalEventCount => Math.Max(_totalEventCount, LoadedEventCount);
        /// <summary>
        /// Counts only the rows that pass the filter, and is 0 before the first load creates
        /// Events.
        /// </summary>
        public int EventResultCount => Events?.Count ?? 0;
        public string EventResultSummary => string.Format(_rm.GetString("ApiEventCount"), EventResultCount, LoadedEventCount, TotalEventCount);
        /// <summary>
        /// Priority: the loading text, then any stored error, then the empty text when no row
        /// passes the filter, otherwise the loaded text.
        /// </summary>
        public string EventStatus => IsLoadingEvents ? _rm.GetString("ApiEventsLoading") : (_eventError ?? (EventResultCount == 0 ? _rm.GetString("ApiEventsEmpty") : _rm.GetString("ApiEventsLoadedFilter")));

        /// <summary>
        /// Re-applies the filter. If the selected event's row is loaded but now filtered out, it
        /// clears the selection, which also clears SelectedEvent and its competitions. A selected
        /// event that has no loaded row is left alone.
        /// </summary>
        private void RefreshEvents()
        {
            var selected = SelectedEvent;
            Events?.Refresh();
            var visibleSelection = _eventRows.FirstOrDefault(x => ReferenceEquals(x.Event, selected));
            if (visibleSelection != null && !MatchesEvent(visibleSelection))
                SelectedEventRow = null;
            NotifyEventCounts();
        }

        private void NotifyEventCounts()
        {
            RaisePropertyChanged(nameof(LoadedEventCount));
            RaisePropertyChanged(nameof(TotalEventCount));
            RaisePropertyChanged(nameof(EventResultCount));
            RaisePropertyChanged(nameof(EventResultSummary));
            RaisePropertyChanged(nameof(EventStatus));
        }

        private bool MatchesEvent(ApiEventRow row)
        {
            // When the all-seasons label is selected, null is passed instead of the label as the
            // season argument.
            return row.Matches(SearchText, SelectedSeason == AllSeasonsLabel ? null : SelectedSeason);
        }

        /// <summary>
        /// CollectionView over the competition list of the event named by _competitionListIsuId, or
        /// null while no list is loaded.
        /// </summary>
        public CollectionView Competitions { get; private set; }
        public ObservableCollection<LogEntry> Log { get;}

        public DelegateCommand DownloadEventCommand { get; }
        
        public DelegateCommand DownloadStartListCommand { get; }
        public DelegateCommand DownloadCompetitorsCommand { get; }
        public DelegateCommand DownloadTeamsCommand { get; }
        public DelegateCommand DownloadOfficialsCommand { get; }
        public DelegateCommand DownloadCompetitionListCommand { get; }
        public DelegateCommand DownloadCompetitionCommand { get; }
        public DelegateCommand DownloadRecordsCommand { get; }
        public bool DownloadJuniorRecords
        {
            get => _downloadJuniorRecords;
            set => SetProperty(ref _downloadJuniorRecords, value);
        }
        public DelegateCommand DownloadPersonalBestsCommand { get; }
        public DelegateCommand DownloadCompetitionPersonalBestsCommand { get; }
        public DelegateCommand DownloadResultsCommand { get; }
        public DelegateCommand DownloadConditionsCommand { get; }
        public DelegateCommand UploadFinishPhotoCommand { get; }
        public DelegateCommand UploadResultsCommand { get; }

        public DelegateCommand DownloadFinishPhotoCommand { get; }

        /// <summary>
        /// Downloads all personal bests (PB) for skaters in the selected event.
        /// </summary>
        private async Task<int> ExecuteDownloadPersonalBests(ApiCompetition competition = null)
        {
            var records = new List<ApiRecord>();
            var skaterIds = new List<int>();

            switch (competition?.CompetitionType())
            {
                case null:
                    var apiCompetitors = await _resultApiClient.CompetitorListEndPointAsync(SelectedEvent.IsuId);
                    skaterIds = apiCompetitors.Select(x => x.Skater.Id).ToList();
                    break;
                case ApiCompetitionType.Individual:
                    var competitors = await _resultApiClient.CompetitorListEndPointAsync(SelectedEvent.IsuId);
                    var results = await _resultApiClient.ResultListEndPointAsync<ApiIndividualResult>(SelectedEvent.IsuId, competition.ScheduleNumber);
                    // Keeps a competitor when its Identifier equals the Identifier of any result
                    // in the competition.
                    skaterIds = competitors.Where(x => results.Select(y => y.Identifier).Contains(x.Identifier)).Select(x => x.Skater.Id).ToList();
                    break;
                case ApiCompetitionType.TeamPursuit:
                case ApiCompetitionType.TeamSprint:
                case ApiCompetitionType.MassStart:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            
            // Sends one record request per skater for the current personal bests. With a
            // competition, the filter also limits the distance to that competition's distance.
            foreach (var id in skaterIds)
            {
                var filter = new ApiRecordFilter
                {
                    RecordType = "PB",
                    SkaterId = id,
                    Actual = true
                };
                if (competition is not null)
                    filter.Distance = competition.Distance;
                
                var db = await _resultApiClient.RecordListEndPointAsync(filter);
                records.AddRange(db.Results);
            }
            AddLogEntry($"[API] Downloaded {records.Count} Records from server");

            // Missing tracks and skaters are synced before the records are saved. Each sync runs
            // in its own Execute, so a failure is logged and the record save still runs.
            await Execute(async () => await SyncMissingTracks(records), "Sync missing Tracks from Records");
            await Execute(async () => await SyncMissingSkaters(records), "Sync missing Skaters from Records");
            
            var command = new SaveApiRecordListCommand(records.ToArray());
            return await _handler.HandleAsync(command);
        }

        /// <summary>
        /// Reads the selected event and the junior flag once, so changing either during the awaits
        /// does not mix events or levels. Individual records come first, then team records. Because
        /// Execute catches failures, the team step runs even when the first step fails.
        /// </summary>
        internal async Task DownloadRecords()
        {
            var selectedEvent = SelectedEvent;
            if (selectedEvent is null || _downloadingRecords) return;
            var downloadJuniorRecords = DownloadJuniorRecords;
            _downloadingRecords = true;
            DownloadRecordsCommand.RaiseCanExecuteChanged();
            try
            {
                await Execute(() => downloadJuniorRecords
                        ? ExecuteDownloadJuniorRecords(selectedEvent)
                        : ExecuteDownloadRecord(selectedEvent),
                    downloadJuniorRecords ? "Download Junior Records" : "Download Records");
                await Execute(() => ExecuteDownloadTeamRecords(selectedEvent, downloadJuniorRecords ? "J" : null),
                    downloadJuniorRecords ? "Download Junior Team Records" : "Download Team Records");
            }
            finally
            {
                _downloadingRecords = false;
                DownloadRecordsCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// World records are always requested. Track records are requested only when the event has
        /// a track id above 0, and national records only when it has a federation. With no records
        /// it returns 0 and skips both syncs and the save.
        /// </summary>
        private async Task<int> ExecuteDownloadJuniorRecords(ApiEvent selectedEvent)
        {
            var records = await DownloadJuniorRecordType("WR", "World");
            if (selectedEvent.Track > 0)
                records.AddRange(await DownloadJuniorRecordType("TR", "Track", selectedEvent.Track));
            if (!string.IsNullOrWhiteSpace(selectedEvent.NationalFederation))
                records.AddRange(await DownloadJuniorRecordType("NR", "National", country: selectedEvent.NationalFederation));
            if (records.Count == 0) return 0;
            await Execute(() => SyncMissingTracks(records), "Sync missing Tracks from Records");
            await Execute(() => SyncMissingSkaters(records), "Sync missing Skaters from Records");
            return await _handler.HandleAsync(new SaveApiRecordListCommand(records.ToArray()));
        }

        private async Task<List<ApiRecord>> DownloadJuniorRecordType(string type, string label,
            int? trackId = null, string country = null)
        {
            var records = new List<ApiRecord>();
            // The level is fixed to junior and paging starts at page 1.
            var filter = new ApiRecordFilter { RecordType = type, Level = "J", TrackId = trackId,
                Country = country, Page = 1 };
            ApiGenericPaginatedList<ApiRecord> db;
            do
            {
                db = await _resultApiClient.RecordListEndPointAsync(filter);
                // The results are checked again on the client for level, type, track and country.
                // For world records only the distance and gender pairs accepted by
                // IsJuniorWorldRecordDistance are kept.
                records.AddRange(db.Results.Where(record => record.Level == "J" && record.Type == type
                    && (!trackId.HasValue || record.Track == trackId)
                    && (country is null || string.Equals(record.Country, country, StringComparison.OrdinalIgnoreCase))
                    && (type != "WR" || IsJuniorWorldRecordDistance(record.Distance, record.Skater?.Gender))));
                filter.Page = filter.Page + 1;
            } while (!string.IsNullOrWhiteSpace(db.Next));
            AddLogEntry($"[API] Downloaded {records.Count} Junior {label} Records");
            return records;
        }

        /// <summary>
        /// Accepts 500, 1000, 1500 and 3000 m for gender F or M, and 5000 m only for M. Everything
        /// else is rejected. Example: ID_5000 with gender F gives false, and a null gender always
        /// gives false.
        /// </summary>
        private static bool IsJuniorWorldRecordDistance(string distance, string gender) => distance switch
        {
            "ID_500" or "ID_1000" or "ID_1500" or "ID_3000" => gender is "F" or "M",
            "ID_5000" => gender == "M",
            _ => false
        };

        /// <summary>
        /// A null level means senior team records and "J" means junior ones. The list returned for
        /// world records is also the accumulator for track and national records.
        /// </summary>
        private async Task<int> ExecuteDownloadTeamRecords(ApiEvent selectedEvent, string level)
        {
            var result = await DownloadTeamRecordType("WR", level);
            List<ApiTeamRecord> records = result;
            if (selectedEvent.Track > 0)
            {
                result = await DownloadTeamRecordType("TR", level, selectedEvent.Track);
                records.AddRange(result);
            }

            if (!string.IsNullOrWhiteSpace(selectedEvent.NationalFederation))
            {
                result = await DownloadTeamRecordType("NR", level, country: selectedEvent.NationalFederation);
                records.AddRange(result);
            }

            var resultType = level == "J" ? "Junior Team Records" : "Team Records";
            AddLogEntry($"[API] Downloaded {records.Count} {resultType} from server");

            var command = new SaveApiTeamRecordListCommand(records.ToArray());
            return await _handler.HandleAsync(command);
        }

        private async Task<List<ApiTeamRecord>> DownloadTeamRecordType(string type, string level, int? trackId = null,
            string country = null)
        {
            var normalized = await _resultApiClient.TeamRecordListEndPointAsync(type, trackId, country, level);
            // With a null level it keeps every record not marked junior and checks nothing else.
            // With a level it also requires matching type, track id and country, where the country
            // comparison ignores case.
            return level is null
                ? normalized.Where(record => record.Level != "J").ToList()
                : normalized.Where(record => record.Level == level
                    && record.Type == type
                    && (!trackId.HasValue || record.Track?.Id == trackId)
                    && (country is null || string.Equals(record.Country, country, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>
        /// Requests world, track and national records for six fixed distances, one request each, 18
        /// in all, and keeps only records not marked junior. It then syncs missing tracks and
        /// skaters and saves everything.
        /// </summary>
        private async Task<int> ExecuteDownloadRecord(ApiEvent selectedEvent)
        {
            string[] distances = ["ID_500", "ID_1000", "ID_1500", "ID_3000", "ID_5000", "ID_10000"];
            var records = new List<ApiRecord>();
            AddLogEntry("[API] Downloading World Records");
            foreach (var distance in distances)
            {
                var db = await _resultApiClient.RecordListEndPointAsync(new ApiRecordFilter { RecordType = "WR", Distance = distance, Actual = true });
                records.AddRange(db.Results.Where(record => record.Level != "J"));
            }

            AddLogEntry("[API] Downloading Track Records");
            foreach (var distance in distances)
            {
                var db = await _resultApiClient.RecordListEndPointAsync(new ApiRecordFilter { RecordType = "TR", TrackId = selectedEvent.Track, Distance = distance, Actual = true });
                records.AddRange(db.Results.Where(record => record.Level != "J"));
            }

            AddLogEntry("[API] Downloading National Records");
            foreach (var distance in distances)
            {
                var db = await _resultApiClient.RecordListEndPointAsync(new ApiRecordFilter { RecordType = "NR", Country = selectedEvent.NationalFederation, Distance = distance, Actual = true });
                records.AddRange(db.Results.Where(record => record.Level != "J"));
            }
            AddLogEntry($"[API] Downloaded {records.Count} Records from server");

            await Execute(async () => await SyncMissingTracks(records), "Sync missing Tracks from Records");
            await Execute(async () => await SyncMissingSkaters(records), "Sync missing Skaters from Records");
            
            var command = new SaveApiRecordListCommand(records.ToArray());
            return await _handler.HandleAsync(command);
        }

        /// <summary>
        /// Collects the distinct track ids used by the records and removes those already stored as
        /// a local ApiId. It fetches each remaining track and saves it. Returns the summed handler
        /// counts.
        /// </summary>
        private async Task<int> SyncMissingTracks(List<ApiRecord> records)
        {
            var count = 0;
            using var context = _appContext.GetDbContext();
            {
                // Sync any missing tracks
                var tracks = records.Where(x => x.Track.HasValue).Select(x => x.Track.Value).Distinct().ToList();
                // Only tracks that have an ApiId take part, so local tracks without one never
                // count as present.
                var dbTracks = await context.Set<Track>().Where(x => x.ApiId.HasValue).Select(x => x.ApiId!.Value).ToListAsync();
                var missingTracks = tracks.Except(dbTracks);
                foreach (var trackId in missingTracks)
                {
                    var apiTrack = await _resultApiClient.TrackDetailEndPointAsync(trackId);
                    count += await _handler.HandleAsync(new SaveApiTrackCommand(apiTrack));
                }
            }
            return count;
        }

        /// <summary>
        /// Collects the records' skaters and looks up which of their ids already exist locally as
        /// ApiId. It fetches and saves the full detail of each skater not found. Returns the summed
        /// handler counts.
        /// </summary>
        private async Task<int> SyncMissingSkaters(List<ApiRecord> records)
        {
            var count = 0;
            using var context = _appContext.GetDbContext();
            {
                // Sync any missing Skaters
                var apiSkaters = records.Select(x => x.Skater).Distinct().ToList();
                var apiSkaterIds = apiSkaters.Select(x => x.Id);

                // A null ApiId becomes 0 before the Contains test, so local skaters without an
                // ApiId only match an API id of 0.
                var dbSkaters = await context.Set<Skater>().Where(x => apiSkaterIds.Contains(x.ApiId ?? 0)).Select(x => x.ApiId).ToListAsync();
                var missingSkaters = apiSkaters.Where(x => dbSkaters.All(y => y != x.Id));
                foreach (var apiSkater in missingSkaters)
                {
                    var skater = await _resultApiClient.SkaterDetailEndPointAsync(apiSkater.Id);
                    count += await _handler.HandleAsync(new SaveApiSkaterCommand(skater));
                }
            }
            return count;
        }

        private async Task<int> ExecuteDownloadCompetition(ApiCompetition competition, string isuId)
        {
            var command = new SaveApiCompetitionCommand(isuId, competition);
            return await _handler.HandleAsync(command);
        }

        /// <summary>
        /// Saves each competition in the list already loaded into Competitions without fetching it
        /// again, and returns the sum of the handler counts.
        /// </summary>
        private async Task<int> ExecuteDownloadCompetitionList()
        {
            var count = 0;
            var isuId = SelectedEvent.IsuId;
            foreach (ApiCompetition competitions in Competitions)
            {
                AddLogEntry($"[App] Download Competition {competitions.ScheduleNumber}: {competitions.Title}");
                count += await ExecuteDownloadCompetition(competitions, isuId);
            }
            return count;
        }

        /// <summary>
        /// Fetches the event's competition list again and gathers the referee and starter ids.
        /// Nulls are dropped, and Union removes ids that appear in both roles. One detail request
        /// is made per official, and all are saved together.
        /// </summary>
        private async Task<int> ExecuteDownloadOfficials()
        {
            var competitions = await _resultApiClient.CompetitionListEndPointAsync(SelectedEvent.IsuId);
            var referees = competitions.Select(x => x.Referee).Distinct().Where(x => x != null);
            var starters = competitions.Select(x => x.Starter).Distinct().Where(x => x != null);
            var officialIds = referees.Union(starters).ToList();
            var officials = new List<ApiOfficial>();
            foreach (var id in officialIds)
            {
                officials.Add(await _resultApiClient.OfficialDetailEndPointAsync(id!.Value));
            }

            var command = new SaveApiOfficialsCommand(officials.ToArray());
            return await _handler.HandleAsync(command);
        }
        
        /// <summary>
        /// Runs one worker and logs its start and the count it returns. Any exception is caught and
        /// logged with its message, and the method then returns normally, so callers continue with
        /// their next step.
        /// </summary>
        private async Task Execute(Func<Task<int>> action, string commandName)
        {
            AddLogEntry($"[App] {commandName} Starting");
            try
            {
                var count = await action();
                AddLogEntry($"[App] {commandName} Saved {count} Records");
            }
            catch (Exception e)
            {
                AddLogEntry($"[App] {commandName} Error: " + e.Message);
            }
        }

        /// <summary>
        /// Fetches the competitor skater list and saves it under the event's IsuId.
        /// </summary>
        private async Task<int> ExecuteDownloadCompetitors()
        {
            var isuId = SelectedEvent.IsuId;
            var list = await _resultApiClient.CompetitorSkaterListEndPointAsync(SelectedEvent.IsuId);
            var command = new SaveApiCompetitorListCommand(isuId, list.ToArray());
            return await _handler.HandleAsync(command);
        }

        /// <summary>
        /// Maps the results of the selected competition to start list items, choosing the save
        /// command by competition type. Other types save nothing and return 0.
        /// </summary>
        private async Task<int> ExecuteDownloadStartList()
        {
            var isuId = SelectedEvent.IsuId;
            var scheduleNumber = SelectedCompetition.ScheduleNumber;
            switch (SelectedCompetition.CompetitionType())
            {
                case ApiCompetitionType.Individual:
                    // Select is lazy here; the API results are mapped when ToArray runs in the
                    // save call below.
                    var startListItem = (await _resultApiClient.ResultListEndPointAsync<ApiIndividualResult>(SelectedEvent.IsuId, SelectedCompetition.ScheduleNumber)).Select(x => new StartListItem
                    {
                        Armband = (Armbands)x.ArmbandToInt,
                        Cnr = x.Cnr,
                        StartNumber = x.StartNumber
                    });   
                    AddLogEntry("[App] Saving Start List");
                    return await _handler.HandleAsync(new SaveStartListCommand(isuId,
                        scheduleNumber, startListItem.ToArray()));
                case ApiCompetitionType.MassStart:
                    // Mass start numbers are assigned here: entries are sorted by cap number (null
                    // first), then Cnr, and numbered from 1. Example: caps 7, 3 and null give
                    // start numbers 3, 2 and 1, and the null cap is saved as 0.
                    var massStart = (await _resultApiClient.ResultListEndPointAsync<ApiMassStartResult>(SelectedEvent.IsuId, SelectedCompetition.ScheduleNumber))
                        .OrderBy(x => x.CapNumber).ThenBy(x => x.Cnr)
                        .Select((x, index) => new MsStartListItem
                    {
                        CapNumber = x.CapNumber ?? 0,
                        Cnr = x.Cnr,
                        StartNumber = index + 1,
                    }).ToArray();
                    AddLogEntry("[App] Saving Start List");
                    return await _handler.HandleAsync(new SaveMsStartListCommand(isuId,
                        scheduleNumber, massStart));
                case ApiCompetitionType.TeamPursuit:
                case ApiCompetitionType.TeamSprint:
                case ApiCompetitionType.TeamRelay:
                    var teamStartlistItem = (await _resultApiClient.ResultListEndPointAsync<ApiTeamResult>(SelectedEvent.IsuId, SelectedCompetition.ScheduleNumber)).Select(x => new StartListItem
                    {
                        Armband = (Armbands)x.ArmbandToInt,
                        Cnr = x.Cnr,
                        StartNumber = x.StartNumber
                    });   
                    AddLogEntry("[App] Saving Start List");
                    return await _handler.HandleAsync(new SaveTeamStartListCommand(isuId,
                        scheduleNumber, teamStartlistItem.ToArray()));
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Only individual and mass start results are saved; team competitions report 0 records.
        /// Event and competition are captured before the fetch, so the results are saved under the
        /// competition they were fetched for.
        /// </summary>
        private async Task<int> ExecuteDownloadResults()
        {
            var isuId = SelectedEvent.IsuId;
            var scheduleNumber = SelectedCompetition.ScheduleNumber;
            switch (SelectedCompetition.CompetitionType())
            {
                case ApiCompetitionType.Individual:
                    var individualResults = await _resultApiClient.ResultListEndPointAsync<ApiIndividualResult>(SelectedEvent.IsuId, SelectedCompetition.ScheduleNumber);
                    var saveIndividual = new SaveApiIndividualResultsCommand(isuId, scheduleNumber, individualResults.ToArray());
                    return await _handler.HandleAsync(saveIndividual);
                case ApiCompetitionType.MassStart:
                    var massStartResults = await _resultApiClient.ResultListEndPointAsync<ApiMassStartResult>(SelectedEvent.IsuId, SelectedCompetition.ScheduleNumber);
                    var saveMassStart = new SaveApiMassStartResultsCommand(isuId, scheduleNumber, massStartResults.ToArray());
                    return await _handler.HandleAsync(saveMassStart);
                case ApiCompetitionType.TeamPursuit:
                case ApiCompetitionType.TeamSprint:
                case ApiCompetitionType.TeamRelay:
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Saves the event's track first and then the event, and returns the sum of both handler
        /// counts.
        /// </summary>
        private async Task<int> ExecuteDownloadEvent()
        {
            var selectedEvent = SelectedEvent;
            var track = await _resultApiClient.TrackDetailEndPointAsync(SelectedEvent.Track);
            var saveTrackCmd = new SaveApiTrackCommand(track);
            var resultTrack = await _handler.HandleAsync(saveTrackCmd);
            var saveCmd = new SaveApiEventCommand(selectedEvent);
            var resultEvent = await _handler.HandleAsync(saveCmd);
            return resultTrack + resultEvent;
        }

        private void AddLogEntry(string message)
        {
            // Inserts at index 0, so the newest entry is always first in Log.
            Log.Insert(0, new LogEntry { DateTime = DateTime.Now, Message = message });
        }
        
        /// <summary>
        /// Reloads the event list from scratch. It reads local seasons, fetches catalog pages until
        /// the current season is covered, replaces the rows and the view, and restores the earlier
        /// selection when it still matches the filter. Errors are stored in _eventError and shown
        /// through EventStatus.
        /// </summary>
        public async Task LoadEventsAsync()
        {
            if (_dialogClosed) return;
            var version = ++_eventLoadVersion;
            IsLoadingEvents = true;
            _eventError = null;
            RaisePropertyChanged(nameof(EventStatus));
            AddLogEntry("[API] Loading API events");
            try
            {
                List<Season> seasons = [];
                try
                {
                    // Failing to read local seasons does not stop the load; it logs the error and
                    // continues with an empty season list.
                    using (var context = _appContext.GetDbContext())
                    {
                        seasons = await context.Set<Season>().AsNoTracking().ToListAsync();
                    }
                }
                catch (Exception ex)
                {
                    if (_dialogClosed || version != _eventLoadVersion) return;
                    AddLogEntry("[App] Could not load local seasons: " + ex.Message);
                }

                var service = new ApiEventCatalogService(_resultApiClient);
                var catalog = await service.LoadAsync(seasons);
                if (_dialogClosed || version != _eventLoadVersion) return;
                var seasonStart = ApiEventSeason.CreateStandard(DateTime.Today).Start;
                var loadedPages = new HashSet<string>();
                // Keeps fetching while a next page exists and no loaded row starts before the
                // current standard season. Example: page 1 holds only current-season events, so
                // page 2 is fetched; page 2 has an event from the last season, so the loop stops.
                while (!string.IsNullOrWhiteSpace(catalog.Next) && !catalog.Rows.Any(x => x.Start < seasonStart))
                {
                    var pageUri = catalog.Next!;
                    // Add returns false for a URI already fetched. The exception is caught below
                    // and becomes the shown error.
                    if (!loadedPages.Add(pageUri)) throw new InvalidOperationException("The API returned a repeated event page.");
                    var nextPage = await service.LoadAsync(seasons, pageUri);
                    if (_dialogClosed || version != _eventLoadVersion) return;
                    if (!string.IsNullOrWhiteSpace(nextPage.Next) && loadedPages.Contains(nextPage.Next!))
                        throw new InvalidOperationException("The API returned a repeated event page.");
                    // Rows are de-duplicated by event id, because ids.Add returns false for an id
                    // already present.
                    var ids = new HashSet<int>(catalog.Rows.Select(x => x.Event.Id));
                    catalog.Rows.AddRange(nextPage.Rows.Where(x => ids.Add(x.Event.Id)));
                    catalog.Next = nextPage.Next;
                    catalog.Total = nextPage.Total;
                }
                // Remembers the event chosen before the reload, falling back to the application's
                // selected event.
                var selectedIsuId = SelectedEvent?.IsuId ?? _appContext.SelectedEvent?.IsuId;
                _eventSeasons = seasons;
                _eventRows = new ObservableCollection<ApiEventRow>(catalog.Rows);
                _nextEventPage = catalog.Next;
                _totalEventCount = catalog.Total;
                _loadedEventPages.Clear();
                _loadedEventPages.UnionWith(loadedPages);
                UpdateSeasons();
                // The filter delegate calls MatchesEvent, so it always uses the current search
                // text and season.
                Events = new ListCollectionView(_eventRows) { Filter = item => MatchesEvent((ApiEventRow)item) };
                RaisePropertyChanged(nameof(Events));
                // Clearing first resets competition state. Restoring the event then counts as a
                // change, so its competitions load again.
                SelectedEvent = null;
                // Only a row with the remembered IsuId that passes the current filter is selected.
                // Otherwise the selection stays empty.
                SelectedEventRow = _eventRows.FirstOrDefault(x => x.IsuId == selectedIsuId && MatchesEvent(x));
                RefreshEvents();
                AddLogEntry("[API] Finished loading API Events");
            }
            catch (Exception ex)
            {
                // An overtaken load, or one that finishes after close, drops its error silently.
                if (_dialogClosed || version != _eventLoadVersion) return;
                _eventError = string.Format(_rm.GetString("ApiEventsError"), ex.Message);
                AddLogEntry($"[API] Failed to load API Events: {ex.Message}");
            }
            finally
            {
                // Only the current load clears the loading flag, because a newer load owns it.
                if (!_dialogClosed && version == _eventLoadVersion)
                {
                    IsLoadingEvents = false;
                    RaisePropertyChanged(nameof(EventStatus));
                }
            }
        }

        /// <summary>
        /// Only adds entries: the all-seasons label, then the current season, then each row's
        /// season from newest to oldest. Entries are never removed. If the selected season is
        /// missing, such as null on first load, it switches to all seasons, which re-filters the
        /// view.
        /// </summary>
        private void UpdateSeasons()
        {
            if (!Seasons.Contains(AllSeasonsLabel)) Seasons.Add(AllSeasonsLabel);
            var currentSeason = ApiEventSeason.GetName(DateTime.Today, DateTime.Today, _eventSeasons);
            if (!Seasons.Contains(currentSeason)) Seasons.Add(currentSeason);
            foreach (var season in _eventRows.OrderByDescending(x => x.Start).Select(x => x.Season).Distinct())
                if (!Seasons.Contains(season)) Seasons.Add(season);
            if (!Seasons.Contains(SelectedSeason)) SelectedSeason = AllSeasonsLabel;
        }

        /// <summary>
        /// Fetches the next page and appends its new rows to the same collection, so the view
        /// updates in place. Returns true only when the page was applied. A full reload started
        /// meanwhile raises the version, so this page is discarded.
        /// </summary>
        public async Task<bool> LoadMoreEventsAsync()
        {
            if (!LoadMoreEventsCommand.CanExecute()) return false;
            var pageUri = _nextEventPage!;
            var version = ++_eventLoadVersion;
            IsLoadingEvents = true;
            _eventError = null;
            RaisePropertyChanged(nameof(EventStatus));
            try
            {
                var next = await new ApiEventCatalogService(_resultApiClient).LoadAsync(_eventSeasons, pageUri);
                if (_dialogClosed || version != _eventLoadVersion) return false;
                // Rejects a next link that points at the page just fetched or at any earlier page,
                // so the list cannot loop.
                if (!string.IsNullOrWhiteSpace(next.Next) && (next.Next == pageUri || _loadedEventPages.Contains(next.Next!)))
                    throw new InvalidOperationException("The API returned a repeated event page.");
                var existingIds = new HashSet<int>(_eventRows.Select(x => x.Event.Id));
                foreach (var row in next.Rows.Where(x => existingIds.Add(x.Event.Id)))
                    _eventRows.Add(row);
                // The page is recorded as loaded only after its rows were applied.
                _loadedEventPages.Add(pageUri);
                _nextEventPage = next.Next;
                _totalEventCount = next.Total;
                UpdateSeasons();
                NotifyEventCounts();
                return true;
            }
            catch (Exception ex)
            {
                if (_dialogClosed || version != _eventLoadVersion) return false;
                _eventError = string.Format(_rm.GetString("ApiEventsMoreError"), ex.Message);
                AddLogEntry($"[API] Failed to load more events: {ex.Message}");
                return false;
            }
            finally
            {
                if (!_dialogClosed && version == _eventLoadVersion)
                {
                    IsLoadingEvents = false;
                    RaisePropertyChanged(nameof(EventStatus));
                }
            }
        }

        /// <summary>
        /// A null IsuId leaves Competitions null. A current load also restores the application's
        /// selected competition by schedule number, but only when the application's selected event
        /// is this event.
        /// </summary>
        private async Task LoadApiCompetitions(string isuId, int loadVersion)
        {
            if (isuId == null) return;
            var competitions = await _resultApiClient.CompetitionListEndPointAsync(isuId);
            if (_dialogClosed || loadVersion != _competitionLoadVersion) return;
            _competitionListIsuId = isuId;
            Competitions = new CollectionView(competitions);
            RaisePropertyChanged(nameof(Competitions));

            if (_appContext.SelectedCompetition != null)
            {
                if (_appContext.SelectedEvent?.IsuId == isuId)
                {
                    SelectedCompetition = competitions.FirstOrDefault(x =>
                        x.ScheduleNumber == _appContext.SelectedCompetition.ScheduleNumber);
                }
            }

            UploadResultsCommand.RaiseCanExecuteChanged();
        }

        public string Title { get; private set; }
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() => true;
        /// <summary>
        /// Raising both version counters makes every in-flight event and competition load discard
        /// its result. It also disables loading more events.
        /// </summary>
        public void OnDialogClosed() { _dialogClosed = true; _eventLoadVersion++; _competitionLoadVersion++; LoadMoreEventsCommand.RaiseCanExecuteChanged(); }

        /// <summary>
        /// async void: LoadEventsAsync catches its own errors. The dialog state is reset on each
        /// open before the event list loads.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Title = parameters.GetValue<string>("title");
            _dialogClosed = false;
            DownloadJuniorRecords = false;
            IsEventSelectorExpanded = string.IsNullOrWhiteSpace(_appContext.SelectedEvent?.IsuId);
            await LoadEventsAsync();
        }
    }
}
