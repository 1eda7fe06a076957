/*
 * Eleven TransponderHold values, with None as the default zero value.
 */
namespace FenraTor.Infrastructure.Timing;

public enum TransponderHold
{
    None, NoData, NoSkater, Hidden, NotRunning, RaceStart,
    NoSpeed, SpeedTooLow, SpeedTooHigh, Finishing, NoReference
}
