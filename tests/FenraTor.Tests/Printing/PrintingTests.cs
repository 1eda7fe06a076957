/*
 * Tests the print generators by rendering real documents from an in-memory database and a faked
 * application context. Each test builds a generator with a PrintContext, generates a document,
 * saves it as DOCX into a memory stream and reopens it with the Open XML SDK to read body and
 * header text, table rows and cells. Context supplies the shared data for competition 7, and the
 * mass-start test builds its own competition 8 the same way. File names per print version and the
 * elimination draw schedule, with its validation, are checked without rendering anything.
 */
using System.Reflection;
using DocumentFormat.OpenXml.Packaging;
using FenraTor.DAL.Abstract;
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
    /// <summary>
    /// Each call returns a new context over its own database and a new temporary folder, so a test
    /// can change data without touching another test.
    /// </summary>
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
        // start runs from 1 to 3, giving CNR 11, 12 and 13; integer division in (start + 1) / 2
        // gives start numbers 1, 1 and 2, so the first two skaters share pair 1 and the third
        // skates alone in pair 2.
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
        // Members are supplied by name, and the same db instance is handed out, so rows changed
        // through GetDbContext after this call are seen by the generators; LapTimePrecision 2
        // gives the two-decimal times in the lap table.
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
        // Header text is added so the event and track checks pass wherever the template places
        // them.
        var text = body.InnerText + string.Concat(docx.MainDocumentPart.HeaderParts.Select(x => x.Header.InnerText));
        Assert.Contains("TEST CUP", text);
        Assert.Contains("THIALF - HEERENVEEN (NED)", text);
        Assert.Contains("DRAW 500m Men", text);
        // InnerText joins cells without separators, so the CNR runs straight into the skater's
        // name.
        Assert.Contains("11Jan Smit", text);
        Assert.Contains("12Piet Bos", text);
        Assert.Contains("13Kees Mol", text);
        // The guillemet marks a template field, so its absence shows every field was replaced.
        Assert.DoesNotContain("«", text);
        // Header row plus two rows (inner, outer) for each of the two pairs.
        Assert.Equal(5, body.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableRow>().Count());
        Assert.StartsWith("1", body.Descendants<DocumentFormat.OpenXml.Wordprocessing.TableRow>().ElementAt(1).InnerText);
    }

    [Fact]
    public void DrawOfAFirstRaceShowsThePersonalBest_NotAWorldRecord()
    {
        var context = Context();
        // The records are attached through the shared database after the context is built but
        // before generating, and only the earlier personal best may be printed, not the faster
        // world record.
        context.GetDbContext().Set<IndividualCompetitor>().First().Skater.Records =
        [
            new IndividualRecord { RecordType = RecordTypes.Personal, Time = 35.55m, Date = new DateTime(2025, 1, 1), Distance = new Distance(Distance.ID_500) },
            new IndividualRecord { RecordType = RecordTypes.World, Time = 33.61m, Date = new DateTime(2025, 3, 1), Distance = new Distance(Distance.ID_500) }
        ];
        using var stream = new MemoryStream();
        new DrawDocumentGenerator(context, new PrintContext { CompetitionId = 7, Category = Categories.Men }).GenerateDocument().Save(stream, new DocxSaveOptions());

        using var docx = WordprocessingDocument.Open(stream, false);
        Assert.Contains("35.55", docx.MainDocumentPart!.Document.Body!.InnerText);
        Assert.DoesNotContain("33.61", docx.MainDocumentPart.Document.Body.InnerText);
    }

    /// <summary>
    /// The name joins schedule number 3, the document kind, Men and 500; a revision adds _rev-N,
    /// the release version adds no suffix, and the transponder generator puts Transponders in place
    /// of Draw.
    /// </summary>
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

    [Fact]
    public void ScheduleListsACompetitionOnTheFirstDayOfAMonth()
    {
        var context = Context();
        // Moving competition 7 to the first day of a month checks that the schedule still lists a
        // competition on that boundary day.
        context.GetDbContext().Set<Competition>().Find(7)!.ScheduleTime = new DateTime(2026, 2, 1, 10, 0, 0);
        using var stream = new MemoryStream();
        new ScheduleDocumentGenerator(context, new PrintContext()).GenerateDocument().Save(stream, new DocxSaveOptions());

        using var docx = WordprocessingDocument.Open(stream, false);
        Assert.Contains("500m Men", docx.MainDocumentPart!.Document.Body!.InnerText);
    }

    [Fact]
    public void MassStartLapTimes_OneRowPerSkaterWithItsLaps()
    {
        var country = new Country("NED");
        var skateEvent = new Event { EventId = 1, Name = "Test Cup", Track = new Track { Name = "Thialf", Place = "Heerenveen", Country = country } };
        var competition = new Competition
        {
            CompetitionId = 8, EventId = 1, Event = skateEvent, ScheduleNumber = 4, Name = "Mass start Men", Distance = new Distance(Distance.MS_3LAPS)
        };
        var db = new MemoryDbContext().With(skateEvent).With(competition);
        // The first skater has laps of 40.1 and 30.2, the second 40.3, 30.0 and 29.5; Time sums
        // them to 70.3 and 99.8, and Rank = 3 - start ranks the second skater first.
        foreach (var (start, first, last, laps) in new[] { (1, "Jan", "Smit", new[] { 40.1m, 30.2m }), (2, "Piet", "Bos", new[] { 40.3m, 30.0m, 29.5m }) })
        {
            var competitor = new IndividualCompetitor
            {
                CompetitorId = start, CNR = 10 + start, EventId = 1, SkaterId = start,
                Skater = new Skater { PersonId = start, FirstName = first, LastName = last, Country = country }
            };
            var result = new MassStartResult
            {
                ResultId = start, CompetitionId = 8, Competition = competition, CompetitorId = start, Competitor = competitor, StartNumber = start, CapNumber = start,
                Status = ResultStatus.Finished, Time = laps.Sum(), Rank = 3 - start
            };
            for (var lap = 0; lap < laps.Length; lap++)
                result.Laps.Add(new Lap { Number = lap + 1, Time = laps[lap], PassageTime = laps.Take(lap + 1).Sum(), Result = result });
            db.With(competitor).With(result);
        }

        var folder = Directory.CreateTempSubdirectory("fenrator-print").FullName;
        var context = Fake.Of<IFenraTorContext>(("SelectedEvent", skateEvent), ("GetDbContext", db), ("EventFolder", folder),
            ("AppDataFolder", folder), ("LapTimePrecision", 2));
        using var stream = new MemoryStream();
        new LapTimeDocumentGenerator(context, new PrintContext { CompetitionId = 8 }).GenerateDocument().Save(stream, new DocxSaveOptions());

        using var docx = WordprocessingDocument.Open(stream, false);
        // Per skater: the skater's row, then a table of its laps (number, distance, passage, lap time, rank).
        var tables = docx.MainDocumentPart!.Document.Body!.Elements<DocumentFormat.OpenXml.Wordprocessing.Table>()
            .Select(x => x.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>().Select(r => r.Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>().Select(c => c.InnerText).ToArray()).ToArray())
            .ToList();
        // Two skaters, each with a skater row table and a lap table, give four tables.
        Assert.Equal(4, tables.Count);
        Assert.Equal(["1", "11 Jan Smit (NED) "], Assert.Single(tables[0]));
        Assert.Equal(["2", "12 Piet Bos (NED) "], Assert.Single(tables[2]));
        // Column 1, the distance, is skipped; times from 60 s on show minutes, so 70.3 prints as
        // 1:10.30, and the Finish row repeats the last passage, leaves the lap time empty and
        // shows the final rank, 2 here.
        Assert.Equal([["1", "40.10", "40.10", "1"], ["2", "1:10.30", "30.20", "2"], ["Finish", "1:10.30", "", "2"]],
            tables[1].Select(x => new[] { x[0], x[2], x[3], x[4] }));
        Assert.Equal([["1", "40.30", "40.30", "2"], ["2", "1:10.30", "30.00", "1"], ["3", "1:39.80", "29.50", "1"], ["Finish", "1:39.80", "", "1"]],
            tables[3].Select(x => new[] { x[0], x[2], x[3], x[4] }));
    }

    /// <summary>
    /// Rounds are passed as flat triples of sequence, elimination lap and planned elimination
    /// count, chunked into rounds, for 20 skaters over 20 laps.
    /// </summary>
    private static CompetitionEliminationConfiguration Elimination(int finalists, params int[] rounds) => new()
    {
        StartingSkaterCount = 20, TotalLaps = 20, FinalistCount = finalists,
        Rounds = rounds.Chunk(3).Select(x => new CompetitionEliminationRound { Sequence = x[0], EliminationLap = x[1], PlannedEliminationCount = x[2] }).ToList()
    };

    [Fact]
    public void EliminationScheduleCountsDownInSequenceOrder()
    {
        // The triples are given out of order; sorted by sequence they eliminate 2, 3 and 5 at laps
        // 5, 10 and 15, leaving 18, 15 and 10 skaters with 15, 10 and 5 of the 20 laps to go.
        var schedule = EliminationDrawSchedule.From(Elimination(10, 2, 10, 3, 1, 5, 2, 3, 15, 5));

        Assert.Equal(new[] { 1, 2, 3 }, schedule.Rounds.Select(x => x.Sequence));
        Assert.Equal(new[] { 18, 15, 10 }, schedule.Rounds.Select(x => x.RemainingSkaterCount));
        Assert.Equal(new[] { 15, 10, 5 }, schedule.Rounds.Select(x => x.LapsRemaining));
    }

    [Fact]
    public void EliminationScheduleRefusesMissingOrInvalidConfiguration()
    {
        // A null configuration is refused, and a single round removing 5 of 20 skaters leaves 15
        // rather than the 10 finalists, which the message reports.
        Assert.Throws<InvalidOperationException>(() => EliminationDrawSchedule.From(null));
        var error = Assert.Throws<InvalidOperationException>(() => EliminationDrawSchedule.From(Elimination(10, 1, 5, 5)));
        Assert.Contains("The final scheduled target must equal the finalist count.", error.Message);
    }
}
