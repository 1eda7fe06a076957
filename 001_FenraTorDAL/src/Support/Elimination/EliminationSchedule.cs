/*
 * Works out and checks an elimination race schedule, in which each round removes a planned number
 * of skaters. GetTargetAfter gives how many skaters should remain after a given round sequence.
 * Validate walks the rounds in the order given and collects every rule broken rather than stopping
 * at the first one. ValidateStartingCount compares the configured field size with the real start
 * list. Both validators return their messages wrapped in a read-only result that is valid only
 * when no message was added.
 */
namespace FenraTor.DAL.Support.Elimination;

public static class EliminationSchedule
{
    public static int GetTargetAfter(
        int startingCount,
        IEnumerable<IEliminationRoundDefinition> rounds,
        int sequence)
    {
        if (rounds == null)
        {
            throw new ArgumentNullException(nameof(rounds));
        }

        // Rounds are selected by Sequence, not by position, so their order does not matter: start
        // 20 with rounds (1, 4) and (2, 4) gives 16 for sequence 1, 12 for sequence 2 and 20 for
        // sequence 0.
        return startingCount - rounds
            .Where(round => round.Sequence <= sequence)
            .Sum(round => round.PlannedEliminationCount);
    }

    public static EliminationScheduleValidationResult Validate(
        int startingCount,
        int totalLaps,
        int finalistCount,
        IEnumerable<IEliminationRoundDefinition> rounds)
    {
        var errors = new List<string>();
        // A null rounds argument becomes an empty list, so it is reported as a missing round
        // instead of throwing. The list is not sorted, so the increasing checks below judge the
        // caller's order.
        var ordered = rounds?.ToList() ?? [];

        if (startingCount <= 0)
        {
            errors.Add("Starting count must be positive.");
        }

        if (totalLaps <= 0)
        {
            errors.Add("Total laps must be positive.");
        }

        if (finalistCount <= 0)
        {
            errors.Add("Finalist count must be positive.");
        }

        if (ordered.Count == 0)
        {
            errors.Add("At least one elimination round is required.");
        }

        // These start at zero, so a first round with sequence or lap zero fails both the positive
        // check and the increasing check.
        var target = startingCount;
        var previousSequence = 0;
        var previousLap = 0;

        foreach (var round in ordered)
        {
            if (round == null)
            {
                errors.Add("Elimination rounds cannot be null.");
                // A null round changes neither the running target nor the previous values, so the
                // next round is compared with the last non-null one.
                continue;
            }

            if (round.Sequence <= 0)
            {
                errors.Add("Round sequence must be positive.");
            }

            if (round.EliminationLap <= 0)
            {
                errors.Add("Elimination lap must be positive.");
            }

            if (round.PlannedEliminationCount <= 0)
            {
                errors.Add("Planned elimination count must be positive.");
            }

            if (round.Sequence <= previousSequence)
            {
                errors.Add("Round sequences must be strictly increasing.");
            }

            if (round.EliminationLap <= previousLap)
            {
                errors.Add("Elimination laps must be strictly increasing.");
            }

            // A round on the last lap itself is rejected: with 20 total laps, lap 19 passes and
            // lap 20 fails.
            if (round.EliminationLap >= totalLaps)
            {
                errors.Add("Elimination rounds must occur before the final lap.");
            }

            target -= round.PlannedEliminationCount;
            // This is checked after every round, so an overshoot early in the schedule can add
            // this message more than once.
            if (target < finalistCount)
            {
                errors.Add("The scheduled target cannot be below the finalist count.");
            }

            previousSequence = round.Sequence;
            previousLap = round.EliminationLap;
        }

        // Example: start 20 with finalists 12 and rounds of 4 and 4 ends at 12 and passes. With no
        // rounds the target stays at the starting count.
        if (target != finalistCount)
        {
            errors.Add("The final scheduled target must equal the finalist count.");
        }

        return new EliminationScheduleValidationResult(errors);
    }

    public static EliminationScheduleValidationResult ValidateStartingCount(
        int configuredStartingCount,
        int actualStartingCount)
    {
        var errors = new List<string>();
        if (configuredStartingCount != actualStartingCount)
        {
            errors.Add(
                $"The elimination race configuration expects {configuredStartingCount} skaters, " +
                $"but the current start list contains {actualStartingCount}.");
        }

        return new EliminationScheduleValidationResult(errors);
    }
}

public sealed class EliminationScheduleValidationResult
{
    internal EliminationScheduleValidationResult(IList<string> errors)
    {
        // The errors are copied, so later changes to the caller's list do not reach the result.
        Errors = new List<string>(errors).AsReadOnly();
    }

    public bool IsValid => Errors.Count == 0;
    public IReadOnlyList<string> Errors { get; }
}
