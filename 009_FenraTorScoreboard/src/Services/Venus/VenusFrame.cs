namespace FenraTor.Scoreboard.Services.Venus
{
	internal sealed record VenusFrame(string MainText, string TimingText)
	{

		/// <summary>
		/// Blank frames of 360 and 49 spaces, the main and timing text lengths VenusSceneRenderer writes.
		/// </summary>
		public static VenusFrame Clear { get; } = 
			new(MainText: new string(' ', 24 * 15), TimingText: new string(' ', 49));
	}
}
