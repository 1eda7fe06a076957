/*
 * An immutable value holding a distance identifier, its total lap count and whether it is an
 * elimination race, all set through the constructor.
 */
namespace FenraTor.Infrastructure.Models;

/// <summary>
/// The active race distance.
/// </summary>
public sealed class EffectiveRaceDistance
{
    public EffectiveRaceDistance(string distanceId, int totalLaps, bool isElimination)
    {
        DistanceId = distanceId;
        TotalLaps = totalLaps;
        IsElimination = isElimination;
    }

    public string DistanceId { get; }
    public int TotalLaps { get; }
    public bool IsElimination { get; }
}
