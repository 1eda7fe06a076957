/*
 * Finds the lap in a reference result that matches a live running-time message and computes the
 * delta against it. FindLap returns null when there is no reference, no clock result for the
 * message's clock, or no matching lap. Calculate then returns null as well.
 */
using FenraTor.DAL.Entities;
using FenraTor.Port.Concrete.Protocols.Scg;

namespace FenraTor.Infrastructure.Timing;

public static class DeltaReference
{
    public static ClockLap? FindLap(FenraTor.DAL.Entities.Result? reference, RunningTimeMessage message)
    {
        if (reference is null)
        {
            return null;
        }

        var clockResult = reference.ClockResults.FirstOrDefault(x => x.ClockId == message.ClockId);
        if (clockResult is null)
        {
            return null;
        }

        // The lap must be in the message's last loop, with a number from CurrentLap up to but not
        // including CurrentLap + 1. The first such lap wins.
        return clockResult.ClockLaps
            .FirstOrDefault(
                x => x.Loop == message.LastLoop &&
                     x.Number >= message.CurrentLap &&
                     x.Number < message.CurrentLap + 1);
    }

    public static decimal? Calculate(FenraTor.DAL.Entities.Result? reference, RunningTimeMessage message)
    {
        return FindLap(reference, message)?.CalculateDelta(
            message.Distance,
            message.Intermediate,
            message.Speed,
            Distance.FullLapLength);
    }
}
