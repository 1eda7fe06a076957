/*
 * Tests the lap store, which ranks passage times per lap number and returns a tuple of rank, gap
 * to a compared skater and gap to a record. Official laps come from a context that a factory
 * creates. Laps of unfinished results are left out, and on the final lap the official time is used
 * instead of the passage time.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Utilities;

namespace FenraTor.Tests.DAL;

public class InMemoryLapStoreTests
{
    [Fact]
    public void LapTimesRankAtTheChosenPrecision_AndGapToTheComparedSkater()
    {
        // The factory throws, so this test passes only if these calls never ask for a context.
        var store = new InMemoryLapStore(() => throw new InvalidOperationException("no database"));

        Assert.Equal(1, store.AddLapTime(1, 1m, 30.12m).rank);
        Assert.Equal((1, null, null), store.AddLapTime(2, 1m, 29.98m));
        // The expected gap 0.38 equals 30.50 minus skater 1's 30.12.
        Assert.Equal((3, 0.38m, null), store.AddLapTime(3, 1m, 30.50m));
        // Although 30.124 is slower than 30.12, it shares rank 2 with it, so times are compared at
        // hundredths.
        Assert.Equal(2, store.AddLapTime(4, 1m, 30.124m).rank);

        store.CompareCnr = 2;
        // Skater 3 now ranks behind 29.98, 30.12 and 30.124. The gap to skater 2 is 30.50 − 29.98
        // = 0.52.
        Assert.Equal((4, 0.52m, null), store.GetLapRank(3, 1m));
        // A skater with no time on that lap gets rank 0 and no gaps.
        Assert.Equal((0, null, null), store.GetLapRank(9, 1m));
    }

    [Fact]
    public void FinalLapRanksAgainstLoadedOfficialTimes()
    {
        var competition = new Competition { CompetitionId = 7, Distance = new Distance(Distance.ID_1000) };
        IndividualResult Result(int cnr, ResultStatus status, decimal? time) =>
            new() { CompetitionId = 7, Status = status, Time = time, Competitor = new IndividualCompetitor { CNR = cnr } };
        var finished = Result(1, ResultStatus.Finished, 70.00m);
        var stopped = Result(3, ResultStatus.DidNotFinish, null);
        var context = new MemoryDbContext()
            .With(new Lap { Number = 1, PassageTime = 25.00m, Result = finished }, new Lap { Number = 3, PassageTime = 70.40m, Result = finished },
                  new Lap { Number = 1, PassageTime = 20.00m, Result = stopped })
            .With(finished, stopped);
        // The Competition set here gives the distance whose Laps count marks the final lap.
        var store = new InMemoryLapStore(() => context) { Competition = competition };

        // Laps of unfinished results are not loaded.
        Assert.Equal(1, store.AddLapTime(2, 1m, 24.80m).rank);
        // On the final lap the official result time replaces the passage time, as a caller
        // passing the lap number as decimal (the scoreboard) reads it.
        Assert.Equal((2, 0.20m, null), store.AddLapTime(2, competition.Distance.Laps, 70.20m));
    }

    [Fact]
    public void RecordGapComparesAgainstTheLatestRecord()
    {
        IndividualRecord Record(int year, decimal lap1) => new()
        {
            RecordType = RecordTypes.World, Date = new DateTime(year, 1, 1), Distance = new Distance(Distance.ID_1000),
            Skater = new Skater(), Laps = { new RecordLap { Number = 1, PassageTime = lap1 } }
        };
        // Two records on the same distance; the later one has the faster first lap, 16.20.
        var context = new MemoryDbContext().With(Record(2015, 16.50m), Record(2022, 16.20m));
        var store = new InMemoryLapStore(() => context) { CompareRecord = RecordTypes.World };
        store.Competition = new Competition { Distance = new Distance(Distance.ID_1000) };

        // The gap 16.50 − 16.20 = 0.30 shows the later record is used; against the earlier one the
        // gap would be 0.
        Assert.Equal(0.30m, store.AddLapTime(1, 1m, 16.50m).record);
    }
}
