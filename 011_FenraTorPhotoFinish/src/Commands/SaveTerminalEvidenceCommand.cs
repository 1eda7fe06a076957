/*
 * Immutable command for the terminal evidence of a result: clock, competition, result and
 * competitor ids with an optional status and time. Unlike the final evidence command, it has no
 * photo or activation.
 */
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.PhotoFinish.Commands;

internal sealed class SaveTerminalEvidenceCommand : IAppCommand
{
    public SaveTerminalEvidenceCommand(
        int clockId,
        int competitionId,
        int resultId,
        int competitorId,
        ResultStatus? status,
        decimal? time)
    {
        // Each instance gets a fresh identifier.
        Id = Guid.NewGuid();
        ClockId = clockId;
        CompetitionId = competitionId;
        ResultId = resultId;
        CompetitorId = competitorId;
        Status = status;
        Time = time;
    }

    public Guid Id { get; }
    public int ClockId { get; }
    public int CompetitionId { get; }
    public int ResultId { get; }
    public int CompetitorId { get; }
    public ResultStatus? Status { get; }
    public decimal? Time { get; }
}
