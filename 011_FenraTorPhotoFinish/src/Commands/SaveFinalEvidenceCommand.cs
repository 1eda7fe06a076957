/*
 * Immutable command for the final evidence of one competitor's result under a photo-finish
 * activation. It reads the generation, competition id and final lap from the activation once, at
 * construction, so those values reflect the activation at that moment, and it can keep the pulse
 * command it came from.
 */
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.Annotations;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.PhotoFinish.Services;

namespace FenraTor.PhotoFinish.Commands;

internal sealed class SaveFinalEvidenceCommand : IAppCommand
{
    /// <summary>
    /// A private copy, so neither the caller's array nor the arrays handed out by Photo can change
    /// the stored bytes.
    /// </summary>
    private readonly byte[]? _photo;

    public SaveFinalEvidenceCommand(
        PhotoFinishActivation activation,
        int raceNumber,
        int competitorId,
        int resultId,
        int clockId,
        ResultStatus? status,
        decimal? time,
        [CanBeNull] byte[]? photo,
        int lapTimePrecision,
        [CanBeNull] SavePulseCommand? sourcePulse)
    {
        Id = Guid.NewGuid();
        Activation = activation;
        // A null activation throws here, because its members are read.
        Generation = activation.Generation;
        CompetitionId = activation.CompetitionId;
        FinalLap = activation.FinalLap;
        RaceNumber = raceNumber;
        CompetitorId = competitorId;
        ResultId = resultId;
        ClockId = clockId;
        Status = status;
        Time = time;
        _photo = photo is null ? null : (byte[])photo.Clone();
        LapTimePrecision = lapTimePrecision;
        SourcePulse = sourcePulse;
    }

    public Guid Id { get; }
    public PhotoFinishActivation Activation { get; }
    public long Generation { get; }
    public int CompetitionId { get; }
    public int FinalLap { get; }
    public int RaceNumber { get; }
    public int CompetitorId { get; }
    public int ResultId { get; }
    public int ClockId { get; }
    public ResultStatus? Status { get; }
    public decimal? Time { get; }
    /// <summary>
    /// Each read returns a new clone, so every read allocates.
    /// </summary>
    public byte[]? Photo => _photo is null ? null : (byte[])_photo.Clone();
    public int LapTimePrecision { get; }
    public SavePulseCommand? SourcePulse { get; }
}
