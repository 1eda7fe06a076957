/*
 * Immutable command carrying one lap passage for a competitor: its passage time, the clock and
 * loop it came from, the last lap number and the lap-time precision.
 */
using FenraTor.Infrastructure.Interfaces;
namespace FenraTor.PhotoFinish.Commands;

public class SaveClockLapCommand : IAppCommand
{
    public Guid Id { get; }
    public int RaceNumber { get; }
    public int CompetitorId { get; }
    public int CompetitionId { get; }
    public decimal PassageTime { get; }
    public int ClockId { get; }
    public int LapTimePrecision { get; }
    public int LastLap { get; }
    public string Loop { get; }

    /// <summary>
    /// The parameters put lastLap before lapTimePrecision, which is not the property order, so
    /// positional callers must keep this order.
    /// </summary>
    public SaveClockLapCommand(int raceNumber, int competitorId, int competitionId, decimal passageTime, int clockId,
        int lastLap, int lapTimePrecision, string loop)
    {
        Id = Guid.NewGuid();
        RaceNumber = raceNumber;
        CompetitorId = competitorId;
        CompetitionId = competitionId;
        PassageTime = passageTime;
        ClockId = clockId;
        LastLap = lastLap;
        LapTimePrecision = lapTimePrecision;
        Loop = loop;
    }
}
