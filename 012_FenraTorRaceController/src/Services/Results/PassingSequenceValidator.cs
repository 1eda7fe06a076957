/*
 * Checks passing times before and after projection. ValidateSourceSequences walks each clock
 * result's raw laps, and ValidateCanonicalProjection walks each projected result's canonical laps.
 * Both record one coded issue for each lap that fails the shared rules in IntervalError,
 * collecting every issue rather than stopping at the first; an empty list means every lap passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.RaceController.Services.Results;

public sealed class PassingSequenceValidator
{
    public IReadOnlyList<ResultEditorIssue> ValidateSourceSequences(ResultProjectionInput input)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));
        var issues = new List<ResultEditorIssue>();

        foreach (var result in input.ClockResults)
        {
            var laps = result.Laps
                .OrderBy(x => x.Number)
                .ThenBy(x => x.ClockLapId)
                .ToList();

            foreach (var lap in laps)
            {
                // The previous passage is the last earlier-ordered one with a lower number; a lap
                // passage may only follow laps, while a non-lap passage may follow any passage.
                var previous = laps.LastOrDefault(x => x.Number < lap.Number && (!lap.IsLap || x.IsLap));
                // Lap time counts from the segment offset when this lap is its own restart lap and
                // an offset is set, otherwise from the previous passage, or from zero when there
                // is none. Example: passage 95.5 after a previous passage at 60 gives 35.5.
                var lapTime = lap.PassageTime - (lap.RestartLap == lap.Number && lap.SegmentOffset.HasValue ? lap.SegmentOffset.Value : previous?.PassageTime ?? 0m);
                var code = IntervalError(lap.PassageTime, lapTime, "NegativeSourceLapTime");
                if (code is not null)
                {
                    issues.Add(new ResultEditorIssue
                    {
                        Code = code,
                        Key = new MeasurementRowKey(result.ResultId, result.ClockId, lap.Number),
                        ClockLapId = lap.ClockLapId,
                        PreviousClockLapId = previous?.ClockLapId
                    });
                }
            }
        }

        return issues.AsReadOnly();
    }

    public IReadOnlyList<ResultEditorIssue> ValidateCanonicalProjection(ResultProjection projection)
    {
        if (projection is null) throw new ArgumentNullException(nameof(projection));
        var issues = new List<ResultEditorIssue>();

        foreach (var result in projection.Results)
        {
            EditorCanonicalLap? previous = null;
            foreach (var lap in result.Laps.OrderBy(x => x.Number))
            {
                var code = IntervalError(lap.PassageTime, lap.Time, "NegativeCanonicalLapTime");
                if (code is not null)
                {
                    // A canonical lap with no clock is keyed with clock id 0.
                    issues.Add(new ResultEditorIssue
                    {
                        Code = code,
                        Key = new MeasurementRowKey(result.ResultId, lap.ClockId ?? 0, lap.Number),
                        ClockLapId = lap.ClockLapId,
                        PreviousClockLapId = previous?.ClockLapId
                    });
                }

                previous = lap;
            }
        }

        return issues.AsReadOnly();
    }

    private static string? IntervalError(decimal passage, decimal duration, string negativeCode)
    {
        // Negative values are checked first, so a negative lap also out of range reports only the
        // negative code.
        if (passage < 0 || duration < 0) return negativeCode;
        if (passage > 999999999.999m) return "PassingTimeOutOfRange";
        // Allows at most three decimals: 12.3456 truncates to 12.345, which differs, so it fails.
        if (passage != decimal.Truncate(passage * 1000) / 1000m)
            return "PassingTimePrecision";
        // Duration is rounded to hundredths first, so 9999.994 passes while 9999.996 rounds to
        // 10000.00 and fails.
        return decimal.Round(duration, 2) <= 9999.99m ? null : "LapTimeOutOfRange";
    }
}
