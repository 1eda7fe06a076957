namespace FenraTor.PhotoFinish.PulseRouter;

/// <summary>
/// Minimal participant identity used by photo-finish pulse routing.
/// </summary>
public sealed class PhotoFinishParticipant
{
    /// <summary>
    /// Immutable, so a map shared with the router cannot change while a passing is being matched.
    /// </summary>
    public PhotoFinishParticipant(int startNumber, int competitorId)
    {
        StartNumber = startNumber;
        CompetitorId = competitorId;
    }

    public int StartNumber { get; }
    public int CompetitorId { get; }
}
