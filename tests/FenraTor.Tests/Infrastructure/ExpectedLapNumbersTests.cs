/*
 * Pins how ExpectedLapNumbers lists the lap numbers a distance should produce: half-lap steps for
 * the team pursuit code, whole laps otherwise, and an exception for totals outside its accepted
 * range.
 */
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.Tests.Infrastructure;

public class ExpectedLapNumbersTests
{
    [Fact]
    public void TeamPursuit_CountsHalfLaps()
    {
        Assert.Equal(new[] { 0.5m, 1m, 1.5m, 2m, 2.5m, 3m }, ExpectedLapNumbers.Get("TP_6LAPS", 3m));
    }

    [Fact]
    public void OtherDistances_CountWholeLapsUpToTheTotal()
    {
        // A total of 3.5 yields only 1, 2 and 3, because the trailing half lap is not listed.
        Assert.Equal(new[] { 1m, 2m, 3m }, ExpectedLapNumbers.Get("ID_1500", 3.5m));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1000)]
    public void TotalOutOfRange_Throws(int totalLaps)
    {
        // Both 0 and 1000 laps are refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => ExpectedLapNumbers.Get("ID_500", totalLaps));
    }
}
