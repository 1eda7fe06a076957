/*
 * Edits an elimination schedule: the user picks a predefined set and one of its variants and
 * copies it into editable starting count, laps, finalists and rounds, or drops the source to edit
 * a custom schedule. Changes to those numbers, to the Rounds collection or to a round's properties
 * all lead to RefreshCalculatedProperties. That method re-notifies each round's derived target and
 * the computed validity, cadence and change-tracking properties. Validation is recomputed by
 * EliminationSchedule.Validate on every read. Load sets the baseline snapshot that HasChanges
 * compares against.
 */
using Prism.Commands;
using Prism.Mvvm;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.Elimination;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels;

public class EliminationConfigurationViewModel : BindableBase
{
    private EliminationSet? _selectedSet;
    private EliminationSetVariant? _selectedVariant;
    private int _startingSkaterCount;
    private int _totalLaps;
    private int _finalistCount;
    /// <summary>
    /// Set only through SetInputErrors; while true, IsValid is false whatever the schedule
    /// validation says.
    /// </summary>
    private bool _hasInputErrors;
    /// <summary>
    /// Baseline taken at the end of Load; HasChanges compares a fresh capture with it.
    /// </summary>
    private SnapshotValues _loadedValues;

    public EliminationConfigurationViewModel(System.Collections.Generic.IEnumerable<EliminationSet>? sets)
    {
        // A null list gives an empty Sets; sets are sorted by name once, here.
        Sets = new ObservableCollection<EliminationSet>((sets ?? Enumerable.Empty<EliminationSet>())
            .OrderBy(x => x.Name));
        Variants = new ObservableCollection<EliminationSetVariant>();
        Rounds = new ObservableCollection<EditableEliminationRound>();
        // Subscribing before any round is added means every round, including those from Load and
        // Generate, gets its target callback and change hookup.
        Rounds.CollectionChanged += RoundsOnCollectionChanged;
        // Generate is enabled only while a variant is selected; the SelectedVariant setter
        // re-queries this.
        GenerateCommand = new DelegateCommand(Generate, () => SelectedVariant is not null);
        CreateCustomCommand = new DelegateCommand(CreateCustom);
    }

    public ObservableCollection<EliminationSet> Sets { get; }
    public ObservableCollection<EliminationSetVariant> Variants { get; }
    public ObservableCollection<EditableEliminationRound> Rounds { get; }

    public EliminationSet? SelectedSet
    {
        get => _selectedSet;
        set
        {
            // Only a real change rebuilds Variants, ordered by ascending starting skater count;
            // the variant is then cleared, so the user must pick again and Generate is disabled.
            if (!SetProperty(ref _selectedSet, value)) return;
            Variants.Clear();
            foreach (var variant in value?.Variants.OrderBy(x => x.StartingSkaterCount) ?? Enumerable.Empty<EliminationSetVariant>())
                Variants.Add(variant);
            SelectedVariant = null;
        }
    }

    public EliminationSetVariant? SelectedVariant
    {
        get => _selectedVariant;
        set
        {
            if (!SetProperty(ref _selectedVariant, value)) return;
            GenerateCommand.RaiseCanExecuteChanged();
        }
    }

    public int StartingSkaterCount
    {
        get => _startingSkaterCount;
        set
        {
            if (!SetProperty(ref _startingSkaterCount, value)) return;
            RefreshCalculatedProperties();
        }
    }

    public int TotalLaps
    {
        get => _totalLaps;
        set
        {
            if (!SetProperty(ref _totalLaps, value)) return;
            RefreshCalculatedProperties();
        }
    }

    public int FinalistCount
    {
        get => _finalistCount;
        set
        {
            if (!SetProperty(ref _finalistCount, value)) return;
            RefreshCalculatedProperties();
        }
    }

    public int? SourceEliminationSetId { get; private set; }

    public int? SourceEliminationSetVariantId { get; private set; }

    public bool IsValid => !_hasInputErrors && Validation.IsValid;

    public string ValidationSummary => string.Join(Environment.NewLine, Validation.Errors);

