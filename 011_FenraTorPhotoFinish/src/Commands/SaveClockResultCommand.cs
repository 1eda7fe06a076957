/*
 * Immutable command that records a result for one clock and competition, with an optional status,
 * time and photo.
 */
using FenraTor.Infrastructure.Annotations;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.DAL.Abstract;

namespace FenraTor.PhotoFinish.Commands;

public class SaveClockResultCommand : IAppCommand
{
    public Guid Id { get; }
    public int ClockId { get; }
    public int CompetitionId { get; }
    public int ResultId { get; }
    public ResultStatus? Status { get; }
    public decimal? Time { get; }

    /// <summary>
    /// The array reference is stored as given, so later changes the caller makes to that array show
    /// through this property.
    /// </summary>
    [CanBeNull]
    public byte[] Photo { get; }

    public SaveClockResultCommand(int clockId, int competitionId, int resultId, ResultStatus? status, decimal? time, [CanBeNull] byte[] photo)
    {
        Id = Guid.NewGuid();
        ClockId = clockId;
        CompetitionId = competitionId;
        ResultId = resultId;
        Status = status;
        Time = time;
        Photo = photo;
    }
}
