/*
 * Pins the order and thresholds of TransponderGuard's checks on a sample: skater present, not
 * hidden, clock running, race start, a speed reading, a 30 to 75 km/h speed window and a finish
 * margin. Delta adds a reference check behind the speed checks, and Describe turns a hold into
 * text.
 */
using FenraTor.Infrastructure.Timing;

namespace FenraTor.Tests.Infrastructure;

public class TransponderGuardTests
{
    // 10 m/s is 36 km/h, inside the 30..75 km/h window.
    private static TransponderSample Valid => new(true, true, 20m, 10m, 3m, 10m);

    [Fact]
    public void ValidSample_IsNotHeld()
    {
        Assert.Equal(TransponderHold.None, TransponderGuard.Speed(Valid));
        Assert.Equal("OK", TransponderGuard.Describe(TransponderHold.None));
    }

    [Fact]
    public void FirstFailingCheckDecides()
    {
        // Every check fails here, so the result shows which check runs first. The remaining lines
        // each break one condition of the valid sample while the speed is zero, so that earlier
        // check must win over NoSpeed.
        var everythingWrong = new TransponderSample(false, false, 1m, 0m, 10m, 10m, IsHidden: true);
        Assert.Equal(TransponderHold.NoSkater, TransponderGuard.Speed(everythingWrong));
        Assert.Equal(TransponderHold.Hidden, TransponderGuard.Speed(everythingWrong with { HasSkater = true }));
        Assert.Equal(TransponderHold.NotRunning, TransponderGuard.Speed(Valid with { IsRunning = false, SpeedMs = 0m }));
        // A running time of 11.99 is still held as the race start, while the valid sample's 20
        // passes.
        Assert.Equal(TransponderHold.RaceStart, TransponderGuard.Speed(Valid with { RunningTime = 11.99m, SpeedMs = 0m }));
        Assert.Equal(TransponderHold.NoSpeed, TransponderGuard.Speed(Valid with { SpeedMs = 0m, Lap = 10m }));
    }

    [Theory]
    [InlineData(8.33, TransponderHold.SpeedTooLow)]
    [InlineData(8.3334, TransponderHold.None)]
    [InlineData(20.8333, TransponderHold.None)]
    [InlineData(20.834, TransponderHold.SpeedTooHigh)]
    public void SpeedWindow_IsThirtyToSeventyFiveKmH(double speedMs, TransponderHold expected)
    {
        Assert.Equal(expected, TransponderGuard.Speed(Valid with { SpeedMs = (decimal)speedMs }));
    }

    [Theory]
    [InlineData(9.74, 0, null, TransponderHold.None)]
    [InlineData(9.75, 0, null, TransponderHold.Finishing)]
    [InlineData(5, 8, 8.0, TransponderHold.Finishing)]
    [InlineData(5, 8, 8.1, TransponderHold.None)]
    public void FinishMargin_ByLapOrByTimeLeft(double lap, double outBeforeFinish, double? secondsToFinish, TransponderHold expected)
    {
        var sample = Valid with
        {
            Lap = (decimal)lap, OutBeforeFinish = (decimal)outBeforeFinish,
            SecondsToFinish = (decimal?)secondsToFinish
        };
        Assert.Equal(expected, TransponderGuard.Speed(sample));
    }

    [Fact]
    public void Delta_SpeedHoldWinsOverMissingReference()
    {
        // Without a reference a valid sample is held as NoReference, but when a speed hold also
        // applies the speed hold is reported.
        Assert.Equal(TransponderHold.NoReference, TransponderGuard.Delta(Valid, false));
        Assert.Equal(TransponderHold.None, TransponderGuard.Delta(Valid, true));
        Assert.Equal(TransponderHold.SpeedTooLow, TransponderGuard.Delta(Valid with { SpeedMs = 1m }, false));
    }
}
