// Which competition the window works on.
namespace FenraTor.PhotoFinish.Services;

/// <summary>
/// The competition the photo-finish window currently works on and its final lap. Every Activate starts a
/// new Generation, so a final-evidence command built for an earlier activation can be told apart and dropped.
/// </summary>
public sealed class PhotoFinishActivation
{
    private long _generation;

    public long Generation => Interlocked.Read(ref _generation);
    public int CompetitionId { get; private set; }
    public int FinalLap { get; private set; }

    public void Activate(int competitionId, int finalLap)
    {
        CompetitionId = competitionId;
        FinalLap = finalLap;
        Interlocked.Increment(ref _generation);
    }

    /// <summary>True when the command's captured values still describe the current activation.</summary>
    public bool IsCurrent(long generation, int competitionId) => generation == Generation && competitionId == CompetitionId;
}
