// How race times, time gaps and points are shown (m:ss.ff, truncated as timing rules do).
using System.Globalization;

namespace FenraTor.Infrastructure.Extensions
{
    public static class DecimalExtensions
    {
        /// <summary>
        /// Seconds as "s.ff" below a minute and "m:ss.ff" from a minute on, cut (not rounded) to the
        /// given number of decimals, e.g. 754.5 with 3 gives "12:34.500". With secondsOnly the
        /// minutes are never split off: 123.456 gives "123.456". PassingTimeInput.TryParse reads
        /// every form back.
        /// </summary>
        public static string ToDisplayTime(this decimal value, int precision = 2, bool secondsOnly = false)
        {
            var scale = Pow10(precision);
            var truncated = decimal.Truncate(Math.Abs(value) * scale) / scale;
            var sign = value < 0 && truncated != 0 ? "-" : string.Empty;
            var fraction = precision > 0 ? "." + new string('0', precision) : string.Empty;
            if (secondsOnly || truncated < 60)
                return sign + truncated.ToString("0" + fraction, CultureInfo.InvariantCulture);

            var minutes = decimal.Truncate(truncated / 60);
            var seconds = truncated - minutes * 60;
            return sign + minutes.ToString("0", CultureInfo.InvariantCulture) + ":" +
                   seconds.ToString("00" + fraction, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A gap with its sign in front: "+1.23" behind, "-0.40" ahead; zero shows "+0.00".
        /// </summary>
        public static string ToDisplayTimeBehind(this decimal value, int precision = 2, bool secondsOnly = false)
        {
            var text = Math.Abs(value).ToDisplayTime(precision, secondsOnly);
            return (value < 0 && text.Trim('0', '.', ':').Length > 0 ? "-" : "+") + text;
        }

        /// <summary>
        /// Points cut to the given number of decimals, e.g. 112.3456 with 3 gives "112.345".
        /// </summary>
        public static string ToDisplayPoints(this decimal value, int precision)
        {
            var scale = Pow10(precision);
            return (decimal.Truncate(value * scale) / scale)
                .ToString(precision > 0 ? "0." + new string('0', precision) : "0", CultureInfo.InvariantCulture);
        }

        private static decimal Pow10(int precision)
        {
            if (precision is < 0 or > 7)
                throw new ArgumentOutOfRangeException(nameof(precision));
            var scale = 1m;
            for (var i = 0; i < precision; i++) scale *= 10;
            return scale;
        }
    }
}
