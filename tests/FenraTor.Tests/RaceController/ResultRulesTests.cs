/*
 * Tests for result rules that run without a live race. ResultProjectionCalculator picks one clock
 * per result, ranks the results and reports issues, and PassingSequenceValidator checks the raw
 * lap sequences. ClockLapStore recomputes a stored lap time after a manual edit. The remaining
 * tests cover OfficialEvidenceSelection, the result-row comparer, FinishPassingResolver and
 * pulse-history paging. Source builds one clock result with its laps.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Services.ResultEditing;
using FenraTor.RaceController.Services.Results;
using FenraTor.RaceController.Support;
using FenraTor.RaceController.ViewModels;
using FenraTor.Tests.DAL;

namespace FenraTor.Tests.RaceController;

public class ResultRulesTests
{
    private static EditorClockResult Source(int id, int resultId, int clockId, ResultStatus? status, decimal? time, params EditorClockLap[] laps) =>
        new() { ClockResultId = id, ResultId = resultId, ClockId = clockId, Status = status, Time = time, Laps = laps };

    [Fact]
    public void Projection_takes_the_best_priority_clock_ranks_and_flags_a_finish_without_time()
    {
        var input = new ResultProjectionInput
        {
            Context = new ResultCalculationContext
            {
                CompetitionId = 1, DistanceId = "ID_500", TotalLaps = 2,
                Clocks = new[] { new EditorClock { ClockId = 1, Priority = 1, Name = "A" }, new EditorClock { ClockId = 2, Priority = 2, Name = "B" } },
            },
            Results = new[] { 1, 2, 3 }.Select(x => new EditorCanonicalResult { ResultId = x, CompetitorId = x, Name = "S" + x }).ToArray(),
            ClockResults = new[]
            {
                Source(11, 1, 1, ResultStatus.Finished, 40m), Source(12, 1, 2, ResultStatus.Finished, 39m),
                Source(21, 2, 2, ResultStatus.Finished, 39.5m), Source(31, 3, 1, ResultStatus.Finished, null),
            },
        };
        // Clock 1 has priority 1 and clock 2 priority 2; the expected pick shows priority 1 is
        // preferred.
        var projection = new ResultProjectionCalculator().Calculate(input);
        var first = projection.Results.Single(x => x.ResultId == 1);
        // Result 1 takes clock 1's 40 from clock result 11, even though clock 2 has a faster 39.
        Assert.Equal((40m, 11), (first.Time.Value, first.UsedClockResultId.Value));
        // Result 2 has only clock 2's 39.5, which ranks it ahead of result 1's 40.
        Assert.True(projection.Results.Single(x => x.ResultId == 2).Rank < first.Rank);
        var issue = Assert.Single(projection.Issues);
        Assert.Equal("FinishedResultRequiresTime", issue.Code);
        // Result 3 is Finished with no time on clock 1, so one issue is raised, keyed by result 3
        // and clock 1 with a null third part.
        Assert.Equal(new MeasurementRowKey(3, 1, null), issue.Key);
    }

    [Fact]
    public void Source_sequences_report_negative_lap_times_and_excess_precision_but_honour_restart_offsets()
    {
        var input = new ResultProjectionInput
        {
            ClockResults = new[]
            {
                Source(1, 5, 2, null, null,
                    new EditorClockLap { ClockLapId = 1, Number = 1, IsLap = true, PassageTime = 40m },
                    new EditorClockLap { ClockLapId = 2, Number = 2, IsLap = true, PassageTime = 35m },
                    new EditorClockLap { ClockLapId = 3, Number = 3, IsLap = true, PassageTime = 30m, RestartLap = 3, SegmentOffset = 25m },
                    new EditorClockLap { ClockLapId = 4, Number = 4, IsLap = true, PassageTime = 62.3456m }),
            },
        };
        // Lap 2 at 35 is below lap 1's 40, so a negative lap time is reported. Lap 3 at 30 is
        // lower again but carries a restart and offset and is not reported. Lap 4 has four decimal
        // places and is flagged for precision.
        var issues = new PassingSequenceValidator().ValidateSourceSequences(input);
        Assert.Equal(new[] { ("NegativeSourceLapTime", 2m), ("PassingTimePrecision", 4m) }, issues.Select(x => (x.Code, x.Key.Value.LapNumber.Value)));
    }

    [Fact]
    public async Task A_manual_lap_correction_recomputes_the_lap_time_of_the_next_stored_lap()
    {
        var next = new ClockLap { ClockLapId = 2, ClockResultId = 1, Number = 2, PassageTime = 38.214m, Time = 28.01m };
        // Stored lap 2 has a lap time of 28.01 that was taken from lap 1's 10.2.
        var context = new MemoryDbContext().With(new ClockLap { ClockLapId = 1, ClockResultId = 1, Number = 1, PassageTime = 10.2m, Time = 10.2m }, next);
        var store = new ClockLapStore(Fake.Of<IFenraTorContext>(("GetDbContext", context), ("LapTimePrecision", 2)));
        // A manual save moves lap 1 to 10; lap 2's lap time becomes 38.214 − 10 = 28.214, stored
        // with precision 2 as 28.21.
        await store.SaveLap(new RawPulse { Type = PulseTypes.ManualPassing, RawTime = 10m },
            new RaceLap { ClockResultId = 1, Number = 1, PassageTime = 10m, IsLap = true });
        Assert.Equal(28.21m, next.Time);
    }

    [Fact]
    public void Official_evidence_prefers_priority_then_selection_then_earliest()
    {
        var now = DateTime.Now;
        var laps = new[]
        {
            new OfficialClockLapCandidate { ClockLapId = 1, ClockPriority = 2, Created = now.AddSeconds(-5) },
            new OfficialClockLapCandidate { ClockLapId = 2, ClockPriority = 1, Created = now },
            new OfficialClockLapCandidate { ClockLapId = 3, ClockPriority = 1, Created = now.AddSeconds(-1) },
        };
        // With no selection, the earlier of the two priority 1 laps wins: lap 3.
        Assert.Equal(3, OfficialEvidenceSelection.SelectLap(laps, null).ClockLapId);
        // Selecting lap 2 picks it from among the priority 1 laps.
        Assert.Equal(2, OfficialEvidenceSelection.SelectLap(laps, 2).ClockLapId);
        // Selecting lap 1 still gives lap 3, since lap 1's priority 2 loses to priority 1 before
        // selection is considered.
        Assert.Equal(3, OfficialEvidenceSelection.SelectLap(laps, 1).ClockLapId);
        // A candidate with no other field set gives null even when its id is the selected one.
        Assert.Null(OfficialEvidenceSelection.SelectCompletedResult(new[] { new OfficialClockResultCandidate { ClockResultId = 1 } }, 1));
    }

    [Fact]
    public void Result_rows_sort_by_status_then_time_then_start_number()
    {
        ClockResultViewModel Row(string name, ResultStatus? status, decimal? time, int startNumber) =>
            new() { CompetitorName = name, Time = time, Status = status, StartNumber = startNumber };
        var rows = new List<BaseResultViewModel>
        {
            Row("none", null, null, 1), Row("slow", ResultStatus.Finished, 40m, 3), Row("fast2", ResultStatus.Finished, 39m, 2),
            Row("dq", ResultStatus.Disqualified, null, 1), Row("fast1", ResultStatus.Finished, 39m, 1),
        };
        // Expected order: Finished rows by time, with the 39 tie broken by start number 1 before
        // 2, then 40, then Disqualified, and last the row with no status.
        rows.Sort(new ResultWrapperComparer());
        Assert.Equal(new[] { "fast1", "fast2", "slow", "dq", "none" }, rows.Select(x => x.CompetitorName));
    }

    [Fact]
    public void Finish_target_is_the_last_lap_only_for_skaters_on_full_distance()
    {
        var racing = new EditorCanonicalResult();
        var lapped = new EditorCanonicalResult { IsLapped = true };
        // With 16 and 16 and no status, a plain result is a valid target.
        Assert.True(FinishPassingResolver.IsValidTarget(racing, null, 16, 16, null));
        // With 16 and 15, Finished makes the target invalid, while DidNotFinish keeps it valid.
        Assert.False(FinishPassingResolver.IsValidTarget(racing, ResultStatus.Finished, 16, 15, null));
        Assert.True(FinishPassingResolver.IsValidTarget(racing, ResultStatus.DidNotFinish, 16, 15, null));
        // A lapped result is valid when the given lap is number 15 and invalid when it is 14.
        Assert.True(FinishPassingResolver.IsValidTarget(lapped, null, 16, 15, new EditorClockLap { Number = 15, IsLap = true }));
        Assert.False(FinishPassingResolver.IsValidTarget(lapped, null, 16, 15, new EditorClockLap { Number = 14, IsLap = true }));
    }

    [Fact]
    public void Pulse_history_pages_hold_100_rows_and_load_more_only_when_the_user_scrolls_to_the_end()
    {
        // 101 rows with PulseIds 199 down to 99, each one second older than the row before.
        var rows = Enumerable.Range(1, 101).Select(x => new PulseRowViewModel { PulseId = 200 - x, Created = DateTime.Today.AddSeconds(-x) }).ToArray();
        var page = PulseHistoryPage.FromCandidates(rows);
        Assert.Equal(100, page.Rows.Count);
        Assert.True(page.HasMore);
        // The page keeps the first 100 rows, so the cursor is the 100th row, whose PulseId is 200
        // − 100 = 100.
        Assert.Equal(100, page.Cursor.PulseId);
        Assert.False(PulseHistoryPage.FromCandidates(rows.Take(3).ToArray()).HasMore);

        // Starting from arguments that ask for a load, changing only the first to 0, the second to
        // 20 or the fourth to 50 turns the answer to false.
        Assert.True(PulseHistoryScrollDemand.ShouldLoad(1, 0, 0, 90, 10, 105));
        Assert.False(PulseHistoryScrollDemand.ShouldLoad(0, 0, 0, 90, 10, 105));
        Assert.False(PulseHistoryScrollDemand.ShouldLoad(1, 20, 0, 90, 10, 105));
        Assert.False(PulseHistoryScrollDemand.ShouldLoad(1, 0, 0, 50, 10, 105));
    }
}
