/*
 * Tests for choosing a clock per clock type and comparing timing marks between clock types. A
 * fixed set of clocks and marks feeds the scope, and the statistics helper is also tried on its
 * own.
 */
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Services;

namespace FenraTor.Tests.ImportExport;

public class TimingReportScopeTests
{
    private static TimingPoint Point(int clock, decimal lap, bool finish, decimal seconds, OpticalCell cell = OpticalCell.Unknown) =>
        new(1, 10, clock, lap, finish, seconds, cell);

    /// <summary>
    /// Optical clock A has one mark and optical clock B has three. Transponder T has three usable
    /// marks plus one at zero seconds, and photofinish P has no marks at all.
    /// </summary>
    private readonly TimingReportScope _scope = new(
        [new TimingClock(1, ClockTypes.Optical, 1, "A"), new TimingClock(2, ClockTypes.Optical, 2, "B"),
         new TimingClock(3, ClockTypes.Transponder, 1, "T"), new TimingClock(4, ClockTypes.Photofinish, 1, "P")],
        [Point(1, 1, false, 20.00m, OpticalCell.Inner),
         Point(2, 1, false, 20.10m, OpticalCell.Inner), Point(2, 2, false, 30.00m, OpticalCell.Outer), Point(2, 3, true, 40.00m, OpticalCell.Inner),
         Point(3, 1, false, 20.13m), Point(3, 2, false, 30.05m), Point(3, 3, true, 40.02m), Point(3, 4, false, 0m)]);

    [Fact]
    public void ClockWithMostUsableMarks_IsSelected_AndZeroMarksDoNotCount()
    {
        // Clock B is selected because it has three usable marks against A's one.
        Assert.Equal(2, _scope.Selected(ClockTypes.Optical)!.Clock.Id);
        Assert.Null(_scope.Selected(ClockTypes.Photofinish));
        // The transponder's zero-second mark is left out of its total of 3.
        Assert.Equal(new[] { 1, 3, 3, 0 }, _scope.Coverage.Select(x => x.Total));
        Assert.Equal(3, _scope.EntrantPoints(ClockTypes.Transponder, 10).Count());
        Assert.Empty(_scope.EntrantPoints(ClockTypes.Photofinish, 10));
    }

    [Fact]
    public void Statistics_CompareMatchingMarks_ByPhotocellAndFinish()
    {
        var all = _scope.Statistics(TimingPair.OpticalTransponder);
        // Transponder minus optical B gives 0.03, 0.05 and 0.02 s. Sorted, the 95th percentile
        // lies at position 1.9, so 0.03 + 0.9 × 0.02 = 0.048.
        Assert.Equal((3, 0.048m), (all.Count, all.P95));
        Assert.Equal(0.10m / 3, all.Mean!.Value, 10);
        // No two differences share a hundredth, so there is no mode.
        Assert.Empty(all.Modes);
        // Only laps 1 and 3 were taken on B's inner cell.
        Assert.Equal(2, _scope.Statistics(TimingPair.OpticalTransponder, OpticalCell.Inner).Count);
        // Only lap 3 is a finish, and its difference is 0.02 s.
        Assert.Equal(0.02m, _scope.Statistics(TimingPair.OpticalTransponder, finishOnly: true).Mean);
        Assert.Equal(0, _scope.Statistics(TimingPair.OpticalTransponder, competitorId: 99).Count);
        Assert.Equal(0, _scope.Statistics(TimingPair.OpticalPhotoFinish).Count);
    }

    [Fact]
    public void Statistics_ModesGroupToHundredths()
    {
        var stats = TimingStatistics.Calculate([1.234m, 1.229m, 2m]);
        // 1.234 and 1.229 both round to 1.23, which occurs twice and so is the mode.
        Assert.Equal(new[] { 1.23m }, stats.Modes);
        Assert.Null(TimingStatistics.Calculate([]).Mean);
    }
}