    /// <summary>
    /// Laps are read in sequence order. The cadence is standard only if the last elimination lap is
    /// exactly two before TotalLaps and consecutive elimination laps are exactly two apart.
    /// Example: TotalLaps 20 with laps 14,16,18 gives true; laps 12,15,18 give gaps of 3 and false.
    /// No rounds gives false.
    /// </summary>
    public bool IsStandardCadence
    {
        get
        {
            var laps = Rounds.OrderBy(x => x.Sequence).Select(x => x.EliminationLap).ToList();
            if (laps.Count == 0 || TotalLaps - laps[^1] != 2) return false;
            return laps.Zip(laps.Skip(1), (first, second) => second - first).All(x => x == 2);
        }
    }

    /// <summary>
    /// Only a valid schedule with a non-standard cadence asks for confirmation; invalid schedules
    /// never do.
    /// </summary>
    public bool RequiresCadenceConfirmation => IsValid && !IsStandardCadence;

    public bool HasChanges => !_loadedValues.Equals(CaptureValues());

    public DelegateCommand GenerateCommand { get; }
    public DelegateCommand CreateCustomCommand { get; }

    /// <summary>
    /// Not cached: every access to IsValid or ValidationSummary runs the validation again on the
    /// current values.
    /// </summary>
    private EliminationScheduleValidationResult Validation =>
        EliminationSchedule.Validate(StartingSkaterCount, TotalLaps, FinalistCount, Rounds);

    /// <summary>
    /// Refreshes only when the flag actually changes.
    /// </summary>
    internal void SetInputErrors(bool hasInputErrors)
    {
        if (_hasInputErrors == hasInputErrors) return;
        _hasInputErrors = hasInputErrors;
        RefreshCalculatedProperties();
    }

    /// <summary>
    /// The order matters: SelectedSet must be set first, because its setter rebuilds Variants,
    /// which the variant lookup searches. A null configuration clears the selection and sets the
    /// numbers to 0 with no rounds.
    /// </summary>
    public void Load(CompetitionEliminationConfiguration? configuration)
    {
        var selectedSetId = configuration?.SourceEliminationSetId;
        SelectedSet = Sets.FirstOrDefault(x => x.EliminationSetId == selectedSetId);
        SelectedVariant = Variants.FirstOrDefault(x => x.EliminationSetVariantId == configuration?.SourceEliminationSetVariantId);
        StartingSkaterCount = configuration?.StartingSkaterCount ?? 0;
        TotalLaps = configuration?.TotalLaps ?? 0;
        FinalistCount = configuration?.FinalistCount ?? 0;
        // The source ids come from the configuration even when no set or variant in the lists
        // matches them.
        SourceEliminationSetId = selectedSetId;
        SourceEliminationSetVariantId = configuration?.SourceEliminationSetVariantId;
        // Rounds are copied in sequence order and keep their database round id.
        var rounds = configuration?.Rounds.OrderBy(x => x.Sequence)
                         .Select(x => new EditableEliminationRound(x.Sequence, x.EliminationLap, x.PlannedEliminationCount)
                         {
                             CompetitionEliminationRoundId = x.CompetitionEliminationRoundId
                         })
                     ?? Enumerable.Empty<EditableEliminationRound>();
        ReplaceRounds(rounds);
        // The snapshot is taken after the rounds are replaced, so HasChanges starts out false.
        _loadedValues = CaptureValues();
        RefreshCalculatedProperties();
    }

    /// <summary>
    /// Copies the selected variant into the editable values. The new rounds get no
    /// CompetitionEliminationRoundId.
    /// </summary>
    private void Generate()
    {
        var variant = SelectedVariant;
        if (variant is null) return;
        StartingSkaterCount = variant.StartingSkaterCount;
        TotalLaps = variant.TotalLaps;
        FinalistCount = variant.FinalistCount;
        SourceEliminationSetId = variant.EliminationSetId;
        SourceEliminationSetVariantId = variant.EliminationSetVariantId;
        ReplaceRounds(variant.Rounds.OrderBy(x => x.Sequence)
            .Select(x => new EditableEliminationRound(x.Sequence, x.EliminationLap, x.PlannedEliminationCount)));
        RefreshCalculatedProperties();
    }

