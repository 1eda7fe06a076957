/*
 * Turns an elimination projection and the race's result rows into one display model: a running
 * order, the next round's sequence and lap, participants with missing evidence, completed rounds
 * newest first, and exceptional participants. Map joins projection participants to results by
 * ResultId and builds each row once through MapParticipant, so every list reuses the same row
 * objects. LatestCanonicalLap drives both the ordering of the active field and each active row's
 * lap, time and clock. The remaining classes are init-only data carriers for the projection and
 * its inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.Elimination;
using FenraTor.RaceController.Controllers.Models;

namespace FenraTor.RaceController.Models
{
    public static class EliminationPresentationMapper
    {
        public static EliminationPresentationDisplay Map(
            EliminationProjection projection,
            IEnumerable<ResultViewModel> canonicalResults,
            IEnumerable<IEliminationRoundDefinition > configuredRounds)

        {
            // A null projection gives an empty display rather than an error, while null results or
            // null rounds throw.
            if (projection == null)
            {
                return new EliminationPresentationDisplay();
            }
            if (canonicalResults == null)
            {
                throw new ArgumentNullException(nameof(canonicalResults));
            }
            if (configuredRounds == null)
            {
                throw new ArgumentNullException(nameof(configuredRounds));
            }

            // ToDictionary throws if two results share a ResultId, and the participant dictionary
            // below throws if the projection lists a ResultId twice; projection participants with
            // no matching result are dropped.
            var resultsById = canonicalResults.ToDictionary(x => x.ResultId);
            var participants = projection.Participants
                .Where(x => resultsById.ContainsKey(x.ResultId))
                .ToDictionary(x => x.ResultId,
                    x => MapParticipant(x, resultsById[x.ResultId]));
            // Participants with no projected status form the active field: most laps first, then
            // earliest passage of that lap, then cap number, CNR and ResultId as tie-breakers. For
            // example, A on lap 12 at 300.5 comes before B on lap 12 at 301.0, and both come
            // before C on lap 11. A result with no laps gets -1 and sorts last.
            var activeResultIds = projection.Participants
                .Where(x => x.Status == null && resultsById.ContainsKey(x.ResultId))
                .Select(x => resultsById[x.ResultId])
                .OrderByDescending(x => LatestCanonicalLap(x)?.Number ?? -1)
                .ThenBy(x => LatestCanonicalLap(x)?.PassageTime ?? decimal.MaxValue)
                .ThenBy(x => x.CapNumber ?? int.MaxValue)
                .ThenBy(x => x.CNR)
                .ThenBy(x => x.ResultId)
                .Select(x => x.ResultId)
                .ToArray();
            var activeResultIdSet = activeResultIds.ToHashSet();
            // Every other mapped participant is ordered by Rank, with unranked rows last, and is
            // then split by whether the result's own Status is still null.
            var inactiveResultIds = resultsById.Values
                .Where(x => participants.ContainsKey(x.ResultId) &&
                            !activeResultIdSet.Contains(x.ResultId))
                .OrderBy(x => x.Rank ?? int.MaxValue)
                .ThenBy(x => x.CapNumber ?? int.MaxValue)
                .ThenBy(x => x.CNR)
                .ThenBy(x => x.ResultId)
                .ToLookup(x => x.Status == null, x => x.ResultId);
            // The final order puts inactive rows whose result has no status yet first, then the
            // active field, then rows whose result already carries a status.
            var canonicalResultIds = inactiveResultIds[true]
                .Concat(activeResultIds)
                .Concat(inactiveResultIds[false])
                .ToArray();
            // Anyone removed by a completed round is kept out of the exceptional list, so they
            // appear only under AutomaticRounds.
            var automaticallyEliminatedResultIds = projection.CompletedRounds
                .SelectMany(x => x.EliminatedResultIds)
                .ToHashSet();
            var exceptionalParticipantIds = projection.Participants
                .Where(x => IsExceptional(x.Status) &&
                            !automaticallyEliminatedResultIds.Contains(x.ResultId))
                .Select(x => x.ResultId)
                .ToHashSet();
            // SingleOrDefault throws if two configured rounds share the unresolved sequence. A
            // null sequence matches no round, so NextRoundLap stays null.
            var nextRound = configuredRounds.SingleOrDefault(
                x => x.Sequence == projection.UnresolvedRoundSequence);

            // Every list looks IDs up through participants, so IDs without a matching result are
            // skipped instead of throwing. CurrentOrder and ExceptionalParticipants both follow
            // the canonical order.
            return new EliminationPresentationDisplay
            {
                CurrentOrder = canonicalResultIds
                    .Select(x => participants[x])
                    .ToArray(),
                NextRoundSequence = projection.UnresolvedRoundSequence,
                NextRoundLap = nextRound?.EliminationLap,
                MissingEvidence = projection.MissingResultIds
                    .Where(participants.ContainsKey)
                    .Select(x => participants[x])
                    .ToArray(),
                AutomaticRounds = projection.CompletedRounds
                    .OrderByDescending(x => x.Sequence)
                    .Select(round => new EliminationRoundDisplay
                    {
                        Sequence = round.Sequence,
                        EliminationLap = round.EliminationLap,
                        Participants = round.EliminatedResultIds
                            .Where(participants.ContainsKey)
                            .Select(id => participants[id])
                            .ToArray()
                    })
                    .ToArray(),
                ExceptionalParticipants = canonicalResultIds
                    .Where(exceptionalParticipantIds.Contains)
                    .Select(x => participants[x])
                    .ToArray()
            };
        }

        /// <summary>
        /// Rows with a projected status take their lap, time and clock from the terminal lap and
        /// the result. Rows without one take them from the latest lap. Lap shows TerminalLapNumber
        /// only when TerminalClockLapId matches one of the result's laps; otherwise it is null.
        /// SourceClock falls back to the result's SourceClockDetails when the terminal lap or its
        /// clock chain is absent.
        /// </summary>
        private static EliminationParticipantDisplay MapParticipant(
            ProjectedEliminationParticipant projected,
            ResultViewModel result)
        {
            var latest = LatestCanonicalLap(result);

            var terminalLap = projected.TerminalClockLapId is { } clockId
                ? result.Laps?.FirstOrDefault(x => x.ClockLapId == clockId)
                : null;

            var hasTerminalLap = terminalLap != null;
            var exceptionalParticipant = projected.Status != null;

            return new EliminationParticipantDisplay
            {
                ResultId = result.ResultId,
                Rank = result.Rank,
                Cnr = result.CNR,
                CapNumber = result.CapNumber,
                Name = result.CompetitorName,
                Country = result.Country,

                Lap = exceptionalParticipant ?
                    (hasTerminalLap ?
                        (projected.TerminalLapNumber is { } n ? (decimal?)n : null) :
                        null) :
                    latest?.Number,

                TerminalLap = hasTerminalLap
                    ? projected.TerminalLapNumber
                    : null,

                Status = StatusText(result.Status),

                Time = exceptionalParticipant
                    ? result.Time
                    : latest?.PassageTime,

                SourceClock =
                    exceptionalParticipant
                        ? (terminalLap?.ClockLap?.ClockResult?.Clock
                           ?? result.SourceClockDetails)
                        : latest?.ClockLap?.ClockResult?.Clock
            };
        }

        /// <summary>
        /// The highest lap number wins. Ties are broken by the earlier PassageTime and then the
        /// lower LapId, so the pick is the same on every call. An empty lap list returns null, as
        /// does a null one.
        /// </summary>
        private static Lap LatestCanonicalLap(ResultViewModel result)
        {
            var laps = result.Laps;
            if (laps == null)
            {
                return null;
            }

            return laps
                .OrderByDescending(x => x.Number)
                .ThenBy(x => x.PassageTime)
                .ThenBy(x => x.LapId)
                .FirstOrDefault();
        }

        /// <summary>
        /// Only these five statuses count as exceptional; null or any other value does not.
        /// </summary>
        private static bool IsExceptional(ResultStatus? status) =>
            status is ResultStatus.Eliminated or ResultStatus.DidNotFinish
                or ResultStatus.Disqualified or ResultStatus.DidNotStart
                or ResultStatus.Withdrawn;

        /// <summary>
        /// Any status outside these five, including null, displays as an empty string.
        /// </summary>
        private static string StatusText(ResultStatus? status) => status switch
        {
            ResultStatus.Eliminated => "ELM",
            ResultStatus.DidNotFinish => "DNF",
            ResultStatus.Disqualified => "DQ",
            ResultStatus.DidNotStart => "DNS",
            ResultStatus.Withdrawn => "WDR",
            _ => string.Empty
        };
    }

    /// <summary>
    /// The elimination state Map consumes. Collections default to empty arrays, so Map can
    /// enumerate them without null checks.
    /// </summary>
    public sealed class EliminationProjection
    {
        public IReadOnlyList<ProjectedEliminationParticipant> Participants { get; init; } =
            Array.Empty<ProjectedEliminationParticipant>();
        public IReadOnlyList<ProjectedEliminationRound> CompletedRounds { get; init; } =
            Array.Empty<ProjectedEliminationRound>();
        public int? UnresolvedRoundSequence { get; init; }
        public IReadOnlyList<int> MissingResultIds { get; init; } = Array.Empty<int>();
    }

    public sealed class ProjectedEliminationParticipant
    {
        public int ResultId { get; init; }
        /// <summary>
        /// A null Status puts the participant in the active field and makes MapParticipant use the
        /// latest lap instead of the terminal lap.
        /// </summary>
        public ResultStatus? Status { get; init; }
        public decimal? Time { get; init; }
        public int? TerminalLapNumber { get; init; }
        /// <summary>
        /// This is matched against each result lap's ClockLapId to find the terminal lap.
        /// </summary>
        public int? TerminalClockLapId { get; init; }
    }

    public sealed class ProjectedEliminationRound
    {
        public int Sequence { get; init; }
        public int EliminationLap { get; init; }
        public IReadOnlyList<int> EliminatedResultIds { get; init; } = Array.Empty<int>();
    }

    public sealed class EliminationProjectionInput
    {
        public int StartingSkaterCount { get; init; }
        public int TotalLaps { get; init; }
        public int FinalistCount { get; init; }
        public IReadOnlyList<EliminationRoundInput> Rounds { get; init; } = Array.Empty<EliminationRoundInput>();
        public IReadOnlyList<EliminationParticipantInput> Participants { get; init; } = Array.Empty<EliminationParticipantInput>();
    }

    /// <summary>
    /// Because it implements IEliminationRoundDefinition, it can be passed to Map as a configured
    /// round, where only Sequence and EliminationLap are read.
    /// </summary>
    public sealed class EliminationRoundInput:IEliminationRoundDefinition
    {
        public int Sequence { get; init; }
        public int EliminationLap { get; init; }
        public int PlannedEliminationCount { get; init; }
    }

    public sealed class EliminationParticipantInput
    {
        public int ResultId { get; init; }
        public ResultStatus? SelectedStatus { get; init; }
        public decimal? SelectedClockTime { get; init; }
        public int? SelectedTerminalLapNumber { get; init; }
        public bool HasCompletedClockResult { get; init; }
        public IReadOnlyList<EliminationOfficialLapInput> Laps { get; init; } = Array.Empty<EliminationOfficialLapInput>();
    }

    public sealed class EliminationOfficialLapInput
    {
        public int ClockLapId { get; init; }
        public int Number { get; init; }
        public decimal PassageTime { get; init; }
    }
}
