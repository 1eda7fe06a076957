namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

/// <summary>
/// Drives the timing panel layout depending on whether the operator's
/// interface (TimingSelector) is visible at the bottom of the window.
///
/// Normal mode puts the room timer in the bottom-right corner bar, which
/// collides with the TimingSelector. Compact/Small modes move the room
/// timer up next to the current-timing name so the bars below are free.
/// </summary>
public enum ScoreboardLayout
{
    /// <summary>Operator's interface is hidden — fill the screen normally.</summary>
    Normal,

    /// <summary>Operator's interface still visible — size the bars to fit
    /// above it, with the room timer moved to the top area.</summary>
    Compact,

    /// <summary>
    /// Like Compact, Small moves the room timer up next to the current-timing name, leaving the
    /// bars below free.
    /// </summary>
    Small
}
