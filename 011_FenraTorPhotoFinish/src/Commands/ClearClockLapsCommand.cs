/*
 * Immutable command carrying the clock, competition and competitor ids that pick out which
 * recorded laps should be cleared.
 */
using FenraTor.Infrastructure.Interfaces;
namespace FenraTor.PhotoFinish.Commands;

public class ClearClockLapsCommand : IAppCommand
{
    public Guid Id { get; }
    public int ClockId { get; }
    public int CompetitionId { get; }
    public int CompetitorId { get; }

    public ClearClockLapsCommand(int clockId, int competitionId, int competitorId)
    {
        // Each instance gets a fresh identifier.
        Id = Guid.NewGuid();
        ClockId = clockId;
        CompetitionId = competitionId;
        CompetitorId = competitorId;
    }
}
