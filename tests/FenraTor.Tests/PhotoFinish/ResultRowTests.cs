/*
 * Tests the values ResultRow derives: the clock difference between result and timing time, and the
 * two-way mapping between Status and its short text code.
 */
using FenraTor.DAL.Abstract;
using FenraTor.PhotoFinish.Models;

namespace FenraTor.Tests.PhotoFinish;

public class ResultRowTests
{
    [Fact]
    public void ClockDiff_IsResultTimeMinusTimingTime_AndNullWhenOneIsMissing()
    {
        var row = new ResultRow { ResultTime = 40.25m, TimingTime = 40.20m };
        // 40.25 − 40.20 gives 0.05.
        Assert.Equal(0.05m, row.ClockDiff);

        row.TimingTime = null;
        Assert.Null(row.ClockDiff);
    }

    [Theory]
    [InlineData(ResultStatus.Finished, "")]
    [InlineData(ResultStatus.Eliminated, "ELM")]
    [InlineData(ResultStatus.DidNotFinish, "DNF")]
    [InlineData(ResultStatus.Disqualified, "DQ")]
    [InlineData(ResultStatus.DidNotStart, "DNS")]
    [InlineData(ResultStatus.Withdrawn, "WDR")]
    public void StatusString_ShowsTheShortCode(ResultStatus status, string text)
        => Assert.Equal(text, new ResultRow { Status = status }.StatusString);

    [Fact]
    public void StatusString_SetsTheStatus_NoneClearsIt_UnknownTextThrows()
    {
        var row = new ResultRow { StatusString = "WDR" };
        Assert.Equal(ResultStatus.Withdrawn, row.Status);

        // "(none)" clears the status instead of being rejected, while any text that is no known
        // code, such as "OK", throws.
        row.StatusString = "(none)";
        Assert.Null(row.Status);
        Assert.Equal("", row.StatusString);
        Assert.Throws<ArgumentOutOfRangeException>(() => row.StatusString = "OK");
    }
}
