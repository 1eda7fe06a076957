/*
 * Turns a stored elimination configuration into a printable schedule: rounds sorted by Sequence,
 * each with the laps still to skate and the number of skaters left after its planned eliminations.
 * From throws InvalidOperationException for a null configuration or one that fails
 * EliminationSchedule.Validate, so every schedule it returns has passed validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.Elimination;

namespace FenraTor.Printing.Support
{
    internal sealed class EliminationDrawSchedule
    {
        public int StartingSkaterCount { get; private set; }
        public int TotalLaps { get; private set; }
        public int FinalistCount { get; private set; }
        public List<EliminationDrawRound> Rounds { get; private set; }

        /// <summary>
        /// Example: 20 starters and 10 laps, with rounds at laps 4 and 7 removing 5 skaters each,
        /// give rows with 6 and 3 laps remaining and 15 then 10 skaters left.
        /// </summary>
        public static EliminationDrawSchedule From(CompetitionEliminationConfiguration configuration)
        {
            if (configuration is null)
            {
                throw new InvalidOperationException("Configure the elimination schedule before printing the draw.");
            }

            // A null Rounds list counts as empty. Sorting before validation means validation and
            // the running count both see the rounds in sequence order.
            var orderedRounds = (configuration.Rounds ?? new List<CompetitionEliminationRound>())
                .OrderBy(round => round.Sequence)
                .ToList();
            var validation = EliminationSchedule.Validate(
                configuration.StartingSkaterCount,
                configuration.TotalLaps,
                configuration.FinalistCount,
                orderedRounds);

            if (!validation.IsValid)
            {
                throw new InvalidOperationException("Cannot print the elimination schedule: " + string.Join(" ", validation.Errors));
            }

            // The projection decrements remaining as it goes, so each round's count depends on the
            // rounds before it and holds only because ToList enumerates once, in order.
            var remaining = configuration.StartingSkaterCount;
            return new EliminationDrawSchedule
            {
                StartingSkaterCount = configuration.StartingSkaterCount,
                TotalLaps = configuration.TotalLaps,
                FinalistCount = configuration.FinalistCount,
                Rounds = orderedRounds.Select(round => new EliminationDrawRound
                {
                    Sequence = round.Sequence,
                    EliminationLap = round.EliminationLap,
                    LapsRemaining = configuration.TotalLaps - round.EliminationLap,
                    PlannedEliminationCount = round.PlannedEliminationCount,
                    RemainingSkaterCount = remaining -= round.PlannedEliminationCount
                }).ToList()
            };
        }
    }

    /// <summary>
    /// One computed round of the draw printout.
    /// </summary>
    internal sealed class EliminationDrawRound
    {
        public int Sequence { get; set; }
        public int EliminationLap { get; set; }
        public int LapsRemaining { get; set; }
        public int PlannedEliminationCount { get; set; }
        public int RemainingSkaterCount { get; set; }
    }
}
