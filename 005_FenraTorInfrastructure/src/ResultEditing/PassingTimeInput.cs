/*
 * Parses typed passing times into decimal seconds and formats decimal seconds back for display.
 * Both directions share one upper bound and a three-decimal precision rule. Parsing reports
 * failure through an error key instead of throwing, while formatting throws for any value outside
 * those rules.
 */
namespace FenraTor.Infrastructure.ResultEditing;

using System;
using System.Globalization;
using System.Linq;

using FenraTor.Infrastructure.Extensions;

public static class PassingTimeInput
{
    public const decimal MaximumPassageTime = 999999999.999m;

    public const decimal MaximumLapTime = 9999.99m;

    public static bool TryParse(
        string? text,
        out decimal value,
        out string? error)
    {
        value = default;
        // Failures from stray characters or from number parsing fall through with this default
        // key.
        error = "InvalidPassingTime";

        if (string.IsNullOrWhiteSpace(text))
        {
            error = "RequiredPassingTime";
            return false;
        }

        // For example, "1:23,45" becomes "123.45".
        var compact = text.Trim()
            .Replace(":", string.Empty)
            .Replace(',', '.');

        if (compact.StartsWith("-", StringComparison.Ordinal))
        {
            error = "NegativePassingTime";
            return false;
        }

        if (compact.Any(c => (c < '0' || c > '9') && c != '.'))
        {
            return false;
        }

        // Digits without a dot have their last two treated as hundredths, so "12345" becomes
        // "123.45". Three or fewer digits stay whole seconds.
        if (!compact.Contains('.') && compact.Length > 3)
        {
            compact = compact.Insert(compact.Length - 2, ".");
        }

        var dot = compact.IndexOf('.');
        // Digits more than two places before the dot are minutes, so "123.45" splits into 1 and
        // 23.45, giving 83.45 seconds. A dot at index two or less leaves the whole text as
        // seconds.
        var minuteText = dot > 2 ? compact[..(dot - 2)] : "0";
        var secondText = dot > 2 ? compact[(dot - 2)..] : compact;

        if (!decimal.TryParse(
                minuteText,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var minutes) ||
            !decimal.TryParse(
                secondText,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var seconds))
        {
            return false;
        }

        // Checking minutes first keeps the multiplication in range, because 16666666.66665 times
        // 60 is exactly MaximumPassageTime.
        if (minutes > 16666666.66665m || seconds > MaximumPassageTime)
        {
            error = "PassingTimeOutOfRange";
            return false;
        }

        var candidate = minutes * 60 + seconds;

        if (candidate > MaximumPassageTime)
        {
            error = "PassingTimeOutOfRange";
            return false;
        }

        // Rejects more than three decimals; for example, 1.2345 truncates to 1.234 and so differs
        // from the input.
        if (candidate != decimal.Truncate(candidate * 1000) / 1000)
        {
            error = "PassingTimePrecision";
            return false;
        }

        value = candidate;
        error = null;
        return true;
    }

    public static string Format(decimal value)
    {
        if (value is < 0 or > MaximumPassageTime || value !=
            decimal.Truncate(value * 1000) / 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        return value.ToDisplayTime(3, false);
    }
}
