/*
 * Tests for the competition dialog's draw and assignment helpers: which skaters a draw row may
 * pick, how armbands are handed out in quartets and pairs, how transponder sets are given to
 * starters, and how weather condition rows are checked. Every test builds its rows in memory and
 * calls the view models' static helpers directly, with no window or database behind them.
 */
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

namespace FenraTor.Tests.Dialog;

public class DrawAndAssignmentTests
{
    [Fact]
    public void DrawRowOffersSkatersNotPickedByOtherRows()
    {
        var skaters = Enumerable.Range(1, 4).Select(x => new Skater { PersonId = x }).ToList();
        var rows = new List<EditableIndividualResult>
        {
            new(new IndividualResultData { StartNumber = 1, Armband = Armbands.Red, Skater = skaters[0] }),
            new(new IndividualResultData { StartNumber = 1, Armband = Armbands.White, Skater = skaters[1] }),
            new(new IndividualResultData { StartNumber = 2, Armband = Armbands.Red })
        };

        // Row 0 may keep its own skater 1 and may take the unpicked 3 and 4, but not skater 2, who
        // belongs to row 1.
        var forFirst = DrawCandidateFilter.GetAvailable(skaters, rows, rows[0], x => x.Skater);
        // The empty third row sees only the two skaters that no row has picked.
        var forEmpty = DrawCandidateFilter.GetAvailable(skaters, rows, rows[2], x => x.Skater);

        Assert.Equal(new[] { 1, 3, 4 }, forFirst.Select(x => x.PersonId));
        Assert.Equal(new[] { 3, 4 }, forEmpty.Select(x => x.PersonId));
    }

    /// <summary>
    /// Each case gives the row count, the layout after quartets, the next new row after that, the
    /// layout after pairs, and the next new row after pairs. With 5 rows, for example, heat 1 gets
    /// one skater and heat 2 gets four, so the next row opens heat 3 on red.
    /// </summary>
    [Theory]
    [InlineData(4, "1R 1W 1B 1Y", "2R", "1R 1W 2R 2W", "3R")]
    [InlineData(5, "1R 2R 2W 2B 2Y", "3R", "1R 2R 2W 3R 3W", "4R")]
    [InlineData(6, "1R 1W 2R 2W 2B 2Y", "3R", "1R 1W 2R 2W 3R 3W", "4R")]
    public void DrawsHandOutRedWhiteBlueYellowAndANewRowFollowsTheLast(int count, string quartets, string afterQuartets, string pairs, string afterPairs)
    {
        // Shows each row as its start number plus the first letter of its armband name, for
        // example "2R" for heat 2 on red.
        static string Show(IEnumerable<EditableIndividualResult> rows) => string.Join(" ", rows.Select(x => $"{x.StartNumber}{x.Armband.ToString()[0]}"));
        static string NextRow(List<EditableIndividualResult> rows)
        {
            // As the grid does: the new row is in the list when it is initialized.
            var row = new EditableIndividualResult(new IndividualResultData());
            rows.Add(row);
            IndividualDrawListViewModel.InitializeResult(rows, row);
            return Show(new[] { row });
        }
        var rows = Enumerable.Range(0, count).Select(_ => new EditableIndividualResult(new IndividualResultData())).ToList();

        IndividualDrawListViewModel.DistributeQuartets(rows);
        Assert.Equal(quartets, Show(rows));
        // A copy is passed so the row added after the quartets does not stay in the list that the
        // pairs step redistributes.
        Assert.Equal(afterQuartets, NextRow(rows.ToList()));

        IndividualDrawListViewModel.DistributePairs(rows);
        Assert.Equal(pairs, Show(rows));
        // A second pairs distribution must give the same layout again.
        IndividualDrawListViewModel.DistributePairs(rows);
        Assert.Equal(pairs, Show(rows));
        Assert.Equal(afterPairs, NextRow(rows));
        // The first new row after the pairs stays in the list, so the next one fills the same heat
        // on white.
        Assert.Equal(afterPairs.Replace('R', 'W'), NextRow(rows));
    }

    [Fact]
    public void GeneratedAssignmentGivesEachStarterOneTransponderSetFromTheStartNumber()
    {
        var starters = new[] { new IndividualCompetitor { CompetitorId = 1, CNR = 5 }, new IndividualCompetitor { CompetitorId = 2, CNR = 8 } };
        var transponders = new[] { "001L", "001R", "002L", "002R", "003L", "003R" }.Select(x => new Transponder { TransponderId = x, Code = "AB-" + x });

        // The two starters have start numbers 5 and 8. The expected rows give each of them both
        // the L and the R transponder of one set, so two sets are used.
        var rows = AssignTranspondersViewModel.BuildAssignments(starters, transponders, 2, out var setCount);

        Assert.Equal(2, setCount);
        Assert.Equal(new[] { (5, "002L"), (5, "002R"), (8, "003L"), (8, "003R") },
            rows.Select(x => (x.CNR.Value, x.TransponderId)));
        Assert.All(rows, x => Assert.True(x.IsComplete));
    }

    [Fact]
    public void ConditionRowsAllowOneStartAndDistinctTimes()
    {
        // The same resource manager is used for the check and for the expected texts, so the
        // comparison holds in any UI culture.
        var rm = FenraTor.Dialog.Resources.I18N.Strings.ResourceManager;
        var at = new DateTime(2026, 11, 14, 10, 0, 0);
        EditableCondition Row(Occasions occasion, int minutes, decimal humidity = 60m) =>
            new(new Condition { Occasion = occasion, TimeStamp = at.AddMinutes(minutes), Humidity = humidity });

        // One Start row and one End row at different times give no error, which shows as null.
        Assert.Null(ConditionListViewModel.CheckRows(new[] { Row(Occasions.Start, 0), Row(Occasions.End, 60) }, rm));
        // A second Start row is refused even though its time differs.
        Assert.Equal(rm.GetString("OccasionStartDuplicate"), ConditionListViewModel.CheckRows(new[] { Row(Occasions.Start, 0), Row(Occasions.Start, 5) }, rm));
        // Two rows at the same time are refused even when their occasions differ.
        Assert.Equal(rm.GetString("TimeStampNotUnique"), ConditionListViewModel.CheckRows(new[] { Row(Occasions.Start, 0), Row(Occasions.Interval, 0) }, rm));
        var wet = Row(Occasions.Interval, 10);
        // A humidity of 120 gives some error; only its presence is checked, not its text.
        wet.Humidity = 120m;
        Assert.NotNull(ConditionListViewModel.CheckRows(new[] { wet }, rm));
    }
}
