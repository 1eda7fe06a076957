/*
 * Makes a new, unofficial competition from an existing one, with or without its timing data.
 * CompetitionCopyService loads the source and its related rows into one context inside a
 * serializable transaction, so the builder can walk the filled navigation collections.
 * CompetitionCopyBuilder creates only new entities, links copied children to copied parents, and
 * uses dictionaries keyed by source ids to rewire references. The service saves in two steps,
 * first without each result's used clock result and then with those links restored, and commits
 * only after both saves. A lap limit cuts a mass-start copy short, and when the limit ends before
 * the last lap, final outcomes, photos and conditions are left out.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.Dialog.Modules.EventModule.Support;

internal static class CompetitionCopyBuilder
{
    /// <summary>
    /// Returns the copy without saving it. Throws on a null source or a blank name. Also throws on
    /// a lap limit given without copied mass-start results, or on one outside 1 to the
    /// competition's lap count.
    /// </summary>
    internal static CompetitionCopyGraph Build(
        Competition source,
        IEnumerable<Pulse> pulses,
        bool copyResults,
        int? lastLap,
        string name,
        int scheduleNumber)
    {
        if (source is null)
            throw new ArgumentNullException(nameof(source));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A name is required.", nameof(name));

        // The lap count comes from the elimination setup when there is one and from the distance
        // otherwise. For example, a 20-lap elimination on a 16-lap distance allows a lastLap of up
        // to 20.
        var totalLaps = source.EliminationConfiguration?.TotalLaps
            ?? source.Distance.Laps;
        if (lastLap.HasValue && (!copyResults
            || source.Distance.DistanceType != DistanceType.MassStart))
            throw new ArgumentException("A lap limit requires mass-start results.", nameof(lastLap));
        if (lastLap.HasValue && (lastLap.Value < 1 || lastLap.Value > totalLaps))
            throw new ArgumentOutOfRangeException(nameof(lastLap));

        // With 16 laps, a lastLap of 10 cuts the race short, so outcomes, clock outcomes, photos,
        // used clock links, lapped flags and conditions are not copied. A lastLap of 16 filters
        // nothing out and copies everything.
        var excludesEnd = lastLap.HasValue && lastLap.Value < totalLaps;
        // The copy starts as unofficial and keeps the source's event, schedule time and officials.
        // The name and schedule number come from the caller, and the name is trimmed.
        var copy = new Competition
        {
            EventId = source.EventId,
            Name = name.Trim(),
            ScheduleNumber = scheduleNumber,
            ScheduleTime = source.ScheduleTime,
            Category = source.Category,
            Division = source.Division,
            DistanceNumber = source.DistanceNumber,
            Distance = new Distance(source.Distance.DistanceId),
            StarterId = source.StarterId,
            RefereeId = source.RefereeId,
            IsOfficial = false
        };
        var graph = new CompetitionCopyGraph { Competition = copy };

        // Transponder assignments and the elimination setup are copied even when results are not.
        foreach (var transponder in source.AssignedTransponders)
        {
            copy.AssignedTransponders.Add(new TransponderAssignment
            {
                Competition = copy,
                CompetitorId = transponder.CompetitorId,
                TransponderId = transponder.TransponderId
            });
        }

        CopyEliminationConfiguration(source, copy);
        var pulseMap = new Dictionary<int, Pulse>();
        // Copies each source pulse only once, keyed by PulseId, and returns that same copy on
        // every later call. Several clock laps sharing one pulse, and the later pass over all
        // pulses, therefore end up pointing at one new pulse. Every copy is also added to
        // graph.Pulses so the service can save it.
        Pulse CopyPulse(Pulse original)
        {
            if (original is null)
                throw new InvalidOperationException("Clock lap has no source pulse.");
            if (pulseMap.TryGetValue(original.PulseId, out var existing))
                return existing;
            var result = new Pulse
            {
                Competition = copy,
                ClockId = original.ClockId,
                CompetitorId = original.CompetitorId,
                RaceNumber = original.RaceNumber,
                Type = original.Type,
                RawTime = original.RawTime,
                RawData = original.RawData,
                Loop = original.Loop
            };
            pulseMap.Add(original.PulseId, result);
            graph.Pulses.Add(result);
            return result;
        }

        // These map source ids to their copies so the second pass can rewire laps, used clock
        // results and elimination selections. Add throws if a source id repeats.
        var sourceClockResults = new Dictionary<int, ClockResult>();
        var sourceClockLaps = new Dictionary<int, ClockLap>();
        // Every result is copied as a starter, and timing data follows only when copyResults is
        // set.
        foreach (var sourceResult in source.Results)
        {
            var result = CopyStarter(sourceResult);
            result.Competition = copy;
            copy.Results.Add(result);
            if (!copyResults)
                continue;
            if (!excludesEnd)
            {
                CopyOutcome(sourceResult, result);
                result.Fall = sourceResult.Fall;
                result.IsManualTime = sourceResult.IsManualTime;
                foreach (var footnote in sourceResult.Footnotes)
                    result.Footnotes.Add(new Footnote
                    {
                        Result = result,
                        Code = footnote.Code,
                        Description = footnote.Description
                    });
            }
            // Clock results are copied even for a cut race because their laps are still needed,
            // but their outcome and finish photo are then left out.
            foreach (var sourceClock in sourceResult.ClockResults)
            {
                var clock = new ClockResult { ClockId = sourceClock.ClockId, Result = result };
                result.ClockResults.Add(clock);
                sourceClockResults.Add(sourceClock.ClockResultId, clock);

                if (!excludesEnd)
                {
                    CopyOutcome(sourceClock, clock);
                    // The photo bytes are cloned, so the copy does not share the source array, and
                    // a null photo array stays null.
                    if (sourceClock.Photo != null)
                        clock.Photo = new FinishPhoto
                        {
                            ClockResult = clock,
                            Photo = (byte[])sourceClock.Photo.Photo?.Clone()
                        };
                }
                // Only clock laps up to the lap limit are kept.
                foreach (var sourceClockLap in sourceClock.ClockLaps
                    .Where(x => !lastLap.HasValue || x.Number <= lastLap.Value))
                {
                    var lap = new ClockLap
                    {
                        ClockResult = clock,
                        Pulse = CopyPulse(sourceClockLap.Pulse),
                        Number = sourceClockLap.Number,
                        IsLap = sourceClockLap.IsLap,
                        Time = sourceClockLap.Time,
                        PassageTime = sourceClockLap.PassageTime,
                        Loop = sourceClockLap.Loop,
                        Speed = sourceClockLap.Speed
                    };
                    clock.ClockLaps.Add(lap);
                    sourceClockLaps.Add(sourceClockLap.ClockLapId, lap);
                }
            }
        }
        // Without results, the copy holds only the start list, the transponder assignments and the
        // elimination setup.
        if (!copyResults)
            return graph;

        // Pairs results by position, which relies on copy.Results listing its items in the order
        // they were added above.
        foreach (var pair in source.Results.Zip(
            copy.Results,
            (original, result) => (original, result)))
        {
            foreach (var lap in pair.original.Laps
                .Where(x => !lastLap.HasValue || x.Number <= lastLap.Value))
            {
                ClockLap clockLap = null;
                // A kept lap must point at a kept clock lap. For example, with a lastLap of 8, lap
                // 8 linked to a clock lap numbered 9 throws instead of leaving a link to nothing.
                if (lap.ClockLapId.HasValue
                    && !sourceClockLaps.TryGetValue(lap.ClockLapId.Value, out clockLap))
                {
                    throw new InvalidOperationException(
                        "Canonical lap source is outside the copied competition evidence.");
                }
                pair.result.Laps.Add(new Lap
                {
                    Result = pair.result,
                    Number = lap.Number,
                    Time = lap.Time,
                    PassageTime = lap.PassageTime,
                    SprintPoints = lap.SprintPoints,
                    ClockLap = clockLap
                });
            }
            // The indexer throws if the used clock result is not among this competition's copied
            // clock results.
            if (!excludesEnd && pair.original.ClockResultId.HasValue)
                pair.result.UsedClockResult = sourceClockResults[
                    pair.original.ClockResultId.Value];
            if (pair.result is MassStartResult mass
                && pair.original is MassStartResult sourceMass)
            {
                // For a cut race, sprint points are summed from the kept laps, with a missing
                // value counting as 0. Laps with 5, none and 3 give 8.
                mass.SprintPoints = excludesEnd
                    ? mass.Laps.Sum(x => x.SprintPoints ?? 0)
                    : sourceMass.SprintPoints;
                mass.IsLapped = !excludesEnd && sourceMass.IsLapped;
                // The selected clock result is looked up among the copies, so a selection pointing
                // outside this competition throws.
                if (sourceMass.EliminationSourceSelection is not null)
                    mass.EliminationSourceSelection = new EliminationResultSourceSelection
                    {
                        Result = mass,
                        SelectedClockResult = sourceMass.EliminationSourceSelection
                            .SelectedClockResultId.HasValue
                            ? sourceClockResults[
                                sourceMass.EliminationSourceSelection.SelectedClockResultId.Value]
                            : null
                    };
            }
        }

        // Pulses not reached through a clock lap are copied here. With a lap limit only start
        // pulses (timed or manual) are kept; CopyPulse skips any pulse that was already copied.
        foreach (var pulse in pulses.Where(x => !lastLap.HasValue
            || x.Type == PulseTypes.Start || x.Type == PulseTypes.ManualStart))
            CopyPulse(pulse);
        // Weather conditions are copied only when the copy is not cut short.
        if (!excludesEnd)
        {
            foreach (var condition in source.Conditions)
                copy.Conditions.Add(new Condition
                {
                    Competition = copy,
                    Occasion = condition.Occasion,
                    TimeStamp = condition.TimeStamp,
                    AirTemperature = condition.AirTemperature,
                    IceTemperature = condition.IceTemperature,
                    Humidity = condition.Humidity,
                    WindSpeed = condition.WindSpeed,
                    WindDegrees = condition.WindDegrees
                });
        }
        return graph;
    }

    /// <summary>
    /// Keeps only who starts, with which start number, and with which armband or cap number; any
    /// other result type throws.
    /// </summary>
    private static Result CopyStarter(Result source) => source switch
    {
        IndividualResult individual => new IndividualResult
        {
            Armband = individual.Armband,
            CompetitorId = source.CompetitorId,
            StartNumber = source.StartNumber
        },
        TeamResult team => new TeamResult
        {
            Armband = team.Armband,
            CompetitorId = source.CompetitorId,
            StartNumber = source.StartNumber
        },
        MassStartResult mass => new MassStartResult
        {
            CapNumber = mass.CapNumber,
            CompetitorId = source.CompetitorId,
            StartNumber = source.StartNumber
        },
        _ => throw new NotSupportedException("Unsupported competition result type.")
    };

    /// <summary>
    /// Used for both results and clock results, which share this base type.
    /// </summary>
    private static void CopyOutcome(BaseResultEntity source, BaseResultEntity target)
    {
        target.Time = source.Time;
        target.Status = source.Status;
        target.Rank = source.Rank;
        target.TimeBehind = source.TimeBehind;
    }

    /// <summary>
    /// When the source has no elimination setup, nothing is copied. Otherwise the setup and each of
    /// its rounds are copied, with the rounds linked to the new setup.
    /// </summary>
    private static void CopyEliminationConfiguration(Competition source, Competition copy)
    {
        var original = source.EliminationConfiguration;
        if (original is null)
            return;
        var configuration = new CompetitionEliminationConfiguration
        {
            Competition = copy,
            SourceEliminationSetId = original.SourceEliminationSetId,
            SourceEliminationSetVariantId = original.SourceEliminationSetVariantId,
            StartingSkaterCount = original.StartingSkaterCount,
            TotalLaps = original.TotalLaps,
            FinalistCount = original.FinalistCount
        };
        copy.EliminationConfiguration = configuration;
        foreach (var round in original.Rounds)
            configuration.Rounds.Add(new CompetitionEliminationRound
            {
                EliminationConfiguration = configuration,
                Sequence = round.Sequence,
                EliminationLap = round.EliminationLap,
                PlannedEliminationCount = round.PlannedEliminationCount
            });
    }
}

public sealed class CompetitionCopyService : ICompetitionCopyService
{
    private readonly IDbContextFactory _factory;

    public CompetitionCopyService(IDbContextFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Returns the new competition's id. Any exception disposes the transaction without committing
    /// it, so nothing from a failed copy stays in the database.
    /// </summary>
    public int Copy(
        int competitionId,
        string name,
        bool copyResults,
        int? lastLap)
    {
        using var db = _factory.GetDbContext();
        using var transaction = db.Database.BeginTransaction(
            System.Data.IsolationLevel.Serializable);
        // Single throws when no competition has this id.
        var source = db.Set<Competition>().Single(
            x => x.CompetitionId == competitionId);
        // Each Load pulls related rows into the context, so the source's navigation collections
        // are filled before Build walks them. Timing rows are loaded only when results are copied,
        // because Build reads them only then.
        db.Set<TransponderAssignment>()
            .Where(x => x.CompetitionId == competitionId).Load();
        db.Set<CompetitionEliminationConfiguration>()
            .Where(x => x.CompetitionId == competitionId).Load();
        db.Set<CompetitionEliminationRound>()
            .Where(x => x.CompetitionId == competitionId).Load();
        db.Set<Result>().Where(x => x.CompetitionId == competitionId).Load();
        IList<Pulse> pulses = Array.Empty<Pulse>();
        if (copyResults)
        {
            db.Set<ClockResult>().Where(x => x.Result.CompetitionId == competitionId)
                .Include(x => x.Photo).Load();
            db.Set<ClockLap>().Where(x => x.ClockResult.Result.CompetitionId == competitionId)
                .Include(x => x.Pulse).Load();
            db.Set<Lap>().Where(x => x.Result.CompetitionId == competitionId).Load();
            db.Set<EliminationResultSourceSelection>()
                .Where(x => x.Result.CompetitionId == competitionId).Load();
            db.Set<Footnote>().Where(x => x.Result.CompetitionId == competitionId).Load();
            db.Set<Condition>().Where(x => x.CompetitionId == competitionId).Load();
            // Pulses are read as a list so that Build can also copy those not reached through a
            // clock lap.
            pulses = db.Set<Pulse>().Where(x => x.CompetitionId == competitionId).ToArray();
        }
        // The copy takes the next number after the event's highest schedule number, and an event
        // with no competitions gives 0 + 1 = 1.
        var scheduleNumber = db.Set<Competition>()
            .Where(x => x.EventId == source.EventId)
            .Max(x => (int?)x.ScheduleNumber).GetValueOrDefault() + 1;
        var copy = CompetitionCopyBuilder.Build(
            source,
            pulses,
            copyResults,
            lastLap,
            name,
            scheduleNumber);
        // A result and its used clock result point at each other. The links are removed before the
        // first save so that both rows can be inserted, then restored and saved a second time.
        var clockSources = copy.Competition.Results
            .Where(x => x.UsedClockResult != null)
            .ToDictionary(x => x, x => x.UsedClockResult);
        foreach (var result in clockSources.Keys)
            result.UsedClockResult = null;
        db.Set<Competition>().Add(copy.Competition);
        db.Set<Pulse>().AddRange(copy.Pulses);
        var saved = db.SaveChanges();
        // A save that wrote nothing, or that left no generated id, aborts before the commit.
        if (saved <= 0 || copy.Competition.CompetitionId <= 0)
            throw new InvalidOperationException("The competition copy was not saved.");
        foreach (var pair in clockSources)
            pair.Key.UsedClockResult = pair.Value;
        // The second save runs only when there were links to restore.
        if (clockSources.Count > 0 && db.SaveChanges() <= 0)
            throw new InvalidOperationException(
                "The copied timing source links were not saved.");
        transaction.Commit();
        return copy.Competition.CompetitionId;
    }
}
