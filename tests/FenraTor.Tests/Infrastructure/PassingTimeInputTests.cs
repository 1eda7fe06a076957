/*
 * Pins the passing-time text rules. TryParse accepts m:ss.fff, plain seconds and bare digit
 * strings, and on refusal it gives a zero value and an error name. Format writes minutes once a
 * value reaches 60 seconds, and its output must parse back to the same decimal. The display
 * extensions cut extra digits instead of rounding.
 */
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.Tests.Infrastructure;

public class PassingTimeInputTests
{
    [Theory]
    [InlineData("1:23.45", 83.45)]
    [InlineData("12345", 83.45)]
    [InlineData("1234.5", 754.5)]
    [InlineData(" 12,5 ", 12.5)]
    [InlineData("345", 345)]
    public void TryParse_ReadsMinutesSecondsAndPlainSeconds(string text, double expected)
    {
        Assert.True(PassingTimeInput.TryParse(text, out var value, out var error));
        Assert.Null(error);
        Assert.Equal((decimal)expected, value);
    }

    [Theory]
    [InlineData("", "RequiredPassingTime")]
    [InlineData("-1.2", "NegativePassingTime")]
    [InlineData("1:2a", "InvalidPassingTime")]
    [InlineData("12.3456", "PassingTimePrecision")]
    [InlineData("99999999999.5", "PassingTimeOutOfRange")]
    public void TryParse_RejectsWithReason(string text, string expected)
    {
        Assert.False(PassingTimeInput.TryParse(text, out var value, out var error));
        Assert.Equal(expected, error);
        // The out value is reset to zero on every refusal, not left partly parsed.
        Assert.Equal(0m, value);
    }

    [Theory]
    [InlineData(0, "0.000")]
    [InlineData(37.12, "37.120")]
    [InlineData(60, "1:00.000")]
    [InlineData(754.5, "12:34.500")]
    [InlineData(999999999.999, "16666666:39.999")]
    public void Format_WritesMinutesAndReadsBack(double seconds, string expected)
    {
        var value = (decimal)seconds;
        var text = PassingTimeInput.Format(value);
        Assert.Equal(expected, text);
        // Parsing Format's own output must give back the exact decimal, keeping the two methods
        // inverses.
        Assert.True(PassingTimeInput.TryParse(text, out var parsed, out _));
        Assert.Equal(value, parsed);
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(1.2345)]
    public void Format_RefusesWhatTryParseRefuses(double seconds)
    {
        // A negative value and a value finer than thousandths throw instead of producing text that
        // TryParse would reject.
        Assert.Throws<ArgumentOutOfRangeException>(() => PassingTimeInput.Format((decimal)seconds));
    }

    [Fact]
    public void DisplayForms_CutInsteadOfRounding()
    {
        // 37.129 shows as 37.12 rather than 37.13, and a gap of -0.409 shows as -0.40. A tiny
        // negative gap such as -0.001 cuts to zero and is then shown with a plus sign.
        Assert.Equal("37.12", 37.129m.ToDisplayTime());
        Assert.Equal("1:05.9", 65.99m.ToDisplayTime(1));
        Assert.Equal("123.456", 123.4567m.ToDisplayTime(3, true));
        Assert.Equal("+1:02.50", 62.5m.ToDisplayTimeBehind());
        Assert.Equal("-0.40", (-0.409m).ToDisplayTimeBehind());
        Assert.Equal("+0.00", (-0.001m).ToDisplayTimeBehind());
        Assert.Equal("112.345", 112.3459m.ToDisplayPoints(3));
    }
}
