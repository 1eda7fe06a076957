/*
 * Shows the races of an ObservableRaceCollection as two live views, one per lane, each sorted by
 * RelativeNextPassing, and lets the user swap a racing skater with its neighbour in that order.
 * The move commands re-check whether they can run whenever the collection, either lane view or any
 * race's State changes. OnRacesChanged keeps the set of races with a State handler in step with
 * the collection, and Dispose releases all of them. A move works on a copy of the lane's passing
 * values and then writes each race's difference back through AdjustNextPassing. OrderRace places
 * one race relative to another, or at the end of its lane.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Data;
using Prism.Commands;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Support;

namespace FenraTor.RaceController.ViewModels;

public class FinishOrderViewModel : ViewModel, IDisposable
{
    private readonly ObservableRaceCollection _races;
    /// <summary>
    /// Races that currently have a weak State handler attached. Each collection change is compared
    /// against this snapshot.
    /// </summary>
    private IndividualRace[] _observedRaces = [];

    public FinishOrderViewModel(IRaceController raceController)
        : this(raceController.Races)
    {
    }

    /// <summary>
    /// Designer support
    /// </summary>
    internal FinishOrderViewModel(ObservableRaceCollection races)
    {
        _races = races;

        // Both views wrap the same collection, and the lane filters below split it between them.
        InnerlaneRaces = new ListCollectionView(_races);
        OuterlaneRaces = new ListCollectionView(_races);
        InnerlaneRaces.SortDescriptions.Add(new SortDescription(nameof(IndividualRace.RelativeNextPassing), ListSortDirection.Ascending));
        OuterlaneRaces.SortDescriptions.Add(new SortDescription(nameof(IndividualRace.RelativeNextPassing), ListSortDirection.Ascending));

        InnerlaneRaces.Filter = race => ((IndividualRace)race).Lane == Lanes.Inner;

        OuterlaneRaces.Filter = race => ((IndividualRace)race).Lane == Lanes.Outer;

        // Live sorting and filtering re-sort a race, or move it to the other view, when its
        // RelativeNextPassing or Lane changes, without a manual Refresh.
        InnerlaneRaces.LiveSortingProperties.Add(nameof(IndividualRace.RelativeNextPassing));
        OuterlaneRaces.LiveSortingProperties.Add(nameof(IndividualRace.RelativeNextPassing));
        InnerlaneRaces.LiveFilteringProperties.Add(nameof(IndividualRace.Lane));
        OuterlaneRaces.LiveFilteringProperties.Add(nameof(IndividualRace.Lane));

        InnerlaneRaces.IsLiveSorting = true;
        OuterlaneRaces.IsLiveSorting = true;
        InnerlaneRaces.IsLiveFiltering = true;
        OuterlaneRaces.IsLiveFiltering = true;

        // A direction of -1 moves a race toward an earlier passing (up), and +1 moves it toward a
        // later one.
        MoveUpCommand = new DelegateCommand<IndividualRace>(race => MoveRace(race, -1), race => CanMoveRace(race, -1));
        MoveDownCommand = new DelegateCommand<IndividualRace>(race => MoveRace(race, 1), race => CanMoveRace(race, 1));

        _races.CollectionChanged += OnRacesChanged;
        ((INotifyCollectionChanged)InnerlaneRaces).CollectionChanged += OnLaneOrderChanged;
        ((INotifyCollectionChanged)OuterlaneRaces).CollectionChanged += OnLaneOrderChanged;
        // Attaches State handlers for races already in the collection and sets the initial command
        // state. The handler ignores the event args, so null is accepted.
        OnRacesChanged(_races, null);
    }

    public ListCollectionView InnerlaneRaces { get; }
    public ListCollectionView OuterlaneRaces { get; }
    public DelegateCommand<IndividualRace> MoveUpCommand { get; }
    public DelegateCommand<IndividualRace> MoveDownCommand { get; }

    public void Dispose()
    {
        _races.CollectionChanged -= OnRacesChanged;
        ((INotifyCollectionChanged)InnerlaneRaces).CollectionChanged -= OnLaneOrderChanged;
        ((INotifyCollectionChanged)OuterlaneRaces).CollectionChanged -= OnLaneOrderChanged;

        foreach (var race in _observedRaces)
        {
            PropertyChangedEventManager.RemoveHandler(race, OnRaceStateChanged, nameof(IndividualRace.State));
        }

        _observedRaces = [];
    }

    /// <summary>
    /// Keep race state observers in sync with the race collection.
    /// </summary>
    private void OnRacesChanged(object? sender, NotifyCollectionChangedEventArgs? e)
    {
        // OfType skips any item that is not an IndividualRace.
        var races = _races.OfType<IndividualRace>().ToArray();

        foreach (var race in _observedRaces.Except(races))
        {
            PropertyChangedEventManager.RemoveHandler(race, OnRaceStateChanged, nameof(IndividualRace.State));
        }

        foreach (var race in races.Except(_observedRaces))
        {
            PropertyChangedEventManager.AddHandler(race, OnRaceStateChanged, nameof(IndividualRace.State));
        }

        _observedRaces = races;
        RefreshMoveCommands();
    }

    private void OnLaneOrderChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshMoveCommands();
    }

    private void OnRaceStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshMoveCommands();
    }

    private void RefreshMoveCommands()
    {
        MoveUpCommand.RaiseCanExecuteChanged();
        MoveDownCommand.RaiseCanExecuteChanged();
    }

    private IndividualRace[] GetRacingLaneOrder(IndividualRace race)
    {
        // Filters by state and lane again and sorts afresh, so the order does not depend on when
        // the live view last re-sorted.
        var list = race.Lane == Lanes.Inner ? InnerlaneRaces : OuterlaneRaces;
        return list.Cast<IndividualRace>()
            .Where(skater => skater.State == RaceStates.Racing && skater.Lane == race.Lane)
            .OrderBy(skater => skater.RelativeNextPassing)
            .ToArray();
    }

    private bool CanMoveRace(IndividualRace? race, int direction)
    {
        if (race is null || race.State != RaceStates.Racing)
            return false;

        var orderedRaces = GetRacingLaneOrder(race);
        var index = Array.IndexOf(orderedRaces, race);
        var targetIndex = index + direction;

        // True only when the race is in its lane's racing order and a neighbour exists in that
        // direction; with three racers, index 0 cannot move up and index 2 cannot move down.
        return index >= 0 && targetIndex >= 0 && targetIndex < orderedRaces.Length;
    }

    private void MoveRace(IndividualRace? race, int direction)
    {
        if (race is null || race.State != RaceStates.Racing)
            return;

        var orderedRaces = GetRacingLaneOrder(race);
        var sourceIndex = Array.IndexOf(orderedRaces, race);
        var targetIndex = sourceIndex + direction;
        if (sourceIndex < 0 || targetIndex < 0 || targetIndex >= orderedRaces.Length)
            return;

        // The passing values stay in slot order while the races swap, so each of the two races
        // takes the other's slot value. For passings [10, 12, 15], moving index 1 up gives that
        // race 10 and the other race 12.
        var passings = orderedRaces.Select(skater => skater.RelativeNextPassing).ToArray();
        (orderedRaces[sourceIndex], orderedRaces[targetIndex]) = (orderedRaces[targetIndex], orderedRaces[sourceIndex]);
        // Tied values would make a swap change nothing. Each call spreads its own tie group, and
        // if the first call has already spread a group, the second finds it untied and returns.
        SpreadTiedPassings(passings, Math.Min(sourceIndex, targetIndex));
        SpreadTiedPassings(passings, Math.Max(sourceIndex, targetIndex));

        for (var index = 0; index < orderedRaces.Length; index++)
        {
            // The amount needed to bring the race to its slot value. Races that are already in
            // place are left untouched.
            var adjustment = passings[index] - orderedRaces[index].RelativeNextPassing;
            if (adjustment != 0)
            {
                orderedRaces[index].AdjustNextPassing(adjustment);
            }
        }

        RefreshMoveCommands();
    }

    private static void SpreadTiedPassings(decimal[] passings, int index)
    {
        var value = passings[index];

        var firstIndex = index;
        // firstIndex walks back to the start of the run of equal values, and lastIndex ends one
        // past the run.
        while (firstIndex > 0 && passings[firstIndex - 1] == value)
        {
            firstIndex--;
        }

        var lastIndex = index + 1;
        while (lastIndex < passings.Length && passings[lastIndex] == value)
        {
            lastIndex++;
        }

        if (lastIndex - firstIndex == 1)
            return;

        // The step is capped by the gap to the next distinct value divided by the run length, so
        // spread values stay below it. [10, 10, 10.1] gives step 0.05 and becomes [10, 10.05,
        // 10.1]; a run at the end of the array uses 0.1.
        var step = lastIndex == passings.Length
            ? 0.1m
            : Math.Min(0.1m, (passings[lastIndex] - value) / (lastIndex - firstIndex));

        for (var tiedIndex = firstIndex + 1; tiedIndex < lastIndex; tiedIndex++)
        {
            passings[tiedIndex] = value + step * (tiedIndex - firstIndex);
        }
    }

    private void AdjustRace(IndividualRace race, IndividualRace? raceToReplace, Lanes lane)
    {
        if (raceToReplace != null)
        {
            // Puts the race 0.1 before the race it replaces. A target at 20 and a race at 25 give
            // -5.1, so the race lands on 19.9.
            var adjustment = raceToReplace.RelativeNextPassing - race.RelativeNextPassing - 0.1m;
            race.AdjustNextPassing(adjustment);
            return;
        }

        // Here every race in the lane counts, whatever its state.
        var laneRaces = _races.Cast<IndividualRace>().Where(x => x.Lane == lane).ToArray();
        if (laneRaces.Length <= 1)
            return;

        // Takes the highest passing above the race's own and moves the race 0.1 past it. Others at
        // 8 and 12 with the race at 5 give 7.1, so the race lands on 12.1. If the race is already
        // last, nothing changes.
        var lastSkater = laneRaces.OrderByDescending(x => x.RelativeNextPassing)
            .FirstOrDefault(x => x.Lane == lane && x.RelativeNextPassing > race.RelativeNextPassing);
        if (lastSkater == null)
            return;

        var deltaLeap = lastSkater.RelativeNextPassing + 0.1m - race.RelativeNextPassing;
        race.AdjustNextPassing(deltaLeap);
    }

    public void OrderRace(IndividualRace race, IndividualRace? raceToReplace, string lane)
    {
        // Any lane string other than "innerlane", in any letter case, is treated as the outer
        // lane.
        if (lane.ToLower() == "innerlane")
        {
            if (race.Lane != Lanes.Inner)
                return;
            AdjustRace(race, raceToReplace, Lanes.Inner);
        }
        else
        {
            // Checks membership in the filtered outer view rather than reading race.Lane directly.
            if (!OuterlaneRaces.Contains(race))
                return;
            AdjustRace(race, raceToReplace, Lanes.Outer);
        }
    }
}
