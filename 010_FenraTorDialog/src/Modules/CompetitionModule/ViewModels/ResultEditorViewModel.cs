/*
 * Drives a dialog that edits one competition's results: it loads an overview snapshot into an edit
 * session, loads clock sources and their laps on demand, stages source edits, saves them as one
 * batch, and can start a full or single-result recalculation. Selection setters start those loads
 * unless _suppressBrowsing is set, which lets code change several selections and then run one
 * ordered load itself. Each asynchronous load keeps a generation number and drops its result if a
 * newer load or session replacement has bumped it meanwhile. StateChanged pushes the _busy,
 * _transitioning and _mustRefresh gates to the bindings and commands.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.Dialog.Modules.CompetitionModule.ResultEditor;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

/// <summary>
/// Coordinates loaded canonical projections, captured sources, time editing,
/// saved results and persisted override status.
/// </summary>
public class ResultEditorViewModel : ViewModel, IDialogAware
{
	private readonly IFenraTorContext _appContext;
	private readonly IResultEditorDataService _reader;
	private readonly IClockMeasurementEditService _editor;
	private readonly IResultCalculationService _calculation;
	private readonly IResultEditorSessionBridge _bridge;
	private readonly IResultEditorInteraction _interaction;
	/// <summary>
	/// Replaced whole on load, save, discard and rebase through SetSession, which moves the Changed
	/// subscription so only the current session refreshes command state.
	/// </summary>
	private ResultEditorEditSession? _session;
	private EditorCompetition? _competition;
	private EditorClock? _clock;
	private EditorCanonicalResult? _result;
	private EditorCanonicalLap? _lap;
	private ClockResultEditorRow? _source;
	private ClockLapEditorRow? _sourceLap;
	private ICollectionView? _sourceView;
	private ICollectionView? _resultsView;
	private readonly CancellationTokenSource _lifetime = new();
	/// <summary>
	/// Together with _loadingLaps this drives IsSourceLoading, which disables editing and saving
	/// while either scoped query is running.
	/// </summary>
	private bool _loadingSources;
	private bool _loadingLaps;
	/// <summary>
	/// While true, the selection setters skip their fire-and-forget loads, so callers can set a
	/// selection and then await a single load themselves instead of racing one started by the
	/// setter.
	/// </summary>
	private bool _suppressBrowsing;
	/// <summary>
	/// Generation counters: each load increments its counter, remembers the value, and discards its
	/// result if the counter has moved by the time the query returns. For example, selecting result
	/// A starts generation 5; selecting B before A returns starts 6, so A's rows are dropped.
	/// </summary>
	private int _sourceGeneration;
	private int _lapGeneration;
	private EditorOrder _resultsOrder;
	private EditorOrder _sourceOrder;
	/// <summary>
	/// _busy marks save, refresh and initial load; _transitioning marks flows that may call
	/// SaveAsync through ResolveDirtyAsync. Both make IsBusy true, but SaveAsync only checks _busy
	/// so it can still run inside a transition.
	/// </summary>
	private bool _busy;
	private bool _transitioning;
	/// <summary>
	/// Set just before RequestClose so the CanCloseDialog call that follows the close request is
	/// allowed through without asking again.
	/// </summary>
	private bool _closeApproved;
	/// <summary>
	/// Set when the database changed but the view could not be reloaded (save committed without a
	/// snapshot, or reload failed after recalculation). It blocks editing, saving, recalculation
	/// and competition switching until RefreshAsync replaces the session.
	/// </summary>
	private bool _mustRefresh;
	private int _loadGeneration;
	private string? _status;

	public ResultEditorViewModel(
		IFenraTorContext appContext,
		IResultEditorDataService reader,
		IClockMeasurementEditService editor,
		IResultCalculationService calculation,
		IResultEditorSessionBridge bridge,
		IResultEditorInteraction interaction)
	{
		_appContext = appContext;
		_reader = reader;
		_editor = editor;
		_calculation = calculation;
		_bridge = bridge;
		_interaction = interaction;

		// Every command runs through RunAsync, so a failure becomes StatusMessage text instead of
		// an unobserved exception from an async lambda.
		SaveCommand = new DelegateCommand(async () => await RunAsync(SaveAsync), () => CanSave);
		RefreshCommand = new DelegateCommand(async () => await RunAsync(RefreshAsync),
			() => !IsBusy && _competition is not null);
		RecalculateCommand = new DelegateCommand(async () => await RunAsync(RecalculateAsync),
			() => !IsBusy && _competition is not null && !_mustRefresh);
		RecalculateSelectedCommand = new DelegateCommand(async () => await RunAsync(RecalculateSelectedAsync),
			() => CanRecalculateSelected);
		DeleteClockLapCommand = new DelegateCommand(StageClockLapDeletion,
			() => IsEditingEnabled && _source?.CanDeleteLap(_sourceLap) == true);
		ResetClockResultCommand = new DelegateCommand(async () => await RunAsync(StageClockResultResetAsync),
			() => IsEditingEnabled && _source?.CanReset == true);
		RebaseCommand = new DelegateCommand(async () => await RunAsync(RebaseAsync),
			() => !IsBusy && _session?.HasConflicts == true);
		CloseCommand = new DelegateCommand(async () => await RunAsync(CloseAsync), () => !IsBusy);
		// Runs synchronously without RunAsync; the predicate below guarantees _source is set and
		// its laps are loaded, which is why the null-forgiving operators hold.
		AddMissingLapsCommand = new DelegateCommand(() =>
		{
			_source!.AddMissingLaps(_session!.Snapshot.Configuration.DistanceId);
			RaisePropertyChanged(nameof(ClockLaps));
		}, () => IsEditingEnabled && _source?.HasLoadedLaps == true && !_source.IsResetStaged);
	}

	public string Title { get; private set; } = EditorText.Get("ResultEditorTitle");
	public ObservableCollection<EditorCompetition> Competitions { get; } = [];
	public ObservableCollection<EditorClock> Clocks { get; } = [];
	/// <summary>
	/// The leading null entry gives the status list a choice with no status next to the six
	/// concrete values.
	/// </summary>
	public EditorStatusOption[] StatusOptions { get; } = [.. new ResultStatus?[]
		{
			null, ResultStatus.Finished, ResultStatus.DidNotStart, ResultStatus.DidNotFinish,
			ResultStatus.Disqualified, ResultStatus.Withdrawn, ResultStatus.Eliminated
		}
		.Select(status => new EditorStatusOption(status))];
	public DelegateCommand SaveCommand { get; }
	public DelegateCommand RefreshCommand { get; }
	public DelegateCommand RecalculateCommand { get; }
	public DelegateCommand RecalculateSelectedCommand { get; }
	public DelegateCommand DeleteClockLapCommand { get; }
	public DelegateCommand ResetClockResultCommand { get; }
	public DelegateCommand RebaseCommand { get; }
	public DelegateCommand CloseCommand { get; }
	public DelegateCommand AddMissingLapsCommand { get; }
	public EditorOrderOption[] OrderOptions { get; } = [.. Enum.GetValues<EditorOrder>()
		.Cast<EditorOrder>()
		.Select(order => new EditorOrderOption(order))];

	public EditorOrder ResultsOrder
	{
		get => _resultsOrder;
		set { if (SetProperty(ref _resultsOrder, value)) ApplyOrder(_resultsView, value); }
	}

	public EditorOrder ClockResultsOrder
	{
		get => _sourceOrder;
		set { if (SetProperty(ref _sourceOrder, value)) ApplyOrder(_sourceView, value); }
	}

	private bool _filterToSelectedResult = true;

	/// <summary>
	/// Changing the filter reloads the source scope from the reader, because the query itself is
	/// restricted to the selected result when the filter is on.
	/// </summary>
	public bool FilterToSelectedResult
	{
		get => _filterToSelectedResult;
		set
		{
			if (SetProperty(ref _filterToSelectedResult, value) && !_suppressBrowsing)
				RunAsync(LoadSourceScopeAsync);
		}
	}

	public bool IsSourceLoading => _loadingSources || _loadingLaps;
	public bool IsBusy => _busy || _transitioning;
	public bool IsEditingEnabled => !IsBusy && !IsSourceLoading && !_mustRefresh;
	/// <summary>
	/// Saving also requires a dirty session with no validation errors and no unresolved conflicts;
	/// conflicts are cleared by RebaseCommand or by refreshing.
	/// </summary>
	public bool CanSave => !IsBusy && !IsSourceLoading && !_mustRefresh && _session?.IsDirty == true && !_session.HasErrors
		&& !_session.HasConflicts;

	/// <summary>
	/// Recalculating one result is offered for every distance but the mass start, whose results
	/// depend on each other.
	/// </summary>
	private bool CanRecalculateSelected => IsEditingEnabled && _result is not null
		&& _session?.Snapshot.Configuration.DistanceId is { } distanceId
		&& new DAL.Entities.Distance(distanceId).DistanceType is DAL.Entities.DistanceType.IndividualDistance
			or DAL.Entities.DistanceType.TeamSprint or DAL.Entities.DistanceType.TeamRelay
			or DAL.Entities.DistanceType.TeamPursuit;

	public bool HasChanges => _session?.IsDirty == true;
	public ResultEditorEditSession? Session => _session;

	public string? StatusMessage
	{
		get => _status;
		private set => SetProperty(ref _status, value);
	}

	public string PendingRecalculationMessage
	{
		get
		{
			// Lists the names of results in the current competition whose sources were deleted or
			// reset by a save but not yet recalculated. IDs no longer present in Results are
			// skipped, and an empty string hides the message.
			if (_session is null || !_pendingRecalculations.TryGetValue(_session.Snapshot.CompetitionId, out var ids))
				return string.Empty;
			var names = Results.Where(result => ids.Contains(result.ResultId))
				.Select(result => result.Name ?? result.ResultId.ToString()).ToArray();
			return names.Length > 0
				? string.Format(EditorText.Get("ResultEditorSourceRemovalSaved"), string.Join(", ", names))
				: string.Empty;
		}
	}

		/// <summary>
		/// ClockResultIds returned by the most recent scoped source query; the source view filter
		/// shows only rows whose baseline ID is in this set.
		/// </summary>
		private readonly HashSet<int> _visibleSources = [];
		/// <summary>
		/// Keyed by competition ID, so pending result IDs survive switching to another competition
		/// and back within the same dialog.
		/// </summary>
		private readonly Dictionary<int, HashSet<int>> _pendingRecalculations = [];

	public IReadOnlyList<EditorCanonicalResult> Results => _session?.Snapshot.Results ?? [];
	public IReadOnlyList<EditorCanonicalLap> Laps => _result?.Laps ?? [];
	public ICollectionView? ClockResults => _sourceView;
	public ICollectionView? ResultsView => _resultsView;
	public ObservableCollection<ClockLapEditorRow>? ClockLaps => _source?.Laps;

	public EditorCompetition? SelectedCompetition
	{
		get => _competition;
		set
		{
			// The setter does not store the value; SelectCompetitionAsync assigns _competition
			// only after the new overview has loaded, and raises PropertyChanged to snap the
			// combobox back when the switch is refused.
			if (value is not null && !ReferenceEquals(value, _competition)) RunAsync(() => SelectCompetitionAsync(value));
		}
	}

	public EditorClock? SelectedClock
	{
		get => _clock;
		set
		{
			// Refreshing the view first applies the new clock to the local filter at once; the
			// reader query that follows narrows the loaded rows to that clock.
			if (SetProperty(ref _clock, value))
			{
				_sourceView?.Refresh();
				Highlight();
				if (!_suppressBrowsing) RunAsync(LoadSourceScopeAsync);
			}
		}
	}

	public EditorCanonicalResult? SelectedResult
	{
		get => _result;
		set
		{
			// Clearing the lap selection keeps a lap from the previous result from staying
			// highlighted against the new one.
			if (!SetProperty(ref _result, value)) return;
			_lap = null;
			RaisePropertyChanged(nameof(SelectedLap));
			RaisePropertyChanged(nameof(Laps));
			Highlight();
			RecalculateSelectedCommand.RaiseCanExecuteChanged();
			if (!_suppressBrowsing) RunAsync(LoadSourceScopeAsync);
		}
	}

	public EditorCanonicalLap? SelectedLap
	{
		get => _lap;
		set
		{
			if (!SetProperty(ref _lap, value)) return;
			Highlight();
			// Finds the source whose baseline lap is the canonical lap's clock lap; a null
			// selection or a lap with no ClockLapId matches nothing.
			var source = _session?.Sources.FirstOrDefault(candidate =>
				candidate.Laps.Any(lap => lap.Baseline?.ClockLapId == value?.ClockLapId && value?.ClockLapId is not null));
			// Clock ID 0 is the "All clocks" entry, so the source is selected when no clock filter
			// applies or the filter already shows its clock; otherwise only a status message names
			// the clock that hides it.
			if (source is not null && (_clock?.ClockId == 0 || _clock is null || _clock.ClockId == source.ClockId))
			{
				SelectedSource = source;
				SelectedSourceLap = source.Laps.FirstOrDefault(lap => lap.Baseline?.ClockLapId == value!.ClockLapId);
			}
			else if (source is not null) StatusMessage = string.Format(EditorText.Get("ResultEditorFilteredSource"), source.ClockName);
		}
	}

	public ClockResultEditorRow? SelectedSource
	{
		get => _source;
		set
		{
			// Setting a source loads its laps in the background unless browsing is suppressed or
			// the value is null.
			if (!SetProperty(ref _source, value)) return;
			_sourceLap = null;
			RaisePropertyChanged(nameof(ClockLaps));
			RaisePropertyChanged(nameof(SelectedSourceLap));
			AddMissingLapsCommand.RaiseCanExecuteChanged();
			DeleteClockLapCommand.RaiseCanExecuteChanged();
			ResetClockResultCommand.RaiseCanExecuteChanged();
			if (!_suppressBrowsing && value is not null) RunAsync(() => LoadSourceLapsAsync(value));
		}
	}

	public ClockLapEditorRow? SelectedSourceLap
	{
		get => _sourceLap;
		set
		{
			if (SetProperty(ref _sourceLap, value)) DeleteClockLapCommand.RaiseCanExecuteChanged();
		}
	}

	private void StageClockLapDeletion()
	{
		// The command state is checked again because the command can be invoked after the
		// predicate last ran; the selections are captured before SelectedSourceLap is cleared
		// below.
		if (!DeleteClockLapCommand.CanExecute()) return;
		var selectedLap = _sourceLap!;
		var source = _source!;
		source.StageDeleteLap(selectedLap);
		SelectedSourceLap = null;
		StatusMessage = string.Format(EditorText.Get("ResultEditorLapDeletionStaged"),
			selectedLap.Number, source.Name, source.SourceLabel);
	}

	private async Task StageClockResultResetAsync()
	{
		if (!ResetClockResultCommand.CanExecute()) return;
		var source = _source!;
		var hasEdits = source.IsDirty;
		if (hasEdits && !await _interaction.ConfirmReplaceSourceEditsAsync()) return;
		// The confirmation dialog is awaited, so the selection or busy state may have changed
		// meanwhile; the reset is staged only if the same source is still selected and still
		// allowed.
		if (!ReferenceEquals(source, _source) || !ResetClockResultCommand.CanExecute()) return;
		source.StageReset();
		SelectedSourceLap = null;
		StatusMessage = string.Format(EditorText.Get("ResultEditorClockResetStaged"),
			source.Name, source.SourceLabel);
	}

	/// <summary>
	/// Selects a result, keeps the combobox synchronized with the grid,
	/// and reloads the source subtable in one ordered step.
	/// </summary>
	public async Task SelectResultAsync(EditorCanonicalResult result)
	{
		// The setter is told not to start its own load, so the awaited load below is the only one
		// and callers can rely on it being finished when this returns.
		_suppressBrowsing = true;
		try { SelectedResult = result; }
		finally { _suppressBrowsing = false; }
		await LoadSourceScopeAsync();
	}

	/// <summary>
	/// Selects a source and immediately loads only its inner lap table.
	/// </summary>
	public async Task SelectSourceAsync(ClockResultEditorRow? source)
	{
		_suppressBrowsing = true;
		try { SelectedSource = source; }
		finally { _suppressBrowsing = false; }
		// A null source clears the selection without loading anything.
		if (source is not null) await LoadSourceLapsAsync(source);
	}

	private async Task LoadSourceScopeAsync()
	{
		if (_session is null || _competition is null) return;
		// Starting a scope load also invalidates any lap load in flight, since the rows it would
		// fill may be replaced.
		var generation = ++_sourceGeneration;
		_lapGeneration++;
		_loadingLaps = false;
		var session = _session;
		var resultId = FilterToSelectedResult ? _result?.ResultId : null;
		// With the filter on and no result selected there is nothing to query: the visible set is
		// emptied so the source grid shows no rows.
		if (FilterToSelectedResult && resultId is null)
		{
			_loadingSources = false;
			_visibleSources.Clear();
			_sourceView?.Refresh();
			SelectedSource = null;
			StateChanged();
			return;
		}
		// Clock ID 0 stands for "All clocks", so both 0 and no selection query every clock.
		int? clockId = _clock?.ClockId is not (null or 0) ? _clock!.ClockId : null;
		_loadingSources = true;
		StateChanged();
		try
		{
			var loaded = await _reader.LoadClockResultsAsync(
				_competition.EventId, _competition.CompetitionId, resultId, clockId, _lifetime.Token);
			// Stale answers are ignored: a newer scope load, a replaced session or a closed dialog
			// each mean these rows no longer belong here.
			if (generation != _sourceGeneration || !ReferenceEquals(session, _session) || _lifetime.IsCancellationRequested) return;
			var selection = CaptureSelection();
			// The current selection is captured before merging so the source can be reselected by
			// result and clock after the view is rebuilt.
			session.MergeSources(loaded);
			_visibleSources.Clear();
			foreach (var source in loaded) _visibleSources.Add(source.ClockResultId);
			_suppressBrowsing = true;
			try
			{
				_sourceView!.Refresh();
				// Matches by result and clock rather than by object, and only among rows the new
				// query returned.
				SelectedSource = session.Sources.FirstOrDefault(x =>
					x.ResultId == selection.Source?.ResultId && x.ClockId == selection.Source?.ClockId
					&& _visibleSources.Contains(x.Baseline.ClockResultId));
			}
			finally { _suppressBrowsing = false; }
			Highlight();
		}
		finally
		{
			// Only the newest load clears the loading flag; an older load finishing late must not
			// hide the indicator of the one still running.
			if (generation == _sourceGeneration) { _loadingSources = false; StateChanged(); }
		}
	}

	private async Task LoadSourceLapsAsync(ClockResultEditorRow source)
	{
		// A source with ClockResultId 0 has no stored row, so there are no laps to fetch for it.
		if (_session is null || _competition is null || source.Baseline.ClockResultId == 0) return;
		// Laps already loaded are not fetched again while the source has local edits, so a reload
		// cannot overwrite staged changes.
		if (source.HasLoadedLaps && source.IsDirty) return;
		var generation = ++_lapGeneration;
		var session = _session;
		_loadingLaps = true;
		StateChanged();
		try
		{
			var loaded = await _reader.LoadClockLapsAsync(
				_competition.EventId, _competition.CompetitionId, source.Baseline.ClockResultId, _lifetime.Token);
			if (generation != _lapGeneration || !ReferenceEquals(session, _session) || _lifetime.IsCancellationRequested) return;
			session.MergeLaps(loaded);
			RaisePropertyChanged(nameof(ClockLaps));
			Highlight();
		}
		finally
		{
			if (generation == _lapGeneration) { _loadingLaps = false; StateChanged(); }
		}
	}

	private static void ApplyOrder(ICollectionView? view, EditorOrder order)
	{
		// Sorting needs a ListCollectionView; any other view type is left unsorted.
		if (view is ListCollectionView list) list.CustomSort = new EditorOrdering(order);
	}

	public async Task InitializeAsync(int eventId, int competitionId)
	{
		_busy = true; StateChanged();
		try
		{
			foreach (var competition in await _reader.GetCompetitionsAsync(eventId, _lifetime.Token))
				Competitions.Add(competition);
			// Single throws when the requested competition is not among the event's competitions;
			// RunAsync reports that as the status message.
			_competition = Competitions.Single(x => x.CompetitionId == competitionId);
			RaisePropertyChanged(nameof(SelectedCompetition));
			await LoadAsync(_competition);
		}
		finally { _busy = false; StateChanged(); }
	}

	public async Task<bool> SelectCompetitionAsync(EditorCompetition competition)
	{
		if (IsBusy || _mustRefresh) { RaisePropertyChanged(nameof(SelectedCompetition)); return false; }
		_transitioning = true; StateChanged();
		try
		{
			// Pending edits are saved, discarded or kept before loading; cancelling keeps the
			// current competition and its session.
			if (!await ResolveDirtyAsync()) { RaisePropertyChanged(nameof(SelectedCompetition)); return false; }
			await LoadAsync(competition);
			_competition = competition;
			RaisePropertyChanged(nameof(SelectedCompetition));
			return true;
		}
		finally { _transitioning = false; StateChanged(); }
	}

	private async Task LoadAsync(EditorCompetition competition, bool reloadSources = false)
	{
		// When sources are reloaded, the selected source row is remembered so it can be found
		// again in the new session by result and clock.
		var previousSource = reloadSources ? _source : null;
		var generation = ++_loadGeneration;
		var snapshot = await _reader.LoadOverviewAsync(competition.EventId, competition.CompetitionId, _lifetime.Token);
		// A later LoadAsync or a closed dialog makes this snapshot stale, so it is dropped without
		// touching the session.
		if (generation != _loadGeneration || _lifetime.IsCancellationRequested) return;
		SetSession(new ResultEditorEditSession(snapshot));
		if (reloadSources)
		{
			await LoadSourceScopeAsync();
			if (previousSource is not null)
				await SelectSourceAsync(_session!.Sources.FirstOrDefault(x =>
					x.ResultId == previousSource.ResultId && x.ClockId == previousSource.ClockId && _sourceView!.Contains(x)));
		}
		StatusMessage = Describe(snapshot.Issues);
	}

	public async Task<bool> SaveAsync()
	{
		// Checks _busy rather than IsBusy so ResolveDirtyAsync can save while _transitioning is
		// set. Returning false tells callers the edits were not stored.
		if (_busy || _mustRefresh || _session is null || _session.HasErrors || _session.HasConflicts) return false;
		if (!_session.IsDirty) return true;
		_busy = true; StateChanged();
		try
		{
			var batch = _session.BuildBatch();
			// Results whose sources lose laps or are reset are collected before saving, because
			// their canonical results stay outdated until recalculated.
			var deletedIds = batch.Deletions.Select(x => x.Key.ResultId)
				.Concat(batch.Resets.Select(x => x.Key.ResultId)).ToArray();
			var outcome = await _editor.SaveAsync(batch, _lifetime.Token);
			if (!outcome.Committed)
			{
				StatusMessage = Describe(outcome.Issues);
				if (outcome.Status == EditorOperationStatus.Conflict)
				{
					// A conflict means a source changed independently of this
					// editor. Only the captured source snapshots are refreshed;
					// the user's local edit intentions remain intact and every
					// conflicted baseline is marked before any retry.
					var refreshed = await _reader.LoadOverviewAsync(
						_competition!.EventId, _competition.CompetitionId, _lifetime.Token);
					var selection = CaptureSelection();
					// Pending edits in the session remain; only the overview is updated.
					_session.UpdateOverview(refreshed);
					RefreshCollections(selection);
					await LoadSourceScopeAsync();
					foreach (var issue in outcome.Issues.Where(x => x.Key.HasValue))
					{
						var key = issue.Key!.Value;
						var row = _session.Sources.FirstOrDefault(x => x.ResultId == key.ResultId && x.ClockId == key.ClockId);
						// Only "MeasurementChanged" issues carry a current result to compare with;
						// other keyed issues are shown in the status text only.
						if (row is not null && issue.Code == "MeasurementChanged")
							row.CompareRefresh(issue.CurrentResult);
					}
					StateChanged();
				}
				return false;
			}
			// Recorded after a committed save so PendingRecalculationMessage reminds the user
			// which results still need recalculation.
			if (deletedIds.Length > 0)
			{
				if (!_pendingRecalculations.TryGetValue(batch.CompetitionId, out var pending))
					_pendingRecalculations[batch.CompetitionId] = pending = [];
				pending.UnionWith(deletedIds);
				RaisePropertyChanged(nameof(PendingRecalculationMessage));
			}
			if (outcome.Snapshot is not null)
			{
				var resultId = _result?.ResultId;
				// Result and source are remembered by ID because the new session holds new row
				// objects.
				var sourceKey = _source is { } source ? (source.ResultId, source.ClockId) : ((int, int)?)null;
				SetSession(new ResultEditorEditSession(outcome.Snapshot));
				_suppressBrowsing = true;
				try { SelectedResult = Results.SingleOrDefault(x => x.ResultId == resultId); }
				finally { _suppressBrowsing = false; }
				await LoadSourceScopeAsync();
				if (sourceKey is not null)
				{
					var row = _session.Sources.SingleOrDefault(x => x.ResultId == sourceKey.Value.Item1 && x.ClockId == sourceKey.Value.Item2);
					if (row is not null)
					{
						_suppressBrowsing = true;
						try { SelectedSource = row; }
						finally { _suppressBrowsing = false; }
						// Laps of the restored source are reloaded so its lap table matches the
						// saved data.
						await LoadSourceLapsAsync(row);
					}
				}
			}
			else _mustRefresh = true;
			StatusMessage = EditorText.Get(outcome.Snapshot is not null
				? "ResultEditorSourceSaved" : "MeasurementSavedRefreshFailed");
			if (!_mustRefresh && outcome.Snapshot is null) await LoadSourceScopeAsync();
			// True only when the save committed and the editor shows the saved state.
			return !_mustRefresh;
		}
		finally { _busy = false; StateChanged(); }
	}

	public async Task RefreshAsync()
	{
		if (IsBusy || _competition is null) return;
		_busy = true; StateChanged();
		try
		{
			var snapshot = await _reader.LoadOverviewAsync(
				_competition.EventId, _competition.CompetitionId, _lifetime.Token);
			// After a committed save whose snapshot was missing, the old session is discarded
			// entirely; otherwise the overview is updated in place so pending edits and their
			// conflict marks survive.
			if (_mustRefresh) { SetSession(new ResultEditorEditSession(snapshot)); _mustRefresh = false; }
			else
			{
				var selection = CaptureSelection();
				_session!.UpdateOverview(snapshot);
				RefreshCollections(selection);
			}
			await LoadSourceScopeAsync();
			if (_source is not null) await LoadSourceLapsAsync(_source);
			StatusMessage = _session!.HasConflicts
				? EditorText.Get("ResultEditorConflict")
				: Describe(snapshot.Issues);
		}
		finally { _busy = false; StateChanged(); }
	}

	public Task RecalculateAsync() => RecalculateAsync(null);
	/// <summary>
	/// Checked again here because the command can be invoked after its predicate last ran.
	/// </summary>
	public Task RecalculateSelectedAsync() => CanRecalculateSelected ? RecalculateAsync(_result) : Task.CompletedTask;

	private async Task RecalculateAsync(EditorCanonicalResult? selectedResult)
	{
		if (IsBusy || _mustRefresh || _competition is null) return;
		_transitioning = true; StateChanged();
		try
		{
			// Calculation runs on stored data, so pending edits must be saved or discarded first.
			if (!await ResolveDirtyAsync()) return;
			var scopeName = selectedResult?.Name ?? selectedResult?.ResultId.ToString();
			if (!await _interaction.ConfirmRecalculateAsync(
				_appContext.IsMasterClock, _bridge.GetState(_competition.CompetitionId), scopeName)) return;
			var outcome = await _calculation.CalculateAsync(new ResultCalculationRequest
			{
				CompetitionId = _competition.CompetitionId,
				Origin = ResultCalculationOrigin.ExplicitEditor,
				Mode = selectedResult is null ? ResultCalculationMode.FullRebuild : ResultCalculationMode.SelectedResultRebuild,
				ResultId = selectedResult?.ResultId
			}, _lifetime.Token);
			if (!outcome.Committed) { StatusMessage = Describe(outcome.Issues); return; }
			// A full rebuild clears every pending result of the competition; a single rebuild
			// clears only that result.
			if (selectedResult is null) _pendingRecalculations.Remove(_competition.CompetitionId);
			else if (_pendingRecalculations.TryGetValue(_competition.CompetitionId, out var pending))
				pending.Remove(selectedResult.ResultId);
			RaisePropertyChanged(nameof(PendingRecalculationMessage));
			try
			{
				// Uses CancellationToken.None, so this notification is not tied to the dialog's
				// lifetime token.
				await _bridge.CanonicalChangedAsync(_competition.CompetitionId, CancellationToken.None);
				// A single-result rebuild also reloads the source scope so the selected source is
				// shown again.
				await LoadAsync(_competition, selectedResult is not null);
				StatusMessage = selectedResult is null
					? EditorText.Get("ResultEditorRecalculated")
					: string.Format(EditorText.Get("ResultEditorSelectedRecalculated"), scopeName);
			}
			catch (Exception exception)
			{
				// The calculation already committed, so a failed reload leaves the editor out of
				// date; _mustRefresh blocks further edits until RefreshAsync succeeds.
				_mustRefresh = true;
				StatusMessage = EditorText.Get("ResultEditorRecalculatedRefreshFailed")
					+ Environment.NewLine + exception.Message;
			}
		}
		finally { _transitioning = false; StateChanged(); }
	}

	private async Task<bool> ResolveDirtyAsync()
	{
		if (_session?.IsDirty != true) return true;
		var choice = await _interaction.ResolveDirtyAsync();
		if (choice == EditorDirtyChoice.Cancel) return false;
		// Save choice: dirty state is resolved only if the save succeeds, so a failed or
		// conflicting save stops the calling flow.
		if (choice == EditorDirtyChoice.Save) return await SaveAsync();
		// Any other choice discards the edits by starting a clean session on the same snapshot.
		SetSession(new ResultEditorEditSession(_session.Snapshot));
		return true;
	}

	private async Task RebaseAsync()
	{
		if (_session?.HasConflicts != true || IsBusy) return;
		if (await _interaction.ConfirmRebaseAsync())
		{
			// RebaseCorrections yields a new session, which SetSession installs and rebuilds the
			// views for.
			SetSession(_session.RebaseCorrections());
			StatusMessage = EditorText.Get("ResultEditorRebased");
		}
	}

	public async Task CloseAsync()
	{
		if (IsBusy) return;
		_transitioning = true; StateChanged();
		try
		{
			if (!await ResolveDirtyAsync()) return;
			// Set before RequestClose so the CanCloseDialog call it causes returns true at once.
			_closeApproved = true;
			RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
		}
		finally { _transitioning = false; StateChanged(); }
	}

	/// <summary>
	/// A dirty session cannot close directly: CloseAsync asks how to resolve the edits and, if
	/// allowed, raises RequestClose again with _closeApproved set.
	/// </summary>
	public bool CanCloseDialog()
	{
		if (_closeApproved) return true;
		if (IsBusy) return false;
		if (_session?.IsDirty != true) return true;
		RunAsync(CloseAsync);
		return false;
	}

	public void OnDialogOpened(IDialogParameters parameters)
	{
		Title = parameters.GetValue<string>("title") ?? EditorText.Get("ResultEditorTitle");
		RaisePropertyChanged(nameof(Title));
		// Parameters "eventId" and "competitionId" select the competition; loading runs through
		// RunAsync so a failure shows as a status message.
		RunAsync(() => InitializeAsync(parameters.GetValue<int>("eventId"), parameters.GetValue<int>("competitionId")));
	}

	public void OnDialogClosed()
	{
		// Bumping every generation makes any load still awaiting a reply discard its result when
		// it returns.
		_loadGeneration++;
		_sourceGeneration++;
		_lapGeneration++;
		_lifetime.Cancel();
		if (_session is not null) _session.Changed -= OnSessionChanged;
		// Disposed after Cancel so loads still awaiting the token observe the cancellation, which
		// RunAsync then ignores.
		_lifetime.Dispose();
	}

	public event Action<IDialogResult>? RequestClose;

	private void SetSession(ResultEditorEditSession session)
	{
		// Remember the selection presented by the editor before replacing
		// the generic reader snapshot. Restoring actual view-model objects
		// preserves the user's context while giving the new session its
		// own refreshed result, lap, source and source-lap definitions.
		var selection = CaptureSelection();
		if (_session is not null) _session.Changed -= OnSessionChanged;
		_session = session;
		_session.Changed += OnSessionChanged;
		// Invalidate every generation captured before replacement. Without this,
		// an earlier scoped query can finish late and repopulate the replacement
		// session with rows that belong to the previous result filter.
		_sourceGeneration++;
		_lapGeneration++;
		_loadingSources = false;
		_loadingLaps = false;
		_visibleSources.Clear();
		// The visible set is seeded from sources already in the new session, limited to the
		// selected result when that filter is on.
		foreach (var source in session.Sources)
		{
			if (FilterToSelectedResult && source.ResultId != selection.Result?.ResultId) continue;
			_visibleSources.Add(source.Baseline.ClockResultId);
		}
		RefreshCollections(selection);
		StateChanged();
	}

	private void OnSessionChanged(object? sender, EventArgs e) => StateChanged();

	private EditorSelection CaptureSelection() => new(_result, _lap, _source, _sourceLap);

	private void RefreshCollections(EditorSelection selection)
	{
		// Selections are restored programmatically here, so setters must not start their own
		// loads.
		_suppressBrowsing = true;
		try
		{
			var resultId = selection.Result?.ResultId;
			var sourceResult = selection.Source?.ResultId;
			var sourceClock = selection.Source?.ClockId;
			var filter = _clock?.ClockId ?? 0;
			Clocks.Clear(); Clocks.Add(new EditorClock { ClockId = 0, Name = EditorText.Get("ResultEditorAllClocks") });
			foreach (var clock in _session!.Snapshot.Clocks) Clocks.Add(clock);
			// Replacing an existing loaded session can momentarily null _clock.
			// Fall back to All clocks instead of dereferencing the replaced filter.
			_clock = Clocks.FirstOrDefault(x => x.ClockId == filter) ?? Clocks[0];
			RaisePropertyChanged(nameof(SelectedClock));
			_sourceView = CollectionViewSource.GetDefaultView(_session.Sources);
			// A row is shown when its ClockResultId was returned by the last scoped query, it
			// matches the clock filter (0 means all), and, with the result filter on, it belongs
			// to the selected result.
			_sourceView.Filter = item => _visibleSources.Contains(((ClockResultEditorRow)item).Baseline.ClockResultId)
				&& (_clock is null || _clock.ClockId == 0 || ((ClockResultEditorRow)item).ClockId == _clock.ClockId)
				&& (!FilterToSelectedResult || _result is not null && ((ClockResultEditorRow)item).ResultId == _result.ResultId);
			ApplyOrder(_sourceView, _sourceOrder);
			// The results view wraps a new copy of Results, so sorting it does not reorder the
			// snapshot list.
			_resultsView = CollectionViewSource.GetDefaultView(new ObservableCollection<EditorCanonicalResult>(Results));
			ApplyOrder(_resultsView, _resultsOrder);
			RaisePropertyChanged(nameof(ResultsView));
			RaisePropertyChanged(nameof(ClockResults));
			RaisePropertyChanged(nameof(Results));
			RaisePropertyChanged(nameof(PendingRecalculationMessage));
			RaisePropertyChanged(nameof(Session));
			SelectedResult = resultId is null ? null : Results.FirstOrDefault(x => x.ResultId == resultId);
			// Laps are matched by LapId, ignoring 0, and otherwise by number, so a lap whose ID
			// changed is still found.
			if (selection.Lap is not null)
				SelectedLap = Laps.FirstOrDefault(x => x.LapId == selection.Lap.LapId && x.LapId != 0)
					?? Laps.FirstOrDefault(x => x.Number == selection.Lap.Number);
			SelectedSource = _session.Sources.FirstOrDefault(x =>
				x.ResultId == sourceResult && x.ClockId == sourceClock && _sourceView.Contains(x));
			// The source lap is restored by number, and only when the restored source is the same
			// result and clock as before.
			if (SelectedSource is not null && selection.Source is not null
				&& SelectedSource.ResultId == sourceResult && SelectedSource.ClockId == sourceClock
				&& selection.SourceLap is not null)
				SelectedSourceLap = SelectedSource.Laps.FirstOrDefault(x => x.Number == selection.SourceLap.Number);
			Highlight();
		}
		finally { _suppressBrowsing = false; }
	}

	private void Highlight()
	{
		if (_session is null) return;
		foreach (var source in _session.Sources)
		{
			// A source is marked used when its stored ClockResultId is the one the selected result
			// used; unsaved rows with ID 0 are never marked.
			source.IsUsed = source.Baseline.ClockResultId != 0 && source.Baseline.ClockResultId == _result?.UsedClockResultId;
			foreach (var lap in source.Laps)
			{
				// A clock lap is marked used when it backs the selected canonical lap or, with no
				// lap selected, any lap of the selected result.
				lap.IsUsed = lap.Baseline is not null
					&& (_lap?.ClockLapId == lap.Baseline.ClockLapId
						|| (_lap is null && _result?.Laps.Any(x => x.ClockLapId == lap.Baseline.ClockLapId) == true));
				lap.RefreshDuration();
			}
		}
	}

	private void StateChanged()
	{
		RaisePropertyChanged(nameof(IsBusy));
		RaisePropertyChanged(nameof(IsEditingEnabled));
		RaisePropertyChanged(nameof(IsSourceLoading));
		RaisePropertyChanged(nameof(CanSave));
		RaisePropertyChanged(nameof(HasChanges));
		SaveCommand.RaiseCanExecuteChanged(); RefreshCommand.RaiseCanExecuteChanged();
		RecalculateCommand.RaiseCanExecuteChanged(); RebaseCommand.RaiseCanExecuteChanged();
		CloseCommand.RaiseCanExecuteChanged(); AddMissingLapsCommand.RaiseCanExecuteChanged();
		RecalculateSelectedCommand.RaiseCanExecuteChanged();
		DeleteClockLapCommand.RaiseCanExecuteChanged();
		ResetClockResultCommand.RaiseCanExecuteChanged();
	}

	/// <summary>
	/// Builds one line per issue: the localized text for the issue code (a generic failure text
	/// when the code is null), a bracketed result, clock and lap location when the issue has a key,
	/// the previous and current sources when both resolve, and the message.
	/// </summary>
	private string Describe(IEnumerable<ResultEditorIssue> issues)
	{
		return string.Join(
			Environment.NewLine,
			issues.Select(issue => {
				var location = issue.Key is { } key
					? " [" + string.Format(
						EditorText.Get("ResultEditorIssueLocation"),
						_session?.Snapshot.Results.SingleOrDefault(x => x.ResultId == key.ResultId)?.Name
							?? key.ResultId.ToString(),
						_session?.Snapshot.Clocks.SingleOrDefault(x => x.ClockId == key.ClockId)?.Name
							?? key.ClockId.ToString(),
						key.LapNumber) + "]"
				: string.Empty;
			var previousSource = DescribeSource(issue.PreviousClockLapId);
			var currentSource = DescribeSource(issue.ClockLapId);
			var sourceLocation = previousSource is not null && currentSource is not null
				? " " + string.Format(EditorText.Get("ResultEditorIssueSources"), previousSource, currentSource)
				: string.Empty;
			return (EditorText.Get(issue.Code ?? "ResultEditorOperationFailed"))
				+ location + sourceLocation
				+ (string.IsNullOrWhiteSpace(issue.Message) ? string.Empty : ": " + issue.Message);
		}));
	}

	private string? DescribeSource(int? lapId)
	{
		// Null or 0 means no stored lap; lap IDs not found in the snapshot's clock results also
		// give null, which leaves out the source part of the issue line.
		if (lapId is null or 0 || _session is null) return null;
		var source = _session.Snapshot.ClockResults.FirstOrDefault(result => result.Laps.Any(
			lap => lap.ClockLapId == lapId));
		if (source is null) return null;
		var lap = source.Laps.Single(candidate => candidate.ClockLapId == lapId);
		// This names the captured source, not merely the measurement owner.
		// A lap number alone is unsafe because several clocks, starts and
		// runs can contain identical numbers for the same result.
		var clock = _session.Snapshot.Clocks.Single(candidate => candidate.ClockId == source.ClockId).Name;
		return string.Format(EditorText.Get("ResultEditorIssueSourceLocation"), clock, lap.Number);
	}

	/// <summary>
	/// Catch-all used by commands and property setters; cancellation is ignored only when the
	/// dialog is closing, and other exceptions are logged and shown in the status message.
	/// </summary>
	private async Task RunAsync(Func<Task> action)
	{
		try { await action(); }
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
		catch (Exception exception)
		{
			StatusMessage = exception.Message;
			FenraTorEventSource.Log.Error(exception.ToString());
		}
	}

	/// <summary>
	/// Selection remembered across a session replacement; restoring matches these objects by ID or
	/// number rather than by reference.
	/// </summary>
	private sealed record EditorSelection(
		EditorCanonicalResult? Result,
		EditorCanonicalLap? Lap,
		ClockResultEditorRow? Source,
		ClockLapEditorRow? SourceLap);
}
