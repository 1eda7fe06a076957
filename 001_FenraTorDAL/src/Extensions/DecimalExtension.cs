using System;

namespace FenraTor.DAL.Extensions
{
	/// <summary>
	/// Extension methods adding functions to types that are not part of the .NET framework and we do not have
	/// control over their original implementation.
	/// </summary>
	public static class DecimalExtension
	{
		/// <summary>
		/// Truncates, without rounding, a decimal to the given number of decimal places.
		/// This method is provided here as extension for decimal type.
		/// </summary>
		/// <param name="value">The original decimal value to truncate.</param>
		/// <param name="scale">The scale of the result. This indicates the number of decimal places to truncate the input to.</param>
		/// <returns>The truncated value, <see cref="decimal"/></returns>
		public static decimal TruncateDecimal(this decimal value, int scale)
		{
			// Scale 2 gives 100, so 1.239 becomes 123.9, truncates to 123, and returns 1.23.
			decimal multiplier = (decimal)Math.Pow(10, scale);
			// The cast to int throws OverflowException once multiplier * value leaves the int
			// range, for example 3 million with scale 3.
			return (decimal)(int)Math.Truncate(multiplier * value) / multiplier;
		}
	}
}
