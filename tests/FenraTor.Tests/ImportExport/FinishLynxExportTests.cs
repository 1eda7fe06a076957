/*
 * Tests for the FinishLynx export. Competitions are put into an in-memory context behind a Fake
 * app context whose selected event is 1, and the export runs through the view model's save
 * command. The written text is caught from its SaveToFile event.
 */
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.ViewModels;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Tests.DAL;

namespace FenraTor.Tests.ImportExport;

public class FinishLynxExportTests
{
    /// <summary>
    /// Builds an individual competitor with the given competitor number, last name and country
    /// code, and a fixed first name.
    /// </summary>
    private static IndividualCompetitor Skater(int cnr, string last, string country) =>
        new() { CNR = cnr, EventId = 1, Skater = new Skater { FirstName = "X", LastName = last, Country = new Country(country) } };

    private static string Export(string fileType, params Competition[] competitions)
    {
        var db = new MemoryDbContext().With(competitions);
        var context = Fake.Of<IFenraTorContext>(("GetDbContext", db), ("SelectedEvent", new Event { EventId = 1 }));
        var viewModel = new ExportFinishLynxViewModel(context) { SelectedFileType = fileType };
        string saved = null;
        // Joins the file type and content so one string shows both.
        viewModel.SaveToFile += (type, content) => saved = type + "|" + content;
        viewModel.SaveCommand.Execute();
        return saved;
    }

    [Fact]
    public void EventsFile_WritesPairsWithLaneNumbers_AndTeamsWithStartSide()
    {
        var pairs = new Competition { EventId = 1, ScheduleNumber = 4, Name = "500m", Distance = new Distance(Distance.ID_500) };
        pairs.Results = new List<Result>
        {
            new IndividualResult { StartNumber = 1, Armband = Armbands.Red, Competitor = Skater(12, "Roe", "GER") },
            new IndividualResult { StartNumber = 1, Armband = Armbands.White, Competitor = Skater(11, "Doe", "NED") },
            new IndividualResult { StartNumber = 2, Armband = Armbands.Blue, Competitor = Skater(13, "Poe", "USA") },
        };
        var teams = new Competition { EventId = 1, ScheduleNumber = 5, Name = "TP", Distance = new Distance(Distance.TP_8LAPS) };
        teams.Results = new List<Result>
        {
            new TeamResult { StartNumber = 1, Armband = Armbands.Red, Competitor = new TeamCompetitor { CNR = 31, Name = "Oranje", Country = new Country("NED") } },
        };

        // The expected text shows heat 1 listing White (Doe, lane 1) before Red (Roe, lane 2), and
        // Blue in heat 2 on lane 4. The last field is the start number. The team on Red also gets
        // lane 2, with TEAM and its country in the last two fields.
        Assert.Equal("events|4,1,1,500m\n,11, 1, Doe (NED), X, 1\n,12, 2, Roe (GER), X, 1\n4,1,2,500m\n,13, 4, Poe (USA), X, 2\n" +
                     "5,1,1,TP\n,31, 2, Oranje, TEAM, NED\n", Export("Events", pairs, teams).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void HeatsFile_HasOneHeatPerStartNumber_AndOneForAMassStart()
    {
        var pairs = new Competition { EventId = 1, ScheduleNumber = 4, Distance = new Distance(Distance.ID_500) };
        // Start numbers arrive unordered and repeated, yet each heat appears once, in order 1 then
        // 2.
        pairs.Results = new List<Result> { new IndividualResult { StartNumber = 2 }, new IndividualResult { StartNumber = 1 }, new IndividualResult { StartNumber = 2 } };
        // The mass start has no results and still gets one heat.
        var massStart = new Competition { EventId = 1, ScheduleNumber = 6, Distance = new Distance(Distance.MS_16LAPS) };

        Assert.Equal("heats|4, 1, 1\n4, 1, 2\n6, 1, 1\n", Export("Heats", pairs, massStart).ReplaceLineEndings("\n"));
    }
}
