/*
 * Rolls a clock-timed elimination race back to a restart lap. Apply removes each result's laps
 * from that lap on, resets status and time from operator choices, re-runs the elimination
 * calculation through Project and writes the projected status and time back. It returns a time
 * offset and the removed laps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services
{
    public sealed class ClockRaceRollback
    {
        public decimal Offset { get; init; }
        public IReadOnlyList<ClockLap> DiscardedLaps { get; init; }
    }

    public static class ClockRaceRestartRules
    {
        /// <summary>
        /// Suggests the lap after the last completed elimination, capped at the race length; with
        /// no projection or no completed round it suggests lap 1. Example: last elimination on lap
        /// 6 of 20 gives 7.
        /// </summary>
        internal static int SuggestRestartLap(EliminationProjection projection, int totalLaps)
            => Math.Min(Math.Max(1, totalLaps), (projection?.CompletedRounds.LastOrDefault()?.EliminationLap ?? 0) + 1);

        public static ClockRaceRollback Apply(IReadOnlyCollection<ClockResult> results, int restartLap, EliminationRaceSession session)
        {
            if (restartLap < 1 || restartLap > session.TotalLaps) throw new ArgumentOutOfRangeException(nameof(restartLap));
            // These are the counted passages on the last lap kept by the restart, and the earliest
            // of them becomes the offset.
            var retained = results.SelectMany(x => x.ClockLaps).Where(x => x.IsLap && x.Number == restartLap - 1).ToArray();
            if (restartLap > 1 && retained.Length == 0) throw new InvalidOperationException("This clock has no counted passage on the last retained lap.");
            var offset = restartLap == 1 ? 0m : retained.Min(x => x.PassageTime);
            // Collected before the removal loop below, which would otherwise leave nothing to
            // collect; unlike retained, this also includes passages not counted as laps.
            var discarded = results.SelectMany(x => x.ClockLaps).Where(x => x.Number >= restartLap).ToArray();
            foreach (var result in results)
            {
                foreach (var l in result.ClockLaps.Where(x => x.Number >= restartLap).ToArray()) result.ClockLaps.Remove(l);
                result.Status = result.OperatorStatus;
                // Project reads Time only for results without an operator status, so those results
                // reach the calculator with no clock time.
                result.Time = result.OperatorStatus == null ? null : result.ClockLaps.Where(x => x.IsLap).OrderByDescending(x => x.Number).Select(x => (decimal?)x.PassageTime).FirstOrDefault();
                result.Rank = null; result.TimeBehind = null;
            }
            var projection = Project(results, session);
            foreach (var source in results)
            {
                // Single throws unless the projection returns exactly one row per result id.
                var row = projection.Participants.Single(x => x.ResultId == source.ResultId);
                source.Status = source.OperatorStatus ?? row.Status;
                source.Time = row.Time;
            }
            return new ClockRaceRollback { Offset = offset, DiscardedLaps = discarded };
        }

        /// <summary>
        /// HasCompletedClockResult depends on Status, so after Apply's reset only an
        /// operator-chosen Finished status counts.
        /// </summary>
        public static EliminationProjection Project(IEnumerable<ClockResult> results, EliminationRaceSession session) => EliminationProjectionCalculator.Calculate(
            new EliminationProjectionInput
            {
                StartingSkaterCount = session.StartingSkaterCount,
                TotalLaps = session.TotalLaps,
                FinalistCount = session.FinalistCount,
                Rounds = session.Rounds,
                Participants = results.Select(x => new EliminationParticipantInput
                {
                    ResultId = x.ResultId,
                    SelectedStatus = x.OperatorStatus,
                    SelectedClockTime = x.OperatorStatus == null ? x.Time : x.ClockLaps.Where(l => l.IsLap).OrderByDescending(l => l.Number).Select(l => (decimal?)l.PassageTime).FirstOrDefault(),
                    HasCompletedClockResult = x.Status == ResultStatus.Finished,
                    Laps = x.ClockLaps.Where(l => l.IsLap).Select(l => new EliminationOfficialLapInput { ClockLapId = l.ClockLapId, Number = (int)l.Number, PassageTime = l.PassageTime }).ToArray()
                }).ToArray()
            });
    }
}
