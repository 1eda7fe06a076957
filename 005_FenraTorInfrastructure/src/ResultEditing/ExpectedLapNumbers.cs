/*
 * Lists the lap numbers a distance is expected to record, from the first increment up to the
 * total, stepping by half laps for team pursuit and by whole laps otherwise.
 */
namespace FenraTor.Infrastructure.ResultEditing;

using System;
using System.Collections.Generic;

using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;

public static class ExpectedLapNumbers
{
    public static IReadOnlyList<decimal> Get(
        string distanceId,
        decimal totalLaps)
    {
        if (totalLaps <= 0 || totalLaps > 999)
        {
            throw new ArgumentOutOfRangeException(nameof(totalLaps));
        }

        var distance = new Distance(distanceId);
        var increment = distance.DistanceType is DistanceType.TeamPursuit
            ? 0.5m
            : 1m;

        var value = new System.Collections.Generic.List<decimal>();

        // With 2.5 total laps, a distance that is not team pursuit yields only 1 and 2, because 3
        // exceeds the total.
        for (var lap = increment; lap <= totalLaps; lap += increment)
        {
            value.Add(lap);
        }

        return value.AsReadOnly();
    }
}
