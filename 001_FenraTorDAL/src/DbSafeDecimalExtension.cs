/*
 * Cuts a decimal to scale fractional digits, at least one: with scale 2 the format is
 * "##.00000000", so 1.239 becomes "1.23900000" and dropping six characters leaves 1.23.
 */
using System.Globalization;

namespace FenraTor.DAL
{
    public static class DbSafeDecimalExtension
    {
        public static decimal DbSafeDecimal(this decimal value, int scale)
        {
            if (scale < 1)
            {
                scale = 1;
            }

            var s = value.ToString(("##.").PadRight(scale + 9, '0'), CultureInfo.InvariantCulture);
            return decimal.Parse(s.Remove(s.Length - 6), CultureInfo.InvariantCulture);
        }
    }
}
