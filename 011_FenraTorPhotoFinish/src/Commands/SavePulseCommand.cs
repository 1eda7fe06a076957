/*
 * Immutable command carrying one raw pulse from a clock: its type, raw time and raw data text,
 * race number, loop and an optional competitor id.
 */
using FenraTor.Infrastructure.Annotations;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.DAL.Entities;

namespace FenraTor.PhotoFinish.Commands;

public class SavePulseCommand : IAppCommand
{
    /// <summary>
    /// This is set by the initializer rather than the constructor, but it is still a new value for
    /// each instance.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public int RaceNumber { get; }
    public int CompetitionId { get; }
    public int? CompetitorId { get; } //optional..
    public int ClockId { get; }
    public PulseTypes Type { get; }
    public decimal RawTime { get; }
    public string RawData { get; }
    public string Loop { get; }

    public SavePulseCommand(int raceNumber, int competitionId, int? competitorId, int clockId, PulseTypes type, decimal rawTime, string rawData, string loop)
    {
        RaceNumber = raceNumber;
        CompetitionId = competitionId;
        CompetitorId = competitorId;
        ClockId = clockId;
        Type = type;
        // The raw values are stored as received, and nothing here parses or checks them.
        RawTime = rawTime;
        RawData = rawData;
        Loop = loop;
    }
}
