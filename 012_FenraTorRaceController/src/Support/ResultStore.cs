using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data.Entity;
using AutoMapper;
using FenraTor.RaceController.DTOs;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Support
{
    public class ResultStore
    {
        private readonly IFenraTorContext _appContext;
        private readonly IMapper _mapper;

        public ResultStore([NotNull] IFenraTorContext appContext, [NotNull] IMapper mapper)
        {
            _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        public async Task ResetResultAsync(int resultId)
        {
            using (var context = _appContext.GetDbContext())
            {
                var result = await context.Set<Result>()
                    .Include(x => x.Laps)
                    .SingleOrDefaultAsync(x => x.ResultId == resultId);

                // An unknown result id is ignored rather than reported.
                if (result == null)
                {
                    return;
                }

                // A source selection is looked up only for mass-start results.
                var sourceSelection = result is MassStartResult
                    ? await context.Set<EliminationResultSourceSelection>()
                        .SingleOrDefaultAsync(x => x.ResultId == resultId)
                    : null;

                ResetResult(context, result, sourceSelection);
                await context.SaveChangesAsync();
            }
        }

        public async Task ResetResultsAsync(int competitionId, CancellationToken cancellationToken = default)
        {
            // Cancellation is checked before opening the context and again after loading, before
            // any entity is changed.
            cancellationToken.ThrowIfCancellationRequested();

            using (var context = _appContext.GetDbContext())
            {
                var results = await context.Set<Result>()
                    .Include(x => x.Laps)
                    .Where(x => x.CompetitionId == competitionId)
                    .ToListAsync(cancellationToken);

                var resultIds = results.Select(x => x.ResultId).ToArray();
                var sourceSelections = await context.Set<EliminationResultSourceSelection>()
                    .Where(x => resultIds.Contains(x.ResultId))
                    .ToDictionaryAsync(x => x.ResultId, cancellationToken);

                // Past this point the resets and the save run without a further cancellation check
                // except in the save itself.
                cancellationToken.ThrowIfCancellationRequested();

                foreach (var result in results)
                {
                    sourceSelections.TryGetValue(result.ResultId, out var sourceSelection);
                    ResetResult(context, result, sourceSelection);
                }

                await context.SaveChangesAsync(cancellationToken);
            }
        }

        private static void ResetResult(IDbContext context, Result result,
            EliminationResultSourceSelection sourceSelection)
        {
            result.TimeBehind = null;
            result.IsManualTime = false;
            result.Fall = false;
            result.Time = null;
            result.Rank = null;
            result.Status = null;

            result.ClockResultId = null;
            result.UsedClockResult = null;
            // Laps are removed from the context as well as from the collection, so they are
            // deleted rather than only detached from the result.
            context.Set<Lap>().RemoveRange(result.Laps);
            result.Laps.Clear();

            if (result is MassStartResult massStartResult)
            {
                massStartResult.SprintPoints = null;
            }

            // Only mass-start results can have a source selection; others skip clearing it.
            if (sourceSelection == null)
            {
                return;
            }

            sourceSelection.SelectedClockResultId = null;
            sourceSelection.SelectedClockResult = null;
        }
    
        public List<Result> GetResults(int competitionId, DistanceType distanceType)
        {
            using (var context = _appContext.GetDbContext())
            {
                switch (distanceType)
                {
                    case DistanceType.IndividualDistance:
                        return GetIndividualResults(context, competitionId).ToList();
                    case DistanceType.MassStart:
                        return GetMassStartResults(context, competitionId).ToList();
                    case DistanceType.TeamPursuit:
                    case DistanceType.TeamRelay:
                    case DistanceType.TeamSprint:
                        return GetTeamResults(context, competitionId).ToList();
                    default:
                        throw new ArgumentOutOfRangeException(nameof(distanceType), distanceType, null);
                }
            }
        }

        private IQueryable<Result> GetMassStartResults(IDbContext context, int competitionId)
        {
            var results = context.Set<MassStartResult>()
                .Include(x => x.Competition)
                .Include(x => x.Laps.Select(lap => lap.ClockLap.ClockResult.Clock))
                .Include(x => x.UsedClockResult.Clock)
                .Where(x => x.CompetitionId == competitionId);

            var competitors = context.Set<IndividualCompetitor>()
                .Include(x => x.Skater);

            // Competitors and skaters of these results are loaded into the same context so the
            // returned results have their competitors available without extra queries.
            competitors
                .Where(c => results.Any(r => r.CompetitorId == c.CompetitorId))
                .Load();

            return results.Cast<Result>();
        }

        private IQueryable<Result> GetTeamResults(IDbContext context, int competitionId)
        {
            var results = context.Set<TeamResult>()
                .Include(x => x.Competition)
                .Include(x => x.Laps.Select(lap => lap.ClockLap.ClockResult.Clock))
                .Include(x => x.UsedClockResult.Clock)
                .Where(x => x.CompetitionId == competitionId);

            var competitors = context.Set<TeamCompetitor>()
                .Include(x => x.Members.Select(m => m.Competitor.Skater));

            competitors
                .Where(tc => results.Any(x => x.CompetitorId == tc.CompetitorId))
                .Load();

            return results.Cast<Result>();
        }

        private IQueryable<Result> GetIndividualResults(IDbContext context, int competitionId)
        {
            var results = context.Set<IndividualResult>()
                .Include(x => x.Competition)
                .Include(x => x.Laps.Select(lap => lap.ClockLap.ClockResult.Clock))
                .Include(x => x.UsedClockResult.Clock)
                .Where(x => x.CompetitionId == competitionId);

            var competitors = context.Set<IndividualCompetitor>()
                .Include(x => x.Skater);

            competitors
                .Where(c => results.Any(r => r.CompetitorId == c.CompetitorId))
                .Load();

            return results.Cast<Result>();
        }

        public async Task<bool> ToggleManualTimingAsync(int resultId)
        {
            using (var context = _appContext.GetDbContext())
            {
                // The result is expected to exist; an unknown id leaves result null and fails on
                // the next line.
                var result = await context.Set<Result>().FindAsync(resultId);

                result.IsManualTime = !result.IsManualTime;

                await context.SaveChangesAsync();
                return result.IsManualTime;
            }
        }

        public async Task<bool> ToggleFallAsync(int resultId)
        {
            using (var context = _appContext.GetDbContext())
            {
                var result = await context.Set<Result>().FindAsync(resultId);

                result.Fall = !result.Fall;

                await context.SaveChangesAsync();
                return result.Fall;
            }
        }

        public async Task<List<CalculatedResult>> CalculateResultsAsync(int competitionId,
            DateTime? lastUpdate)
        {
            using (var context = _appContext.GetDbContext())
            {
                return await CalculateResultsAsync(context, competitionId, lastUpdate);
            }
        }

        /// <summary>
        /// Applies a mass-start state update in one transaction so a cancelled or failed cycle
        /// cannot leave laps or sprint points committed without the matching result rankings.
        /// </summary>
        public async Task<List<CalculatedResult>> CalculateMassStartStateAsync(int competitionId,
            DateTime? lastLap, DateTime? lastResult, bool lapsChanged, RaceSessionLifetime lifetime)
        {
            lifetime.Token.ThrowIfCancellationRequested();

            using (var context = _appContext.GetDbContext())
            using (var transaction = context.Database?.BeginTransaction())
            {
                if (lapsChanged)
                {
                    // Lap times are written before results are calculated so the sprint points
                    // summed into each result come from the updated laps.
                    await CalculateLapTimes(context, competitionId, lastLap);
                }

                var results = await CalculateResultsAsync(context, competitionId, lastResult);
                // The commit runs through the session lifetime with its token, so a cancelled
                // session does not commit the laps and sprint points computed above.
                lifetime.ExecuteCommit(lifetime.Token, () => transaction?.Commit());
                return results;
            }
        }

        private async Task<List<CalculatedResult>> CalculateResultsAsync(IDbContext context, int competitionId, DateTime? lastUpdate)
        {
            var competition = await context.Set<Competition>()
                .SingleOrDefaultAsync(x => x.CompetitionId == competitionId);
            var isMassStart = competition?.Distance?.DistanceType == DistanceType.MassStart;
            // Elimination races are recognised only by this distance id; they get no sprint points
            // and are neither ranked nor scored here.
            var isElimination = competition?.Distance?.DistanceId == "MS_ELIM";

            var map = context.Set<ClockResult>()
                .Include(x => x.Clock)
                .Where(x => x.Result.CompetitionId == competitionId
                            && x.Status != null);

            if (lastUpdate.HasValue)
            {
                // With a last update time, only clock results modified after it are considered;
                // older ones are kept through the result's existing used clock result.
                map = map.Where(x => x.Modified > lastUpdate);
            }

            var lookup = await map
                .GroupBy(x => x.ResultId)
                .ToDictionaryAsync(x => x.Key, x => x.ToList());

            List<Result> results;

            if (isMassStart)
            {
                // Mass starts also load laps, because sprint points are summed from them below.
                results = await context.Set<Result>()
                    .Include(x => x.ClockResults.Select(c => c.Clock))
                    .Include(x => x.Laps)
                    .Include(x => x.UsedClockResult.Clock)
                    .Include(x => x.Competition)
                    .Where(x => x.CompetitionId == competitionId)
                    .ToListAsync();
            }
            else
            {
                results = await context.Set<Result>()
                    .Include(x => x.ClockResults.Select(c => c.Clock))
                    .Include(x => x.UsedClockResult.Clock)
                    .Include(x => x.Competition)
                    .Where(x => x.CompetitionId == competitionId)
                    .ToListAsync();
            }

            foreach (var result in results)
            {
                // A used clock result without a status no longer supplies a valid time,
                // so the result is cleared before a new clock result is selected.
                if (result.UsedClockResult != null && result.UsedClockResult.Status == null)
                {
                    result.UsedClockResult = null;
                    result.ClockResultId = null;
                    result.Time = null;
                    result.TimeBehind = null;
                    result.Status = null;
                }

                // Results with no new clock results in the lookup keep their current clock choice.
                if (lookup.ContainsKey(result.ResultId))
                {
                    foreach (var clockResult in lookup[result.ResultId])
                    {
                        // A clock result replaces the current one when its clock's Priority is
                        // less than or equal to the current clock's, so a lower Priority value
                        // wins; on a tie the later entry in the lookup list takes over.
                        if (result.UsedClockResult == null || (result.UsedClockResult != null && result.UsedClockResult.Clock.Priority >= clockResult.Clock.Priority))
                        {
                            result.ClockResultId = clockResult.ClockResultId;
                            result.UsedClockResult = clockResult;
                            result.Time = clockResult.Time;
                            result.TimeBehind = null;
                            result.Status = clockResult.Status;
                        }
                    }
                }

                if (!isElimination && result.UsedClockResult != null)
                {
                    if (result is MassStartResult massStartResult)
                    {
                        // Sprint points are rebuilt from zero on every pass, so repeated
                        // calculation does not add them twice.
                        massStartResult.SprintPoints = 0;

                        foreach (var lap in massStartResult.Laps)
                        {
                            // A lapped skater keeps only the points of the final lap; intermediate
                            // sprint points count only for skaters who are not lapped.
                            if (lap.Number == massStartResult.Competition.Distance.Laps || !massStartResult.IsLapped)
                            {
                                massStartResult.SprintPoints += lap.SprintPoints ?? 0;
                            }
                        }
                    }
                }
            }

            // Elimination mass starts are not ranked here.
            if (isMassStart && !isElimination)
            {
                MassStartResult.RankMassStartResults(
                    results.Cast<MassStartResult>().ToList(),
                    2);
            }
            else if (!isMassStart)
            {
                BaseResultEntity.RankResults(results, 2);
            }

            await context.SaveChangesAsync();
            return _mapper.Map<List<CalculatedResult>>(results);
        }

        public async Task<DateTime?> GetLastClockResultAsync(int competitionId, CancellationToken cancellationToken = default)
        {
            using (var context = _appContext.GetDbContext())
            {
                return await context.Set<ClockResult>()
                    .Where(x => x.Result.CompetitionId == competitionId)
                    .MaxAsync(x => (DateTime?)x.Modified, cancellationToken);
            }
        }

        public async Task<List<Lap>> CalculateLapTimes(int competitionId, DateTime? lastRun)
        {
            using (var context = _appContext.GetDbContext())
            {
                return await CalculateLapTimes(context, competitionId, lastRun);
            }
        }

        private async Task<List<Lap>> CalculateLapTimes(IDbContext context, int competitionId, DateTime? lastRun)
        {
            var isElimination = await context.Set<Competition>()
                .AnyAsync(x => x.CompetitionId == competitionId
                              && x.Distance.DistanceId == "MS_ELIM");

            var map = context.Set<ClockLap>()
                .Include(x => x.ClockResult.Clock)
                .Where(x => x.ClockResult.Result.CompetitionId == competitionId
                            && x.IsLap);

            if (lastRun.HasValue)
            {
                map = map.Where(x => x.Modified > lastRun);
            }

            var clockLaps = await map.ToListAsync();

            // With no new clock laps, nothing is saved and sprint points are not recalculated.
            if (clockLaps.Any() == false)
            {
                return new List<Lap>();
            }

            var resultIds = clockLaps.Select(x => x.ClockResult.ResultId).Distinct();
            var resultLaps = await context.Set<Lap>()
                .Include(x => x.ClockLap.ClockResult.Clock)
                .Where(x => resultIds.Contains(x.ResultId)).ToListAsync();

            foreach (var clockLap in clockLaps)
            {
                var resultId = clockLap.ClockResult.ResultId;

                // A result has at most one lap per number; a missing lap is created from the clock
                // lap.
                var lap = resultLaps.FirstOrDefault(x => x.Number == clockLap.Number && x.ResultId == resultId);

                if (lap == null)
                {
                    lap = new Lap()
                    {
                        ResultId = resultId,
                        Number = clockLap.Number,
                        ClockLapId = clockLap.ClockLapId,
                        ClockLap = clockLap,
                        PassageTime = clockLap.PassageTime,
                    };

                    // New laps are added to the working list so a later clock lap with the same
                    // number in this batch updates it instead of adding a duplicate.
                    resultLaps.Add(lap);
                    context.Set<Lap>().Add(lap);
                }
                else if (lap.ClockLap == null ||
                         lap.ClockLapId == clockLap.ClockLapId ||
                         (lap.ClockLap.ClockResult.Clock.Priority >= clockLap.ClockResult.Clock.Priority
                          && lap.ClockLap.Modified != clockLap.Modified))
                {
                    lap.ClockLapId = clockLap.ClockLapId;
                    lap.ClockLap = clockLap;
                    lap.PassageTime = clockLap.PassageTime;
                }
            }

            RecalculateLapTimes(resultLaps);

            await context.SaveChangesAsync();

            var competition = await context.Set<Competition>()
                .SingleOrDefaultAsync(x => x.CompetitionId == competitionId);

            // Sprint points are recalculated after lap times are saved, since they rank the stored
            // passage times.
            if (!isElimination && competition?.Distance?.DistanceType == DistanceType.MassStart)
            {
                await CalculateSprintPoints(context, competitionId);
            }

            return resultLaps;
        }

        private void RecalculateLapTimes(List<Lap> resultLaps)
        {
            // Each result's laps form a separate group and are touched by one worker only, so
            // running the groups in parallel writes to no shared lap.
            Parallel.ForEach(
                resultLaps.OrderBy(x => x.ResultId).ThenBy(x => x.Number).GroupBy(x => x.ResultId).Select(x => x.ToList()),
                laps =>
                {
                    for (int i = 0; i < laps.Count; i++)
                    {
                        var lap = laps[i];

                        if (i == 0)
                        {
                            // The first lap's time is its passage time, counted from the start.
                            lap.Time = lap.PassageTime;
                        }
                        else
                        {
                            var previousLap = laps[i - 1]; // Natural ordering is guaranteed
                            lap.Time = lap.PassageTime - previousLap.PassageTime;
                        }
                    }
                });
        }

        public async Task<DateTime?> GetLastClockLapModifiedAsync(int competitionId, CancellationToken cancellationToken = default)
        {
            using (var context = _appContext.GetDbContext())
            {
                return await context.Set<ClockLap>()
                    .Where(x => x.ClockResult.Result.CompetitionId == competitionId
                                && x.IsLap)
                    .MaxAsync(x => (DateTime?)x.Modified, cancellationToken);
            }
        }

        /// <summary>
        /// Calculates the persisted clock evidence that decides whether a saved elimination walk
        /// can be resumed. Revisions avoid treating a same-second clock correction as the old data.
        /// </summary>
        public async Task<EliminationEvidenceFingerprint> GetEliminationEvidenceFingerprintAsync(
            EliminationRaceSession session, CancellationToken cancellationToken = default)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            var resultIds = session.ResultIds.ToArray();
            var clockIds = session.Clocks.Select(x => x.ClockId).ToArray();

            using (var context = _appContext.GetDbContext())
            {
                var clockResults = context.Set<ClockResult>()
                    .Where(x => resultIds.Contains(x.ResultId) && clockIds.Contains(x.ClockId));
                var clockLaps = context.Set<ClockLap>()
                    .Where(x => resultIds.Contains(x.ClockResult.ResultId) && clockIds.Contains(x.ClockResult.ClockId));

                var clockResultCount = await clockResults.CountAsync(cancellationToken);
                var clockResultModified = await clockResults.MaxAsync(x => (DateTime?)x.Modified, cancellationToken);
                var clockLapCount = await clockLaps.CountAsync(cancellationToken);
                var clockLapModified = await clockLaps.MaxAsync(x => (DateTime?)x.Modified, cancellationToken);
                var clockRevision = await context.Set<ClockRaceState>()
                    .Where(x => x.CompetitionId == session.CompetitionId && clockIds.Contains(x.ClockId))
                    .SumAsync(x => (long?)x.Revision, cancellationToken) ?? 0;

                return new EliminationEvidenceFingerprint(
                    clockResultCount,
                    clockResultModified,
                    clockLapCount,
                    clockLapModified,
                    clockRevision);
            }
        }

        public async Task CalculateSprintPoints(int competitionId)
        {
            using (var context = _appContext.GetDbContext())
            {
                await CalculateSprintPoints(context, competitionId);
            }
        }

        /// <summary>
        /// Keep the sprint points in sync with the result data of a mass start
        /// </summary>
        private async Task CalculateSprintPoints(IDbContext context, int competitionId)
        {
            var competition = await context.Set<Competition>().FindAsync(competitionId);
            var isElimination = competition?.Distance?.DistanceId == "MS_ELIM";

            if (competition == null || isElimination)
            {
                return;
            }

            // Sprint point definitions are grouped per lap, and each group is ranked on its own.
            var sprintPoints = competition.Distance.SprintPoints()
                .GroupBy(x => x.Lap);

            foreach (var points in sprintPoints)
            {
                var isLastLap = points.Key == competition.Distance.Laps;
                var rank = 0;
                var passageTime = 0m;

                var laps = context.Set<Lap>()
                    .Include(x => x.Result)
                    .Where(x => x.Result.CompetitionId == competitionId
                                    && x.Number == points.Key);

                if (isLastLap)
                {
                    // The statuses order the disqualified and not finished persons regularly
                    laps = laps.OrderBy(x => x.Result.Status)
                        .ThenBy(x => x.PassageTime);
                }
                else
                {
                    laps = laps.OrderBy(x => x.PassageTime);
                }

                foreach (var lap in await laps.ToListAsync())
                {
                    // A zero passage time marks the first lap in this sprint; equal passage times
                    // share a rank, so two skaters tied at rank 2 both get rank 2 points and the
                    // next skater gets rank 3.
                    if (passageTime == 0)
                    {
                        rank = 1;
                        // A rank without a defined point value leaves the lap's sprint points
                        // null.
                        lap.SprintPoints = points.FirstOrDefault(x => x.Rank == rank)?.Points;
                    }
                    else if (lap.PassageTime == passageTime)
                    {
                        lap.SprintPoints = points.FirstOrDefault(x => x.Rank == rank)?.Points;
                    }
                    else
                    {
                        rank++;
                        lap.SprintPoints = points.FirstOrDefault(x => x.Rank == rank)?.Points;
                    }

                    passageTime = lap.PassageTime;
                }
            }

            await context.SaveChangesAsync();
        }
    }
}
