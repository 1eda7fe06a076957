/*
 * Maps the calculation context, canonical laps and each participant's selected clock result into
 * the input shape of EliminationProjectionCalculator, then returns that calculator's projection.
 * Participants come from selectedResults, and each one's laps are looked up in the laps dictionary
 * by the same result id, so every selected id needs a lap entry. A null selected result is passed
 * with no status, time or terminal lap, and with HasCompletedClockResult false.
 */
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services.Results;

internal static class EliminationProjectionAdapter
{
    /// <summary>
    /// The highest lap number passed at or before the selected clock time
    /// of a terminal status. Null when there is no result, no time, or
    /// no terminal status.
    /// </summary>
    private static int? GetSelectedTerminalLapNumber(
        EditorClockResult? source)
    {
        if (source?.Time is null ||
            (source.Status != ResultStatus.DidNotFinish
             && source.Status != ResultStatus.Eliminated
             && source.Status != ResultStatus.Disqualified))
        {
            return null;
        }

        // Non-lap passages are ignored. Example: status Eliminated at time 300, with lap 5 passed
        // at 250 and lap 6 at 310, yields 5.
        return source.Laps
            .Where(lap => lap.IsLap && lap.PassageTime <= source.Time.Value)
            .OrderByDescending(lap => lap.Number)
            .Select(lap => (int?)lap.Number)
            .FirstOrDefault();
    }
    /// <summary>
    /// Every canonical lap must have a ClockLapId, because reading Value on a null nullable throws.
    /// </summary>
    public static EliminationProjection Calculate(
        ResultCalculationContext context,
        IReadOnlyDictionary<int, List<EditorCanonicalLap>> laps,
        IReadOnlyDictionary<int, EditorClockResult?> selectedResults)
        => EliminationProjectionCalculator.Calculate(new EliminationProjectionInput
        {
            StartingSkaterCount = context.StartingSkaterCount,
            TotalLaps = (int)context.TotalLaps,
            FinalistCount = context.FinalistCount,
            Rounds = [.. context.Rounds.Select(x => new EliminationRoundInput
            {
                Sequence = x.Sequence,
                EliminationLap = x.EliminationLap,
                PlannedEliminationCount = x.PlannedEliminationCount
            })],
            Participants = [.. selectedResults.Select(pair => new EliminationParticipantInput
            {
                ResultId = pair.Key,
                SelectedStatus = pair.Value?.Status,
                SelectedClockTime = pair.Value?.Time,
                HasCompletedClockResult = pair.Value is not null,
                SelectedTerminalLapNumber = GetSelectedTerminalLapNumber(pair.Value),
                Laps = [.. laps[pair.Key].Select(lap => new EliminationOfficialLapInput
                {
                    ClockLapId = lap.ClockLapId!.Value,
                    Number = (int)lap.Number,
                    PassageTime = lap.PassageTime
                })]
            })]
        });
}
