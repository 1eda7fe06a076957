/*
 * An immutable snapshot of one competition's elimination-race setup and its display models.
 * Capture copies the configuration's counts and rounds, together with the given result ids and
 * clocks, into read-only collections, while Empty gives a session with zero counts and no rounds,
 * results or clocks. The display classes are init-only carriers whose list properties start as
 * empty arrays. Because every list is sorted before it is stored, two captures of the same inputs
 * list their items in the same order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FenraTor.DAL.Entities;

namespace FenraTor.RaceController.Models
{
    public sealed class EliminationRaceSession
    {
        /// <summary>
        /// Private, so sessions come only from Empty or Capture; the lists are stored exactly as
        /// given.
        /// </summary>
        private EliminationRaceSession(int competitionId, int startingSkaterCount, int totalLaps, int finalistCount, IReadOnlyList<EliminationRoundInput> rounds, IReadOnlyList<int> resultIds, IReadOnlyList<EliminationSessionClock> clocks)
        {
            CompetitionId = competitionId;
            StartingSkaterCount = startingSkaterCount;
            TotalLaps = totalLaps;
            FinalistCount = finalistCount;
            Rounds = rounds;
            ResultIds = resultIds;
            Clocks = clocks;
        }

        public int CompetitionId { get; }
        public int StartingSkaterCount { get; }
        public int TotalLaps { get; }
        public int FinalistCount { get; }
        public IReadOnlyList<EliminationRoundInput> Rounds { get; }
        public IReadOnlyList<int> ResultIds { get; }
        public IReadOnlyList<EliminationSessionClock> Clocks { get; }

        /// <summary>
        /// Only the competition id is kept; a caller can tell an empty session by its zero counts
        /// and empty lists.
        /// </summary>
        public static EliminationRaceSession Empty(int competitionId)
        {
            return new EliminationRaceSession(competitionId, 0, 0, 0, Array.AsReadOnly(Array.Empty<EliminationRoundInput>()), Array.AsReadOnly(Array.Empty<int>()), Array.AsReadOnly(Array.Empty<EliminationSessionClock>()));
        }

        public static EliminationRaceSession Capture(int competitionId, CompetitionEliminationConfiguration configuration, IEnumerable<int> resultIds, IEnumerable<Clock> clocks)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (resultIds == null) throw new ArgumentNullException(nameof(resultIds));
            if (clocks == null) throw new ArgumentNullException(nameof(clocks));
            // OrderBy is stable, so rounds sharing a Sequence keep their configuration order. Each
            // round is copied into a new EliminationRoundInput, so the session holds no reference
            // to the configuration's round objects.
            EliminationRoundInput[] rounds = configuration.Rounds.OrderBy(x => x.Sequence).Select(x => new EliminationRoundInput
            {
                Sequence = x.Sequence,
                EliminationLap = x.EliminationLap,
                PlannedEliminationCount = x.PlannedEliminationCount
            }).ToArray();
            // Duplicates are dropped before sorting, so input {7, 3, 7} is stored as [3, 7].
            int[] orderedResultIds = resultIds.Distinct().OrderBy(x => x).ToArray();
            // Only each clock's id and priority are kept, ordered by ClockId.
            EliminationSessionClock[] orderedClocks = clocks.OrderBy(x => x.ClockId).Select(x => new EliminationSessionClock(x.ClockId, x.Priority)).ToArray();
            return new EliminationRaceSession(competitionId, configuration.StartingSkaterCount, configuration.TotalLaps, configuration.FinalistCount, new ReadOnlyCollection<EliminationRoundInput>(rounds), new ReadOnlyCollection<int>(orderedResultIds), new ReadOnlyCollection<EliminationSessionClock>(orderedClocks));
        }
    }

    public sealed class EliminationSessionClock
    {
        public EliminationSessionClock(int clockId, int priority)
        {
            ClockId = clockId;
            Priority = priority;
        }

        public int ClockId { get; }
        public int Priority { get; }
    }

    public sealed class EliminationRoundDisplay
    {
        public int Sequence { get; init; }
        public int EliminationLap { get; init; }
        /// <summary>
        /// Defaults to an empty array, so an initializer that leaves it out still gives a non-null
        /// list to enumerate.
        /// </summary>
        public IReadOnlyList<EliminationParticipantDisplay> Participants { get; init; } = Array.Empty<EliminationParticipantDisplay>();
    }

    public sealed class EliminationPresentationDisplay
    {
        public int? NextRoundSequence { get; init; }
        public int? NextRoundLap { get; init; }
        public IReadOnlyList<EliminationParticipantDisplay> CurrentOrder { get; init; } = Array.Empty<EliminationParticipantDisplay>();
        public IReadOnlyList<EliminationParticipantDisplay> MissingEvidence { get; init; } = Array.Empty<EliminationParticipantDisplay>();
        public IReadOnlyList<EliminationRoundDisplay> AutomaticRounds { get; init; } = Array.Empty<EliminationRoundDisplay>();
        public IReadOnlyList<EliminationParticipantDisplay> ExceptionalParticipants { get; init; } = Array.Empty<EliminationParticipantDisplay>();
    }
}
