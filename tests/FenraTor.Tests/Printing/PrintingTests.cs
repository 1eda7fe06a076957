using System.Reflection;
using DocumentFormat.OpenXml.Packaging;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing;
using FenraTor.Printing.Support;
using FenraTor.Printing.ViewModels;
using FenraTor.Tests.DAL;
using GemBox.Document;

namespace FenraTor.Tests.Printing;

public class PrintingTests
{
    private static IFenraTorContext Context()
    {
        var country = new Country("NED");
        var skateEvent = new Event { EventId = 1, Name = "Test Cup", Track = new Track { Name = "Thialf", Place = "Heerenveen", Country = country } };
        var competition = new Competition
        {
            CompetitionId = 7, EventId = 1, Event = skateEvent, ScheduleNumber = 3, Name = "500m Men", Distance = new Distance(Distance.ID_500)
        };
        var db = new MemoryDbContext().With(skateEvent).With(competition);
        var start = 1;
        foreach (var (first, last, armband) in new[] { ("Jan", "Smit", Armbands.White), ("Piet", "Bos", Armbands.Red), ("Kees", "Mol", Armbands.White) })
        {
            var competitor = new IndividualCompetitor
            {
                CompetitorId = start, CNR = 10 + start, EventId = 1, SkaterId = start,
                Skater = new Skater { PersonId = start, FirstName = first, LastName = last, Country = country }
            };
            db.With(competitor).With(new IndividualResult
            {
                ResultId = start, CompetitionId = 7, Competition = competition, CompetitorId = start, Competitor = competitor,
                StartNumber = (start + 1) / 2, Armband = armband
            });
            start++;
        }

        // The application context the generators read: selected event, database, folders.
        var folder = Directory.CreateTempSubdirectory("fenrator-print").FullName;
        return Fake.Of<IFenraTorContext>(("SelectedEvent", skateEvent), ("GetDbContext", db), ("EventFolder", folder),
            ("AppDataFolder", folder), ("LapTimePrecision", 2));
    }

    [Fact]
    public void DrawFillsItsTemplate_OnePairPerStartNumber()
    {
        var generator = new DrawDocumentGenerator(Context(), new PrintContext { CompetitionId = 7, Category = Categories.Men });

        var document = generator.GenerateDocument();
        using var stream = new MemoryStream();
        document.Save(stream, new DocxSaveOptions());

        using var docx = WordprocessingDocument.Open(stream, false);
        var body = docx.MainDocumentPart!.Document.Body!;
        var text = body.InnerText + string.Concat(docx.MainDocumentPart.HeaderParts.Select(x => x.Header.InnerText));
        Assert.Contains("TEST CUP", text);
        Assert.Contains("THIALF - HEERENVEEN (NED)", text);
        Assert.Contains("DRAW 500m Men", text);
        Assert.Contains("11Jan Smit", text);
        Assert.Contains("12Piet Bos", text);
        Assert.Contains("13Kees Mol", text);
        Assert.DoesNotContain("«", text);
        // Header row plus two rows (inner, outer) for each of the two pairs.
        Assert.Equal(5, body.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableRow>().Count());
        Assert.StartsWith("1", body.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableRow>().ElementAt(1).InnerText);
    }

    [Theory]
    [InlineData(PrintVersions.Release, "3_Draw_Men_500")]
    [InlineData(PrintVersions.Revision1, "3_Draw_Men_500_rev-1")]
    [InlineData(PrintVersions.Revision4, "3_Draw_Men_500_rev-4")]
    public void RevisionsGetTheirOwnFileName(PrintVersions version, string fileName)
    {
        Assert.Equal(fileName, new DrawDocumentGenerator(Context(), new PrintContext { CompetitionId = 7, PrintVersion = version }).FileName);
        Assert.Equal(fileName.Replace("Draw", "Transponders"),
            new DrawTransponderDocumentGenerator(Context(), new PrintContext { CompetitionId = 7, PrintVersion = version }).FileName);
    }

    private static CompetitionEliminationConfiguration Elimination(int finalists, params int[] rounds) => new()
    {
        StartingSkaterCount = 20, TotalLaps = 20, FinalistCount = finalists,
        Rounds = rounds.Chunk(3).Select(x => new CompetitionEliminationRound { Sequence = x[0], EliminationLap = x[1], PlannedEliminationCount = x[2] }).ToList()
    };

    [Fact]
    public void EliminationScheduleCountsDownInSequenceOrder()
    {
        var schedule = EliminationDrawSchedule.From(Elimination(10, 2, 10, 3, 1, 5, 2, 3, 15, 5));

        Assert.Equal(new[] { 1, 2, 3 }, schedule.Rounds.Select(x => x.Sequence));
        Assert.Equal(new[] { 18, 15, 10 }, schedule.Rounds.Select(x => x.RemainingSkaterCount));
        Assert.Equal(new[] { 15, 10, 5 }, schedule.Rounds.Select(x => x.LapsRemaining));
    }

    [Fact]
    public void EliminationScheduleRefusesMissingOrInvalidConfiguration()
    {
        Assert.Throws<InvalidOperationException>(() => EliminationDrawSchedule.From(null));
        var error = Assert.Throws<InvalidOperationException>(() => EliminationDrawSchedule.From(Elimination(10, 1, 5, 5)));
        Assert.Contains("The final scheduled target must equal the finalist count.", error.Message);
    }
}
