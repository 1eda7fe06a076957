/*
 * Computes the official elimination-race outcome for the session's skaters and writes it back to
 * the database inside one transaction. It loads the captured mass-start results and the clock
 * evidence from the session's clocks. It then picks one official lap per skater and lap number,
 * and one official clock result per skater, and passes them to EliminationProjectionCalculator.
 * The outcome is written onto Lap, MassStartResult and EliminationResultSourceSelection rows. Lap
 * ids and source selections stored by an earlier run are read first and handed to the selection
 * helpers as the previously chosen ids, so earlier choices carry into the next run. CalculateAsync
 * updates derived rows in place, while RecalculateAsync deletes them before rebuilding, and the
 * commit goes through RaceSessionLifetime.ExecuteCommit after SaveChangesAsync.
 */
using System.Data.Entity;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.RaceController.Services
{
    public sealed class EliminationProjectionService : IEliminationProjectionService
    {
        private readonly IDbContextFactory _dbContextFactory;
        /// <summary>
        /// Supplies the IsMasterClock gate and the CompetitionId that filters which results are
        /// loaded.
        /// </summary>
        private readonly RaceSessionAuthority _authority;
        /// <summary>
        /// Source of the start list (ResultIds), the participating clocks with their priorities,
        /// and the race parameters passed to the calculator.
        /// </summary>
        private readonly EliminationRaceSession _session;
        /// <summary>
        /// Runs the transaction commit through ExecuteCommit with the caller's cancellation token.
        /// </summary>
        private readonly RaceSessionLifetime _sessionLifetime;

        public EliminationProjectionService(IDbContextFactory dbContextFactory,
            RaceSessionAuthority authority,
            EliminationRaceSession session,
            RaceSessionLifetime sessionLifetime)
        {
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
            _authority = authority ?? throw new ArgumentNullException(nameof(authority));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _sessionLifetime = sessionLifetime ?? throw new ArgumentNullException(nameof(sessionLifetime));
        }

        /// <summary>
        /// Keeps existing Lap rows and updates them in place; obsolete laps are still removed in
        /// ApplyProjection.
        /// </summary>
        public Task<EliminationProjection> CalculateAsync(CancellationToken cancellationToken = default)
        {
            return ProjectAsync(clearDerivedState: false, cancellationToken);
        }

        /// <summary>
        /// Deletes every Lap row of the captured results and clears their projected fields before
        /// projecting. Stored lap and source choices are read before the clearing, so they still
        /// steer selection.
        /// </summary>
        public Task<EliminationProjection> RecalculateAsync(CancellationToken cancellationToken = default)
        {
            return ProjectAsync(clearDerivedState: true, cancellationToken);
        }

        private async Task<EliminationProjection> ProjectAsync(
            bool clearDerivedState, CancellationToken cancellationToken)
        {
            // A non-master instance throws here, before any database work is done.
            if (!_authority.IsMasterClock)
            {
                throw new InvalidOperationException(
                    "Only the loaded Master Clock may calculate official elimination results.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Reads and writes share one transaction; if anything throws before the commit, the
            // uncommitted transaction is rolled back when it is disposed.
            using (var context = _dbContextFactory.GetDbContext())
            using (var transaction = context.Database.BeginTransaction())
            {
                int competitionId = _authority.CompetitionId;
                // Copied into arrays so the Contains calls in the queries can be translated into
                // SQL IN lists.
                int[] resultIds = _session.ResultIds.ToArray();
                int[] clockIds = _session.Clocks
                    .Select(x => x.ClockId)
                    .ToArray();
                // Ordered by ResultId because ValidateCapturedResults compares the loaded ids, in
                // order, against the session's list.
                var results = await context.Set<MassStartResult>()
                    .Include(x => x.Laps)
                    .Include(x => x.UsedClockResult)
                    .Include(x => x.EliminationSourceSelection.SelectedClockResult)
                    .Where(x => x.CompetitionId == competitionId
                                && resultIds.Contains(x.ResultId))
                    .OrderBy(x => x.ResultId)
                    .ToListAsync(cancellationToken);
                ValidateCapturedResults(_session, results);
                // Loads only clock results for captured skaters from the session's clocks,
                // including their laps and race segments; the ordering by Created and then id
                // gives a stable candidate order.
                List<ClockResult> clockResults = await context.Set<ClockResult>()
                    .Include(x => x.ClockLaps.Select(lap => lap.ClockRaceSegment))
                    .Where(x => resultIds.Contains(x.ResultId)
                                && clockIds.Contains(x.ClockId))
                    .OrderBy(x => x.ResultId)
                    .ThenBy(x => x.Created)
                    .ThenBy(x => x.ClockResultId)
                    .ToListAsync(cancellationToken);

                // Stops the run if a stored source selection points at a clock result belonging to
                // a different skater.
                ValidateStickySources(results);
                // Maps (ResultId, lap number) to the clock lap currently stored on that Lap; for
                // example, result 7 lap 3 linked to clock lap 501 gives (7,3)→501. This must run
                // before the clearing below, because clearing empties result.Laps. ToDictionary
                // throws if one result holds two laps with the same number.
                Dictionary<(int ResultId, int Number), int?> selectedLapIds = results
                    .SelectMany(result => result.Laps
                        .Where(lap => lap.ClockLapId.HasValue)
                        .Select(lap => new
                        {
                            result.ResultId,
                            Number = (int)lap.Number,
                            ClockLapId = lap.ClockLapId.Value
                        }))
                    .ToDictionary(
                        x => (x.ResultId, x.Number),
                        x => (int?)x.ClockLapId);
                // Gives the preferred clock result per skater: an explicit source selection wins,
                // otherwise the result's current ClockResultId is used, and the value is null when
                // neither exists.
                Dictionary<int, int?> selectedResultIds = results.ToDictionary(
                    x => x.ResultId,
                    x => x.EliminationSourceSelection?.SelectedClockResultId
                        ?? x.ClockResultId);

                if (clearDerivedState)
                {
                    foreach (var result in results)
                    {
                        // RemoveRange marks the rows for deletion, and Clear empties the
                        // navigation collection so ApplyProjection finds no old laps to reuse.
                        context.Set<Lap>().RemoveRange(result.Laps);
                        result.Laps.Clear();
                        ClearProjectedResult(result);
                    }
                }

                // Only entries flagged IsLap become lap candidates.
                List<ClockLap> clockLaps = clockResults
                    .SelectMany(x => x.ClockLaps)
                    .Where(x => x.IsLap)
                    .OrderBy(x => x.Created)
                    .ThenBy(x => x.ClockLapId)
                    .ToList();
                // Used by ApplyProjection to attach the chosen ClockLap entity to each Lap; this
                // requires unique ClockLapIds.
                Dictionary<int, ClockLap> clockLapById = clockLaps
                    .ToDictionary(x => x.ClockLapId);
                List<OfficialClockLapCandidate> selectedLaps = SelectOfficialLaps(
                    _session,
                    clockLaps,
                    selectedLapIds);
                IReadOnlyDictionary<int, OfficialClockResultCandidate> selectedResults = SelectOfficialResults(
                    _session,
                    clockResults,
                    selectedResultIds);
                // selectedResults has a key for every session result id, and these were checked to
                // equal the captured ids, so the indexer finds every result. A null value gives
                // null status and time and sets HasCompletedClockResult to false. The lookup for
                // the terminal lap then compares ids against null, matches nothing, and passes
                // null.
                EliminationProjection projection = EliminationProjectionCalculator.Calculate(
                    new EliminationProjectionInput
                    {
                        StartingSkaterCount = _session.StartingSkaterCount,
                        TotalLaps = _session.TotalLaps,
                        FinalistCount = _session.FinalistCount,
                        Rounds = _session.Rounds,
                        Participants = results.Select(result => new EliminationParticipantInput
                        {
                            ResultId = result.ResultId,
                            SelectedStatus = selectedResults[result.ResultId]?.Status,
                            SelectedClockTime = selectedResults[result.ResultId]?.Time,
                            SelectedTerminalLapNumber = GetSelectedTerminalLapNumber(
                                clockResults.SingleOrDefault(source =>
                                    source.ClockResultId == selectedResults[result.ResultId]?.ClockResultId)),
                            HasCompletedClockResult = selectedResults[result.ResultId] != null,
                            Laps = selectedLaps
                                .Where(x => x.ResultId == result.ResultId)
                                .OrderBy(x => x.Number)
                                .Select(x => new EliminationOfficialLapInput
                                {
                                    ClockLapId = x.ClockLapId,
                                    Number = x.Number,
                                    PassageTime = x.PassageTime
                                })
                                .ToArray()
                        }).ToArray()
                    });

                // Last cancellation check before any entity is modified.
                cancellationToken.ThrowIfCancellationRequested();
                ApplyProjection(context,
                    results,
                    _session.TotalLaps,
                    projection,
                    selectedLaps,
                    selectedResults,
                    clockLapById,
                    clearDerivedState);

                cancellationToken.ThrowIfCancellationRequested();
                // Changes are saved inside the open transaction, but they become durable only when
                // ExecuteCommit invokes transaction.Commit.
                await context.SaveChangesAsync(cancellationToken);
                _sessionLifetime.ExecuteCommit(cancellationToken, transaction.Commit);
                return projection;
            }
        }

        /// <summary>
        /// Returns the highest lap number among the clock result's IsLap laps whose passage time is
        /// at or before the result's time. This applies only when a time exists and the status is
        /// Finished, DidNotStart or DidNotFinish. For example, with a time of 120.5 and laps 1, 2
        /// and 3 at 40, 80.2 and 121, the result is 2. It returns null for a null source, when no
        /// lap qualifies, or for any other status.
        /// </summary>
        internal static int? GetSelectedTerminalLapNumber(ClockResult source)
        {
            ResultStatus? status = source?.Status;
            if (source?.Time == null
                || (status != ResultStatus.Finished
                    && status != ResultStatus.DidNotStart
                    && status != ResultStatus.DidNotFinish))
            {
                return null;
            }

            return source.ClockLaps
                .Where(lap => lap.IsLap
                              && lap.PassageTime <= source.Time.Value)
                .OrderByDescending(lap => lap.Number)
                .Select(lap => (int?)lap.Number)
                .FirstOrDefault();
        }

        /// <summary>
        /// Keeps laps of start-list skaters on session clocks and groups them by (ResultId, lap
        /// number). Each group is passed, ordered by Created and then ClockLapId, to
        /// OfficialEvidenceSelection.SelectLap, together with the stored ClockLapId for that key if
        /// there is one. Groups yielding null are dropped, and the output is sorted by result and
        /// then by number. Each ClockLap needs its ClockResult navigation loaded.
        /// </summary>
        internal static List<OfficialClockLapCandidate> SelectOfficialLaps(
            EliminationRaceSession session,
            IEnumerable<ClockLap> clockLaps,
            IReadOnlyDictionary<(int ResultId, int Number), int?> selectedLapIds)
        {
            var resultIds = session.ResultIds.ToHashSet();
            // ToDictionary throws if the session lists the same ClockId twice.
            var priorities = session.Clocks.ToDictionary(
                x => x.ClockId,
                x => x.Priority);
            return clockLaps
                .Where(x => resultIds.Contains(x.ClockResult.ResultId)
                            && priorities.ContainsKey(x.ClockResult.ClockId))
                .GroupBy(x => (x.ClockResult.ResultId, (int)x.Number))
                .OrderBy(x => x.Key.Item1)
                .ThenBy(x => x.Key.Item2)
                .Select(group => OfficialEvidenceSelection.SelectLap(
                    group.Select(x => new OfficialClockLapCandidate
                        {
                            ClockLapId = x.ClockLapId,
                            ResultId = x.ClockResult.ResultId,
                            Number = (int)x.Number,
                            ClockPriority = priorities[x.ClockResult.ClockId],
                            PassageTime = x.PassageTime,
                            Created = x.Created
                        })
                        .OrderBy(x => x.Created)
                        .ThenBy(x => x.ClockLapId)
                        .ToList(),
                    selectedLapIds.TryGetValue(group.Key, out int? selectedId)
                        ? selectedId
                        : null))
                .Where(x => x != null)
                .ToList();
        }

        /// <summary>
        /// Produces one entry per session result id, even for a skater with no clock evidence, who
        /// gets an empty candidate list. SelectCompletedResult chooses among the candidates using
        /// the preferred id, and a null value means no official result.
        /// </summary>
        internal static IReadOnlyDictionary<int, OfficialClockResultCandidate> SelectOfficialResults(
            EliminationRaceSession session,
            IEnumerable<ClockResult> clockResults,
            IReadOnlyDictionary<int, int?> selectedResultIds)
        {
            var resultIds = session.ResultIds.ToHashSet();
            var priorities = session.Clocks.ToDictionary(
                x => x.ClockId,
                x => x.Priority);
            var candidates = clockResults
                .Where(x => resultIds.Contains(x.ResultId)
                            && priorities.ContainsKey(x.ClockId))
                .GroupBy(x => x.ResultId)
                .ToDictionary(
                    x => x.Key,
                    x => x.ToList());
            return session.ResultIds.ToDictionary(
                resultId => resultId,
                resultId => OfficialEvidenceSelection.SelectCompletedResult(
                    candidates.TryGetValue(resultId, out List<ClockResult> values)
                        ? values
                            .OrderBy(clockResult => clockResult.Created)
                            .ThenBy(clockResult =>
                                clockResult.ClockResultId)
                            .Select(clockResult =>
                                new OfficialClockResultCandidate
                                {
                                    ClockResultId = clockResult
                                        .ClockResultId,
                                    ResultId = clockResult.ResultId,
                                    ClockPriority =
                                        priorities[clockResult.ClockId],
                                    Status = clockResult.Status,
                                    Time = clockResult.Time,
                                    Created = clockResult.Created
                                })
                            .ToList()
                        : new List<OfficialClockResultCandidate>(),
                    selectedResultIds.TryGetValue(
                        resultId,
                        out int? selectedResultId)
                        ? selectedResultId
                        : null));
        }

        /// <summary>
        /// The session's ResultIds must equal the loaded ids element by element, and the loaded ids
        /// are sorted ascending. A deleted or missing result, an extra one, or a session list that
        /// is not ascending throws. For example, session [3,5,8] against loaded [3,8] throws.
        /// </summary>
        internal static void ValidateCapturedResults(
            EliminationRaceSession session, IEnumerable<MassStartResult> results)
        {
            int[] captured = results.Select(x => x.ResultId).OrderBy(x => x)
                .ToArray();
            if (!session.ResultIds.SequenceEqual(captured))
            {
                throw new InvalidOperationException(
                    "The elimination start list changed after timing opened. " +
                    "Close and reopen the competition.");
            }
        }

        private static void ApplyProjection(
            IDbContext context,
            IReadOnlyCollection<MassStartResult> results,
            int totalLaps,
            EliminationProjection projection,
            IReadOnlyCollection<OfficialClockLapCandidate> selectedLaps,
            IReadOnlyDictionary<int, OfficialClockResultCandidate> selectedResults,
            IReadOnlyDictionary<int, ClockLap> clockLapById,
            bool clearedDerivedState)
        {
            // Expects exactly one projected participant per ResultId; a missing one makes the
            // indexer below throw.
            Dictionary<int, ProjectedEliminationParticipant> participants = projection.Participants
                .ToDictionary(x => x.ResultId);
            // Collects the skaters eliminated in any completed round; this set decides whether
            // terminal evidence is kept.
            var eliminatedResultIds = projection.CompletedRounds
                .SelectMany(x => x.EliminatedResultIds)
                .ToHashSet();
            foreach (MassStartResult result in results)
            {
                ProjectedEliminationParticipant projected = participants[result.ResultId];
                List<OfficialClockLapCandidate> desiredLaps = selectedLaps
                    .Where(x => x.ResultId == result.ResultId)
                    .Where(x => ShouldRetainOfficialLap(projected, x.Number))
                    .OrderBy(x => x.Number)
                    .ToList();
                // Lap.Number is decimal, so the candidate numbers are cast before they are
                // compared.
                var retainedKeys = desiredLaps.Select(x => (decimal)x.Number).ToHashSet();
                List<Lap> obsoleteLaps = result.Laps
                    .Where(x => !retainedKeys.Contains(x.Number))
                    .ToList();
                context.Set<Lap>().RemoveRange(obsoleteLaps);
                foreach (Lap lap in obsoleteLaps)
                {
                    result.Laps.Remove(lap);
                }

                // Each lap time is the passage time minus the previous kept lap's passage time,
                // with the first lap measured from zero. For example, passages 40.0 and 80.2 give
                // lap times 40.0 and 40.2. If lap 2 is missing, lap 3 is measured from lap 1.
                decimal? previousTime = null;
                foreach (OfficialClockLapCandidate source in desiredLaps)
                {
                    // After RecalculateAsync the collection is empty, so new Lap rows are always
                    // created.
                    Lap lap = clearedDerivedState
                        ? null
                        : result.Laps.SingleOrDefault(
                            x => x.Number == source.Number);
                    if (lap == null)
                    {
                        lap = new Lap
                        {
                            ResultId = result.ResultId,
                            Result = result,
                            Number = source.Number
                        };
                        result.Laps.Add(lap);
                        context.Set<Lap>().Add(lap);
                    }

                    lap.ClockLapId = source.ClockLapId;
                    lap.ClockLap = clockLapById[source.ClockLapId];
                    lap.PassageTime = source.PassageTime;
                    ClockRaceSegment segment = lap.ClockLap
                        .ClockRaceSegment;
                    // On a segment's restart lap, the clock lap's own Time is used instead of a
                    // difference from the previous passage.
                    lap.Time = segment != null
                               && source.Number == segment.RestartLap
                        ? lap.ClockLap.Time
                        : source.PassageTime - (previousTime ?? 0);
                    lap.SprintPoints = null;
                    previousTime = source.PassageTime;
                }

                // Rank, TimeBehind and points are reset here and recomputed for all results by
                // EliminationResultRanking.Rank at the end.
                result.Status = projected.Status;
                result.Time = projected.Time;
                result.Rank = null;
                result.TimeBehind = null;
                result.SprintPoints = null;
                OfficialClockResultCandidate selectedResult =
                    selectedResults[result.ResultId];
                // IsExceptional returns true for Finished, DidNotStart, DidNotFinish and
                // Disqualified, so such a skater keeps the clock result unless eliminated in a
                // completed round. A Finished skater whose terminal lap equals totalLaps also
                // keeps it. For example, a Finished skater eliminated at lap 10 of 20 loses it.
                bool retainTerminalEvidence =
                    (IsExceptional(projected.Status)
                     && !eliminatedResultIds.Contains(projected.ResultId))
                    || (projected.Status == ResultStatus.Finished
                        && projected.TerminalLapNumber == totalLaps);
                result.ClockResultId = retainTerminalEvidence
                    ? selectedResult?.ClockResultId
                    : null;
                // Single requires result.ClockResults to contain the selected clock result, and
                // throws if it is absent.
                result.UsedClockResult = retainTerminalEvidence
                    && selectedResult != null
                    ? result.ClockResults.Single(x =>
                        x.ClockResultId == selectedResult.ClockResultId)
                    : null;
                // The selection row is created on the first projection and updated afterwards; the
                // next run reads it back when building selectedResultIds.
                EliminationResultSourceSelection selection =
                    result.EliminationSourceSelection;
                if (selection == null)
                {
                    selection = new EliminationResultSourceSelection
                    {
                        ResultId = result.ResultId,
                        Result = result
                    };
                    result.EliminationSourceSelection = selection;
                    context.Set<EliminationResultSourceSelection>().Add(selection);
                }

                // Stored even when ClockResultId was nulled above, so the chosen source persists
                // apart from the terminal evidence.
                selection.SelectedClockResultId =
                    selectedResult?.ClockResultId;
                selection.SelectedClockResult = selectedResult == null
                    ? null
                    : result.ClockResults.Single(x =>
                        x.ClockResultId == selectedResult.ClockResultId);
            }

            EliminationResultRanking.Rank(results.ToList());
        }

        /// <summary>
        /// Disqualified and DidNotStart keep no laps. Finished and DidNotFinish without a terminal
        /// lap keep none. With a terminal lap, laps up to and including it are kept; for example,
        /// DidNotFinish with terminal lap 7 keeps laps 1–7. Any other status without a terminal lap
        /// keeps all laps.
        /// </summary>
        public static bool ShouldRetainOfficialLap(
            ProjectedEliminationParticipant participant, int lapNumber)
        {
            if (participant.Status == ResultStatus.Disqualified
                || participant.Status == ResultStatus.DidNotStart)
            {
                return false;
            }

            if ((participant.Status == ResultStatus.Finished
                    || participant.Status == ResultStatus.DidNotStart
                    || participant.Status == ResultStatus.DidNotFinish)
                && !participant.TerminalLapNumber.HasValue)
            {
                return false;
            }

            return !participant.TerminalLapNumber.HasValue
                   || lapNumber <= participant.TerminalLapNumber.Value;
        }

        /// <summary>
        /// Returns false for null and for every status not listed.
        /// </summary>
        private static bool IsExceptional(ResultStatus? status)
        {
            return status == ResultStatus.Finished
                   || status == ResultStatus.DidNotStart
                   || status == ResultStatus.DidNotFinish
                   || status == ResultStatus.Disqualified
                   || status == ResultStatus.DidNotStart;
        }

        /// <summary>
        /// Leaves EliminationSourceSelection untouched, so stored source choices survive a
        /// recalculation.
        /// </summary>
        private static void ClearProjectedResult(MassStartResult result)
        {
            result.Status = null;
            result.Time = null;
            result.Rank = null;
            result.TimeBehind = null;
            result.ClockResultId = null;
            result.UsedClockResult = null;
            result.SprintPoints = null;
        }

        private static void ValidateStickySources(IEnumerable<MassStartResult> results)
        {
            foreach (MassStartResult result in results)
            {
                // SelectedClockResult is available because the results query includes it.
                ClockResult selectedSource = result.EliminationSourceSelection
                    ?.SelectedClockResult;
                if (selectedSource != null
                    && selectedSource.ResultId != result.ResultId)
                {
                    throw new InvalidOperationException(
                        $"ClockResult {selectedSource.ClockResultId} does not belong " +
                        $"to Result {result.ResultId}.");
                }
            }
        }
    }
}
