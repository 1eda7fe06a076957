/*
 * Immutable record describing one event and competition: its track, officials, distance, start and
 * end times, weather readings and records. TrackPlace is set only by an initializer, outside the
 * positional constructor.
 */
namespace FenraTor.Infrastructure.CompetitionInformation;

using FenraTor.DAL.Entities;

public sealed record CompetitionInformationSnapshot(
    int EventId,
    int CompetitionId,
    string EventName,
    string? CompetitionName,
    int TrackId,
    string TrackName,
    string CountryCode,
    bool IsOutdoor,
    string? StarterName,
    string? RefereeName,
    string? DistanceId,
    DistanceType DistanceType,
    Categories Category,
    DateTime Start,
    DateTime? End,
    bool IsStartFallback,
    decimal? AirTemperature,
    decimal? IceTemperature,
    decimal? Humidity,
    decimal? WorldRecord,
    decimal? TrackRecord)
{
    public string? TrackPlace { get; init; }
}
