/*
 * Projects which skaters each round of an elimination race cuts, and which skaters finish, from
 * their lap passages and any status already chosen for them. Calculate builds one mutable
 * ParticipantState per skater with CreateState. It then walks the rounds in Sequence order and
 * shares those states across rounds, so a skater cut once stays out of every later round.
 * IsExceptionalEffective decides when a preset status takes a skater out of a round. The walk
 * stops at the first round where an eligible skater has no passage on the elimination lap, and
 * CompleteFinalists runs only when no round stopped it.
 */
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services
{
    public static class EliminationProjectionCalculator
    {
        public static EliminationProjection Calculate(EliminationProjectionInput input)
        {
            if (input == null)
            {
                throw new System.ArgumentNullException(nameof(input));
            }

            if (input.Rounds == null)
            {
                throw new System.ArgumentException("Rounds cannot be null.", nameof(input));
            }

            if (input.Participants == null)
            {
                throw new System.ArgumentException("Participants cannot be null.", nameof(input));
            }

            // ToDictionary throws ArgumentException if two participants share a ResultId.
            var states = input.Participants
                .OrderBy(x => x.ResultId)
                .ToDictionary(x => x.ResultId, CreateState);

            var completedRounds = new System.Collections.Generic.List<ProjectedEliminationRound>();
            int eliminatedSoFar = 0;
            int? unresolvedRound = null;
            System.Collections.Generic.IReadOnlyList<int> missing = System.Array.Empty<int>();

            foreach (var round in input.Rounds.OrderBy(x => x.Sequence))
            {
                // The target comes from cumulative planned cuts, not actual ones, so a tie that
                // over-cuts shrinks later surplus. With 10 starters and 2 planned per round, round
                // 1 expects 8 and may cut 3 on a tie; round 2 then expects 6 from 7 eligible,
                // giving a surplus of 1.
                eliminatedSoFar += round.PlannedEliminationCount;
                var expectedEffectiveCount = input.StartingSkaterCount - eliminatedSoFar;

                // Skaters whose exceptional status already applies at this lap leave the pool, so
                // they count toward the planned cut instead of being ranked.
                var eligible = states.Values
                    .Where(x => !x.IsAutomaticallyEliminated && !IsExceptionalEffective(x, round.EliminationLap))
                    .OrderBy(x => x.Input.ResultId)
                    .ToList();

                // Lap is null when the skater has no passage on the elimination lap; with several
                // passages, the lowest ClockLapId is used.
                var candidates = eligible
                    .Select(x => new RoundLapCandidate(
                        x,
                        x.Input.Laps
                            .Where(lap => lap.Number == round.EliminationLap)
                            .OrderBy(lap => lap.ClockLapId)
                            .FirstOrDefault()))
                    .ToList();

                var missingThisRound = candidates
                    .Where(x => x.Lap == null)
                    .Select(x => x.State.Input.ResultId)
                    .OrderBy(x => x)
                    .ToArray();
                // Breaking leaves this and later rounds out of CompletedRounds and keeps
                // CompleteFinalists from running, while cuts from earlier rounds stay applied to
                // the states.
                if (missingThisRound.Length > 0)
                {
                    unresolvedRound = round.Sequence;
                    missing = missingThisRound;
                    break;
                }

                int surplus = System.Math.Max(0, eligible.Count - expectedEffectiveCount);
                // Latest passage comes first, so the slowest skaters head the list, and ResultId
                // orders equal times. Lap is never null here because the missing check has passed.
                var ranked = candidates
                    .OrderByDescending(x => x.Lap.PassageTime)
                    .ThenBy(x => x.State.Input.ResultId)
                    .ToList();

                var eliminatedNow = new System.Collections.Generic.List<RoundLapCandidate>();
                if (surplus > 0 && ranked.Count > 0)
                {
                    // Everyone at or after the cutoff time is cut, so ties can cut more than the
                    // surplus. With a surplus of 2 and times 50.3, 50.1, 50.1, 49.8, the cutoff
                    // index is 1 and the cutoff time is 50.1, so three skaters go.
                    int cutoffIndex = (System.Math.Min(surplus, ranked.Count)) - 1;
                    var cutoffTime = ranked[cutoffIndex].Lap.PassageTime;
                    eliminatedNow.AddRange(ranked.Where(x => x.Lap.PassageTime >= cutoffTime));
                }

                foreach (var candidate in eliminatedNow)
                {
                    // A skater with an exceptional status who still raced here, because its
                    // terminal lap lies beyond this elimination lap, leaves later rounds but keeps
                    // its own status, time and terminal lap. Setting Status to Eliminated also
                    // makes IsExceptional true.
                    candidate.State.IsAutomaticallyEliminated = true;
                    if (!candidate.State.IsExceptional)
                    {
                        candidate.State.Status = ResultStatus.Eliminated;
                        candidate.State.Time = candidate.Lap.PassageTime;
                        candidate.State.TerminalLapNumber = candidate.Lap.Number;
                        candidate.State.TerminalClockLapId = candidate.Lap.ClockLapId;
                    }
                }

                completedRounds.Add(new ProjectedEliminationRound
                {
                    Sequence = round.Sequence,
                    EliminationLap = round.EliminationLap,
                    EliminatedResultIds = eliminatedNow.Select(x => x.State.Input.ResultId).OrderBy(x => x).ToArray()
                });
            }

            if (!unresolvedRound.HasValue)
            {
                CompleteFinalists(input.TotalLaps, states.Values);
            }

            return new EliminationProjection
            {
                Participants = states.Values
                    .OrderBy(x => x.Input.ResultId)
                    .Select(x => new ProjectedEliminationParticipant
                    {
                        ResultId = x.Input.ResultId,
                        Status = x.Status,
                        Time = x.Time,
                        TerminalLapNumber = x.TerminalLapNumber,
                        TerminalClockLapId = x.TerminalClockLapId
                    })
                    .ToArray(),
                CompletedRounds = completedRounds.ToArray(),
                UnresolvedRoundSequence = unresolvedRound,
                MissingResultIds = missing
            };
        }

        /// <summary>
        /// DidNotFinish and DidNotStart keep only the status. Eliminated, Withdrawn and
        /// Disqualified also keep the selected clock time and, when that time exists, look up a
        /// terminal lap.
        /// </summary>
        private static ParticipantState CreateState(EliminationParticipantInput participant)
        {
            var state = new ParticipantState(participant);
            if (participant.SelectedStatus == ResultStatus.DidNotFinish ||
                participant.SelectedStatus == ResultStatus.DidNotStart)
            {
                state.Status = participant.SelectedStatus;
                return state;
            }

            // Any other selected status, such as Finished, is ignored. The state starts with no
            // status and is decided by the rounds.
            if (participant.SelectedStatus != ResultStatus.Eliminated &&
                participant.SelectedStatus != ResultStatus.Withdrawn &&
                participant.SelectedStatus != ResultStatus.Disqualified)
            {
                return state;
            }

            state.Status = participant.SelectedStatus;
            state.Time = participant.SelectedClockTime;
            if (!participant.SelectedClockTime.HasValue)
            {
                return state;
            }

            // A selected terminal lap number picks the passage on that lap; otherwise the latest
            // lap passed at or before the selected clock time is used. The highest lap number
            // wins, and ties take the lowest ClockLapId. With no match, the terminal lap stays
            // null, so IsExceptionalEffective drops the skater from every round.
            var lap = participant.Laps
                .Where(x =>
                    participant.SelectedTerminalLapNumber.HasValue
                        ? x.Number == participant.SelectedTerminalLapNumber.Value
                        : x.PassageTime <= participant.SelectedClockTime.Value)
                .OrderByDescending(x => x.Number)
                .ThenBy(x => x.ClockLapId)
                .FirstOrDefault();

            if (lap == null)
            {
                return state;
            }

            state.TerminalLapNumber = lap.Number;
            state.TerminalClockLapId = lap.ClockLapId;
            return state;
        }

        /// <summary>
        /// A Withdrawn skater with terminal lap 12 still races an elimination on lap 10 but is left
        /// out of one on lap 12 or later.
        /// </summary>
        private static bool IsExceptionalEffective(ParticipantState state, int eliminationLap)
        {
            if (!state.IsExceptional)
            {
                return false;
            }

            if (state.Status == ResultStatus.DidNotFinish ||
                state.Status == ResultStatus.DidNotStart)
            {
                return true;
            }

            // With no known terminal lap, the status is treated as applying from the start.
            if (!state.TerminalLapNumber.HasValue)
            {
                return true;
            }

            return state.TerminalLapNumber.Value <= eliminationLap;
        }

        private static void CompleteFinalists(
            int totalLaps,
            System.Collections.Generic.IEnumerable<ParticipantState> states)
        {
            // A finalist is marked Finished only with a final-lap passage and a completed clock
            // result. Otherwise its status stays null.
            foreach (var state in states.Where(x => !x.IsAutomaticallyEliminated && !x.IsExceptional))
            {
                // A finalist's time is the selected clock time, not the passage time of the final
                // lap.
                var terminal = state.Input.Laps
                    .Where(x => x.Number == totalLaps)
                    .OrderBy(x => x.ClockLapId)
                    .FirstOrDefault();

                if (terminal != null && state.Input.HasCompletedClockResult)
                {
                    state.Status = ResultStatus.Finished;
                    state.Time = state.Input.SelectedClockTime;
                    state.TerminalLapNumber = terminal.Number;
                    state.TerminalClockLapId = terminal.ClockLapId;
                }
            }
        }

        /// <summary>
        /// Holds one skater's projected outcome. Input is fixed, while CreateState, the round loop
        /// and CompleteFinalists write the other fields in that order.
        /// </summary>
        private sealed class ParticipantState
        {
            public ParticipantState(EliminationParticipantInput input)
            {
                Input = input;
            }

            public EliminationParticipantInput Input { get; }
            public bool IsAutomaticallyEliminated { get; set; }
            public ResultStatus? Status { get; set; }
            public decimal? Time { get; set; }
            public int? TerminalLapNumber { get; set; }
            public int? TerminalClockLapId { get; set; }
            /// <summary>
            /// Eliminated is included, so skaters cut in this projection also count as
            /// exceptional in CompleteFinalists.
            /// </summary>
            public bool IsExceptional =>
                Status == ResultStatus.Eliminated ||
                Status == ResultStatus.DidNotFinish ||
                Status == ResultStatus.DidNotStart ||
                Status == ResultStatus.Withdrawn ||
                Status == ResultStatus.Disqualified;
        }

        /// <summary>
        /// Pairs a skater's state with its passage on the current round's elimination lap, or null
        /// when there is no passage.
        /// </summary>
        private sealed class RoundLapCandidate
        {
            public RoundLapCandidate(
                ParticipantState state,
                EliminationOfficialLapInput lap)
            {
                State = state;
                Lap = lap;
            }

            public ParticipantState State { get; }
            public EliminationOfficialLapInput Lap { get; }
        }
    }
}
