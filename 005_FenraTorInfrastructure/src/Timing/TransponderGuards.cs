/*
 * Decides whether a transponder sample may be used, returning the first reason to hold it back, or
 * None. Speed checks skater, visibility, running state, race start, speed bounds and the finish
 * window in a fixed order. Delta adds the need for a reference. Describe turns each hold into a
 * short label.
 */
namespace FenraTor.Infrastructure.Timing;

public static class TransponderGuard
{
    public const decimal MinimumRunningTime = 12m;
    public const decimal MinimumSpeedKmH = 30m;
    public const decimal MaximumSpeedKmH = 75m;
    public const decimal FinishMarginLaps = 0.25m;
    public const decimal KmHPerMs = 3.6m;

    public static TransponderHold Speed(TransponderSample sample)
    {
        if (!sample.HasSkater)
        {
            return TransponderHold.NoSkater;
        }

        if (sample.IsHidden)
        {
            return TransponderHold.Hidden;
        }

        if (!sample.IsRunning)
        {
            return TransponderHold.NotRunning;
        }

        // Samples in the first 12 seconds of running time are held as race start before speed is
        // looked at.
        if (sample.RunningTime < MinimumRunningTime)
        {
            return TransponderHold.RaceStart;
        }

        // Speed arrives in m/s and times 3.6 gives km/h. For example, 10 m/s is 36 km/h and
        // passes, while 8 m/s is 28.8 km/h and is too low.
        var kmh = sample.SpeedMs * KmHPerMs;
        if (kmh <= 0m)
        {
            return TransponderHold.NoSpeed;
        }

        if (kmh < MinimumSpeedKmH)
        {
            return TransponderHold.SpeedTooLow;
        }

        if (kmh > MaximumSpeedKmH)
        {
            return TransponderHold.SpeedTooHigh;
        }

        // When a lap count is known, a sample within the last quarter lap is held. With 10 laps,
        // holding starts at lap 9.75.
        if (sample.Laps > 0 && sample.Lap >= sample.Laps - FinishMarginLaps)
        {
            return TransponderHold.Finishing;
        }

        // A sample is also held when seconds-to-finish is known and is within OutBeforeFinish,
        // e.g. 5 s left with an 8 s margin. An OutBeforeFinish of 0 turns this check off.
        return sample.OutBeforeFinish > 0 &&
               sample.SecondsToFinish is { } secondsToFinish &&
               secondsToFinish <= sample.OutBeforeFinish
            ? TransponderHold.Finishing
            : TransponderHold.None;
    }

    public static TransponderHold Delta(TransponderSample sample, bool hasReference)
    {
        var hold = Speed(sample);
        if (hold != TransponderHold.None)
        {
            return hold;
        }

        // A missing reference only counts once every speed check has passed, so a speed reason
        // wins when both apply.
        return hasReference ? TransponderHold.None : TransponderHold.NoReference;
    }

    public static string Describe(TransponderHold hold)
    {
        return hold switch
        {
            TransponderHold.None => "OK",
            TransponderHold.NoData => "no data",
            TransponderHold.NoSkater => "no skater",
            TransponderHold.Hidden => "row hidden",
            TransponderHold.NotRunning => "not running",
            TransponderHold.RaceStart => $"first {MinimumRunningTime:0} s",
            TransponderHold.NoSpeed => "no speed",
            TransponderHold.SpeedTooLow => $"< {MinimumSpeedKmH:0} km/h",
            TransponderHold.SpeedTooHigh => $"> {MaximumSpeedKmH:0} km/h",
            TransponderHold.Finishing => "finishing",
            TransponderHold.NoReference => "no delta ref",
            _ => hold.ToString()
        };
    }
}

/// <summary>
/// With the defaults, the time-based finish check is off and the row is visible.
/// </summary>
public readonly record struct TransponderSample(
    bool HasSkater,
    bool IsRunning,
    decimal RunningTime,
    decimal SpeedMs,
    decimal Lap,
    decimal Laps,
    decimal? SecondsToFinish = null,
    decimal OutBeforeFinish = 0,
    bool IsHidden = false);