    /// <summary>
    /// Clears the source ids and the set (and so the variant list and variant), but keeps the
    /// current numbers and rounds as the start of a custom schedule.
    /// </summary>
    private void CreateCustom()
    {
        SourceEliminationSetId = null;
        SourceEliminationSetVariantId = null;
        SelectedSet = null;
        RefreshCalculatedProperties();
    }

    /// <summary>
    /// Each Add raises CollectionChanged, which hooks up the new round and refreshes the computed
    /// properties.
    /// </summary>
    private void ReplaceRounds(System.Collections.Generic.IEnumerable<EditableEliminationRound> rounds)
    {
        Rounds.Clear();
        foreach (var round in rounds) Rounds.Add(round);
    }

    /// <summary>
    /// Detaches removed rounds and attaches added ones.
    /// </summary>
    private void RoundsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (EditableEliminationRound round in e.OldItems)
                round.PropertyChanged -= RoundOnPropertyChanged;
        if (e.NewItems is not null)
            foreach (EditableEliminationRound round in e.NewItems)
            {
                // The callback reads StartingSkaterCount and Rounds when it runs, not when it is
                // set, so the target follows later edits.
                round.SetTargetAfter(() =>
                    FenraTor.DAL.Support.Elimination.EliminationSchedule.GetTargetAfter(
                        StartingSkaterCount, Rounds, round.Sequence));
                round.PropertyChanged += RoundOnPropertyChanged;
            }
        RefreshCalculatedProperties();
    }

    private void RoundOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes on a round refresh; DerivedTargetAfter is a derived value, not an
        // input.
        if (e.PropertyName == nameof(EditableEliminationRound.DerivedTargetAfter)) return;
        RefreshCalculatedProperties();
    }

    /// <summary>
    /// Targets depend on the other rounds and the starting count, so every round is re-notified
    /// whenever any input changes.
    /// </summary>
    private void RefreshCalculatedProperties()
    {
        foreach (var round in Rounds)
            round.RaiseDerivedTargetAfterChanged();
        RaisePropertyChanged(nameof(IsValid));
        RaisePropertyChanged(nameof(ValidationSummary));
        RaisePropertyChanged(nameof(IsStandardCadence));
        RaisePropertyChanged(nameof(RequiresCadenceConfirmation));
        RaisePropertyChanged(nameof(HasChanges));
    }

    /// <summary>
    /// Rounds are flattened in sequence order as "sequence,lap,count" joined by ";". Two rounds
    /// give "1,12,2;2,14,2". Reordering the collection without changing the values is therefore not
    /// a change, and round ids are ignored.
    /// </summary>
    private SnapshotValues CaptureValues()
    {
        return new SnapshotValues(
            SourceEliminationSetId,
            SourceEliminationSetVariantId,
            StartingSkaterCount,
            TotalLaps,
            FinalistCount,
            string.Join(";", Rounds.OrderBy(x => x.Sequence).Select(x => $"{x.Sequence},{x.EliminationLap},{x.PlannedEliminationCount}")));
    }

    /// <summary>
    /// Value snapshot of the editable state; Equals compares all six fields.
    /// </summary>
    private readonly struct SnapshotValues : IEquatable<SnapshotValues>
    {
        private readonly int? _setId;
        private readonly int? _variantId;
        private readonly int _startingCount;
        private readonly int _totalLaps;
        private readonly int _finalistCount;
        private readonly string _rounds;

        public SnapshotValues(int? setId, int? variantId, int startingCount,
            int totalLaps, int finalistCount, string rounds)
        {
            _setId = setId;
            _variantId = variantId;
            _startingCount = startingCount;
            _totalLaps = totalLaps;
            _finalistCount = finalistCount;
            _rounds = rounds;
        }

        public bool Equals(SnapshotValues other)
        {
            return _setId == other._setId && _variantId == other._variantId &&
                   _startingCount == other._startingCount && _totalLaps == other._totalLaps &&
                   _finalistCount == other._finalistCount && _rounds == other._rounds;
        }
    }
}
