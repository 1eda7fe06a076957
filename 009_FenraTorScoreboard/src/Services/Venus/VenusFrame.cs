namespace FenraTor.Scoreboard.Services.Venus
{
	internal sealed record VenusFrame(string MainText, string TimingText)
	{

		/// <summary>
		/// Blank frames of 24×15 and 37×10 spaces, which is 360 and 370 characters.
		/// </summary>
		public static VenusFrame Clear { get; } = 
			new(MainText: new string(' ', 24 * 15), TimingText: new string(' ', 37 * 10));
	}
}
