/*
 * Tests CompetitionCopyBuilder.Build, which copies a competition with its elimination setup,
 * results, clock results, laps, pulses and conditions into a new graph. It takes the source, its
 * pulses, whether results are copied, an optional lap limit, the new name and a schedule number. A
 * lap limit cuts each result back to a partial race and keeps only the pulses the copied laps use,
 * plus start pulses.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.EventModule.Support;

namespace FenraTor.Tests.Dialog;

public class CompetitionCopyBuilderTests
{
    // A 16-lap mass start: one skater with a clock result of laps 1..16 (pulses 1..16), canonical
    // laps linked to them, an extra start pulse and a stray passing pulse.
    private static (Competition Source, List<Pulse> Pulses) MassStart()
    {
        // A 16-lap distance with 20 starters and one round at lap 10 that removes 2 skaters.
        var source = new Competition
        {
            CompetitionId = 7, EventId = 3, Name = "Mass start", Distance = new Distance(Distance.MS_16LAPS), IsOfficial = true,
            EliminationConfiguration = new CompetitionEliminationConfiguration { TotalLaps = 16, StartingSkaterCount = 20 }
        };
        source.EliminationConfiguration.Rounds.Add(new CompetitionEliminationRound { Sequence = 1, EliminationLap = 10, PlannedEliminationCount = 2 });
        var result = new MassStartResult { CompetitorId = 5, StartNumber = 1, CapNumber = 9, Time = 330m, Status = ResultStatus.Finished, Rank = 1, SprintPoints = 60, ClockResultId = 100 };
        var clock = new ClockResult { ClockResultId = 100, ClockId = 1, Time = 330m };
        // Pulse 50 is a start pulse; pulse 51 is a passing that no lap uses.
        var pulses = new List<Pulse> { new() { PulseId = 50, Type = PulseTypes.Start }, new() { PulseId = 51, Type = PulseTypes.Passing } };
        for (var n = 1; n <= 16; n++)
        {
            var pulse = new Pulse { PulseId = n, Type = PulseTypes.Passing };
            pulses.Add(pulse);
            clock.ClockLaps.Add(new ClockLap { ClockLapId = 200 + n, Number = n, Pulse = pulse, PassageTime = 20m * n });
            // Lap n passes at 20 · n and links to clock lap 200 + n; laps 4, 8, 12 and 16 carry
            // one sprint point each.
            result.Laps.Add(new Lap { Number = n, PassageTime = 20m * n, SprintPoints = n % 4 == 0 ? 1 : null, ClockLapId = 200 + n });
        }
        result.ClockResults.Add(clock);
        source.Results.Add(result);
        source.Conditions.Add(new Condition { AirTemperature = 12m });
        return (source, pulses);
    }

    [Fact]
    public void FullCopyRebuildsTheGraphAsNewUnofficialEntities()
    {
        var (source, pulses) = MassStart();

        // The name "  Copy " is expected back trimmed, and the copy is never official even though
        // the source is.
        var copy = CompetitionCopyBuilder.Build(source, pulses, true, null, "  Copy ", 4).Competition;

        Assert.Equal(("Copy", 4, false), (copy.Name, copy.ScheduleNumber, copy.IsOfficial));
        Assert.Equal(10, copy.EliminationConfiguration.Rounds.Single().EliminationLap);
        var result = (MassStartResult)copy.Results.Single();
        Assert.NotSame(source.Results.Single(), result);
        Assert.Equal((330m, ResultStatus.Finished, 60, 16), (result.Time.Value, result.Status.Value, result.SprintPoints.Value, result.Laps.Count));
        // UsedClockResult and each lap's ClockLap must point into the copied clock result, not the
        // source.
        Assert.Same(result.ClockResults.Single(), result.UsedClockResult);
        Assert.Same(result.ClockResults.Single().ClockLaps.Single(x => x.Number == 3), result.Laps.Single(x => x.Number == 3).ClockLap);
        Assert.Single(copy.Conditions);
    }

    [Fact]
    public void LapLimitDropsTheFinishAndLaterLaps()
    {
        var (source, pulses) = MassStart();

        // Lap limit 10 keeps laps 1 to 10 and stops before the finish at lap 16.
        var graph = CompetitionCopyBuilder.Build(source, pulses, true, 10, "Partial", 4);

        var result = (MassStartResult)graph.Competition.Results.Single();
        Assert.Equal(10, result.Laps.Max(x => x.Number));
        Assert.Equal(10, result.ClockResults.Single().ClockLaps.Count);
        // Without the finish, time, status and the used clock result are cleared. Sprint points
        // are recomputed from the kept laps: laps 4 and 8 give 2.
        Assert.Equal((null, null, null, 2), (result.Time, result.Status, result.UsedClockResult, result.SprintPoints));
        Assert.Empty(graph.Competition.Conditions);
        // Passings of the copied laps plus the start pulse; the stray passing stays behind.
        Assert.Equal(11, graph.Pulses.Count);
        Assert.Single(graph.Pulses, x => x.Type == PulseTypes.Start);
    }

    [Fact]
    public void LapLimitWithoutResultsOrBeyondTheDistanceIsRefused()
    {
        var (source, pulses) = MassStart();

        // A lap limit without copied results, a limit of 17 on a 16-lap distance, and a blank name
        // are each refused.
        Assert.Throws<ArgumentException>(() => CompetitionCopyBuilder.Build(source, pulses, false, 10, "x", 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => CompetitionCopyBuilder.Build(source, pulses, true, 17, "x", 1));
        Assert.Throws<ArgumentException>(() => CompetitionCopyBuilder.Build(source, pulses, true, null, " ", 1));
    }
}
