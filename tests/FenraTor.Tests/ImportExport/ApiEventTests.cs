/*
 * Tests for the helpers used when picking an event from the API. They check which season name an
 * event's dates map to, with a July-to-June fallback, and how a list row matches search text and a
 * season filter.
 */
using FenraTor.API.Model;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Models;

namespace FenraTor.Tests.ImportExport;

public class ApiEventTests
{
    private static readonly Season[] Seasons =
    [
        new() { SeasonId = 1, Name = "2023-24", Start = new DateTime(2023, 7, 1), End = new DateTime(2024, 6, 30) },
        new() { SeasonId = 2, Name = "Winter", Start = new DateTime(2024, 1, 1), End = new DateTime(2024, 3, 31) },
    ];

    [Fact]
    public void Season_IsLatestStartingContainingSeason_ElseJulyToJune()
    {
        // Both seasons contain 5 to 7 January 2024, and the season with the later start, Winter,
        // wins.
        Assert.Equal("Winter", ApiEventSeason.GetName(new DateTime(2024, 1, 5, 18, 0, 0), new DateTime(2024, 1, 7), Seasons));
        // The event runs past Winter's end of 31 March, so only 2023-24 contains it.
        Assert.Equal("2023-24", ApiEventSeason.GetName(new DateTime(2024, 3, 30), new DateTime(2024, 4, 2), Seasons));
        // No stored season covers August 2024, so a standard July-to-June name is formed.
        Assert.Equal("Season 2024-2025", ApiEventSeason.GetName(new DateTime(2024, 8, 1), new DateTime(2024, 8, 2), Seasons));
        var standard = ApiEventSeason.CreateStandard(new DateTime(2024, 3, 15));
        Assert.Equal(("Season 2023-2024", new DateTime(2023, 7, 1), new DateTime(2024, 6, 30)), (standard.Name, standard.Start, standard.End));
        // March of year 1 would need a season starting in July of year 0, which DateTime cannot
        // represent.
        Assert.Throws<ArgumentException>(() => ApiEventSeason.CreateStandard(new DateTime(1, 3, 1)));
    }

    [Fact]
    public void Row_MatchesSearchInNameCountryOrIsuId_WithinSeason()
    {
        var row = new ApiEventRow(new ApiEvent { Name = "World Cup Heerenveen", NationalFederation = "NED", IsuId = "WC24-1",
            Start = new DateTime(2024, 1, 5), End = new DateTime(2024, 1, 7) }, Seasons);

        Assert.Equal("Winter", row.Season);
        // The search ignores surrounding spaces and letter case.
        Assert.True(row.Matches(" heeren ", null));
        Assert.True(row.Matches("ned", "Winter"));
        Assert.True(row.Matches("wc24", null));
        // The event falls in Winter, so filtering on 2023-24 excludes it.
        Assert.False(row.Matches(null, "2023-24"));
        Assert.False(row.Matches("Inzell", null));
    }
}
