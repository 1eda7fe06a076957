/*
 * Checks the Word templates of the printing module against one shared in-memory data set. Context
 * builds an event with one competition per distance, two results in each, an elimination setup,
 * four championships and two World Cups. It returns a faked context pointing at that database and
 * a fresh temporary folder. Generators yields a document generator for each template, with print
 * settings that reach its data. The tests merge those documents, save them as .docx and read them
 * back with the Open XML SDK to check their text and schema validity.
 */
using System.Reflection;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Support;
using FenraTor.Printing.ViewModels;
using FenraTor.Printing.ViewModels.Abstract;
using FenraTor.Tests.DAL;
using GemBox.Document;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace FenraTor.Tests.Printing;

public class TemplateValidationTests
{
    /// <summary>
    /// Order matters: a distance's competition id and schedule number are its index plus one, so
    /// ID_100 is competition 1 and TR_7LAPS is 17.
    /// </summary>
    private static readonly string[] DistanceIds =
    [
        Distance.ID_100, Distance.ID_300, Distance.ID_500, Distance.ID_1000, Distance.ID_1500, Distance.ID_2500, Distance.ID_3000,
        Distance.ID_5000, Distance.ID_10000, Distance.MS_16LAPS, Distance.MS_10LAPS, Distance.MS_3LAPS, Distance.MS_ELIM,
        Distance.TP_8LAPS, Distance.TP_6LAPS, Distance.TS_3LAPS, Distance.TR_7LAPS
    ];

    /// <summary>One event with a competition per distance (id = index + 1), two skaters or teams in each with a
    /// lap and a time, championships of 1 to 4 stages and an individual and a team World Cup.</summary>
    private static IFenraTorContext Context()
    {
        var country = new Country("NED");
        var skateEvent = new Event
        {
            EventId = 1, Name = "Test Cup", Start = new DateTime(2026, 1, 10), End = new DateTime(2026, 1, 11),
            Track = new Track { Name = "Thialf", Place = "Heerenveen", Country = country }
        };
        var db = new MemoryDbContext().With(skateEvent);
        // Skaters get competitor, skater and person ids 1 and 2, CNR 11 and 12, and age categories
        // JA and SA.
        var skaters = new[] { ("Jan", "Smit", "JA"), ("Piet", "Bos", "SA") }.Select((x, i) => new IndividualCompetitor
        {
            CompetitorId = i + 1, CNR = 11 + i, EventId = 1, SkaterId = i + 1,
            Skater = new Skater
            {
                PersonId = i + 1, FirstName = x.Item1, LastName = x.Item2, Country = country, Club = "Club", City = "Sneek",
                BirthDate = new DateTime(2004, 5, 6), AgeCategoryCode = x.Item3, AgeCategory = new AgeCategory { Code = x.Item3, Name = "Cat " + x.Item3 },
                Records = new List<IndividualRecord>()
            }
        }).ToList();
        // Teams get competitor id and CNR 21 and 22, and each takes both skaters as members.
        var teams = new[] { "Team A", "Team B" }.Select((x, i) => new TeamCompetitor
        {
            CompetitorId = 21 + i, CNR = 21 + i, EventId = 1, Name = x, Country = country,
            Members = skaters.Select((s, m) => new TeamMember { Number = m + 1, CompetitorId = s.CompetitorId, Competitor = s }).ToList()
        }).ToList();
        db.With(skaters.ToArray()).With(teams.ToArray());

        var resultId = 1;
        foreach (var (distanceId, index) in DistanceIds.Select((x, i) => (x, i)))
        {
            var competition = new Competition
            {
                CompetitionId = index + 1, EventId = 1, Event = skateEvent, ScheduleNumber = index + 1, Name = distanceId,
                Distance = new Distance(distanceId), ScheduleTime = new DateTime(2026, 1, 10 + index % 2, 10 + index % 8, 0, 0)
            };
            competition.Conditions.Add(new Condition { CompetitionId = competition.CompetitionId, TimeStamp = competition.ScheduleTime, AirTemperature = 12.5m });
            db.With(competition);
            for (var i = 0; i < 2; i++)
            {
                // Individual and mass-start distances each get their own result subtype; every
                // other distance type gets a team result with the two teams.
                Result result = competition.Distance.DistanceType switch
                {
                    DistanceType.IndividualDistance => new IndividualResult { Armband = (Armbands)i, Competitor = skaters[i] },
                    DistanceType.MassStart => new MassStartResult { CapNumber = i + 1, Competitor = skaters[i] },
                    _ => new TeamResult { Armband = (Armbands)i, Competitor = teams[i] }
                };
                // One counter runs across all competitions, so result ids go from 1 to 34 for 17
                // competitions with two results each.
                result.ResultId = resultId++;
                result.CompetitionId = competition.CompetitionId;
                result.Competition = competition;
                result.CompetitorId = result.Competitor.CompetitorId;
                // Both results of a pair distance share start number 1, while mass starts number
                // their skaters 1 and 2.
                result.StartNumber = 1 + (competition.Distance.DistanceType == DistanceType.MassStart ? i : 0);
                (result.Status, result.Time, result.Rank) = (ResultStatus.Finished, 40m + i, i + 1);
                result.Laps.Add(new Lap { Number = 1, Time = 20m + i, PassageTime = 20m + i, Result = result });
                db.With(result);
                switch (result)
                {
                    case IndividualResult individual: db.With(individual); break;
                    case MassStartResult massStart: db.With(massStart); break;
                    case TeamResult team: db.With(team); break;
                }
            }
        }

        // MS_ELIM is at index 12, so this setup belongs to competition 13: two starters, one
        // eliminated at lap 8, one finalist.
        db.With(new CompetitionEliminationConfiguration
        {
            CompetitionId = Array.IndexOf(DistanceIds, Distance.MS_ELIM) + 1, StartingSkaterCount = 2, TotalLaps = 16, FinalistCount = 1,
            Rounds = [new CompetitionEliminationRound { Sequence = 1, EliminationLap = 8, PlannedEliminationCount = 1 }]
        });

        // Championships of 1 to 4 stages over the first ten competitions: 1, 2-3, 4-6, 7-10.
        var first = 1;
        // The increment adds the current stage count to first before raising it, so first runs 1,
        // 2, 4 and 7 while stages runs from 1 to 4.
        for (var stages = 1; stages <= 4; first += stages, stages++)
        {
            var championship = new Championship { ChampionshipId = stages, Name = "Allround " + stages, EventId = 1, Event = skateEvent };
            for (var number = 1; number <= stages; number++)
            {
                var competition = db.Set<Competition>().Find(first + number - 1);
                championship.Stages.Add(new ChampionshipStage
                    { Number = number, Name = "S" + number, CompetitionId = competition.CompetitionId, Competition = competition, Championship = championship });
            }

            // Each skater gets a standing in every championship, with 40 points per stage.
            foreach (var skater in skaters)
            {
                var standing = new Standing { ChampionshipId = stages, Championship = championship, CompetitorId = skater.CompetitorId, Competitor = skater, TotalPoints = 80m };
                standing.Points = championship.Stages.Select(stage => new Point
                {
                    Points = 40m, Stage = stage, Standing = standing,
                    Result = db.Set<Result>().First(x => x.CompetitionId == stage.CompetitionId && x.CompetitorId == skater.CompetitorId)
                }).ToList();
                championship.Standings.Add(standing);
                db.With(standing);
            }

            db.With(championship);
        }

        // World Cup 1 holds individual standings for the skaters and World Cup 2 holds team
        // standings for the teams.
        foreach (var (id, category) in new[] { (1, WorldCupEventCategory.WC_500), (2, WorldCupEventCategory.WC_TEAM_PURSUIT) })
        {
            var worldCup = new WorldCup { WorldCupId = id, Name = "World Cup " + id, EventCategory = new WorldCupEventCategory(category) };
            var stage = new WorldCupStage { Number = 1, Name = "Heerenveen", WorldCupId = id, WorldCup = worldCup };
            db.With(worldCup).With(stage);
            if (id == 1)
                db.With(skaters.Select(x => new WorldCupIndividualStanding
                {
                    WorldCupId = 1, SkaterId = x.SkaterId, Skater = x.Skater, Rank = x.CNR - 10, TotalPoints = 60,
                    Points = [new WorldCupIndividualPoint { Points = 60, Stage = stage }]
                }).ToArray());
            else
                db.With(teams.Select(x => new WorldCupTeamStanding
                {
                    WorldCupId = 2, TeamName = x.Name, Country = country, Rank = x.CNR - 20, TotalPoints = 60,
                    Points = [new WorldCupTeamPoint { Points = 60, Stage = stage }]
                }).ToArray());
        }

        // A new temporary subdirectory on each call, used as both the event folder and the
        // application data folder.
        var folder = Directory.CreateTempSubdirectory("fenrator-templates").FullName;
        // Values are keyed by member name, so the generators see this event, this database, this
        // folder and a lap-time precision of 2.
        return Fake.Of<IFenraTorContext>(("SelectedEvent", skateEvent), ("GetDbContext", db), ("EventFolder", folder),
            ("AppDataFolder", folder), ("LapTimePrecision", 2));
    }

    private static IEnumerable<IDocumentGenerator> Generators(IFenraTorContext context)
    {
        // Men is the default category; competition and World Cup ids stay null unless given.
        PrintContext Print(int? competition = null, bool grouped = false, int? worldCup = null, Categories category = Categories.Men) =>
            new() { CompetitionId = competition, Category = category, GroupByCategory = grouped, WorldCupId = worldCup };
        var ids = Enumerable.Range(1, DistanceIds.Length).ToList();
        int Id(string distanceId) => Array.IndexOf(DistanceIds, distanceId) + 1;
        // A jury document for every competition, 1 to 17.
        foreach (var id in ids) yield return new JuryDocumentGenerator(context, Print(id));
        // The draw is printed for these five distances, and once more for ID_500 grouped by
        // category.
        foreach (var id in new[] { Distance.ID_500, Distance.MS_16LAPS, Distance.MS_ELIM, Distance.TP_8LAPS, Distance.TR_7LAPS }.Select(Id))
            yield return new DrawDocumentGenerator(context, Print(id));
        yield return new DrawDocumentGenerator(context, Print(Id(Distance.ID_500), true));
        // Each of these three distances gets both a result list and a lap-time list.
        foreach (var id in new[] { Distance.ID_500, Distance.MS_16LAPS, Distance.TP_8LAPS }.Select(Id))
        {
            yield return new ResultDocumentGenerator(context, Print(id));
            yield return new LapTimeDocumentGenerator(context, Print(id));
        }

        foreach (var grouped in new[] { false, true })
        {
            // The women's list: its rows would load flag pictures through WPF's pack resources, which don't run here.
            yield return new CompetitorDocumentGenerator(context, Print(grouped: grouped, category: Categories.Women));
            // 1, 2, 4 and 7 are the first competitions of the four championships, so a
            // classification is printed for every championship size.
            foreach (var firstStage in new[] { 1, 2, 4, 7 })
            {
                yield return new ClassificationDocumentGenerator(context, Print(firstStage, grouped));
                yield return new ClassificationDetailedDocumentGenerator(context, Print(firstStage, grouped));
            }
        }

        yield return new ScheduleDocumentGenerator(context, Print());
        yield return new WorldCupDocumentGenerator(context, Print(worldCup: 1));
        yield return new WorldCupDocumentGenerator(context, Print(worldCup: 2));
    }

    [Theory]
    [InlineData(2, "Allround 2")]
    [InlineData(11, "TEST CUP")]
    public void Classification_KeepsItsChampionshipFields_AndPrintsWithoutAChampionship(int competitionId, string expected)
    {
        // Competition 11 is in no championship: the default template is used.
        using var stream = new MemoryStream();
        // Category Men with no grouping. Competition 2 is the first stage of the two-stage
        // championship.
        new ClassificationDocumentGenerator(Context(), new PrintContext { CompetitionId = competitionId, Category = Categories.Men })
            .GenerateDocument().Save(stream, new DocxSaveOptions());

        using var docx = WordprocessingDocument.Open(stream, false);
        // The event name is searched in the body and headers together, so the test does not depend
        // on where the template puts it.
        var text = docx.MainDocumentPart!.Document.Body!.InnerText + string.Concat(docx.MainDocumentPart.HeaderParts.Select(x => x.Header.InnerText));
        Assert.Contains("TEST CUP", text);
        Assert.Contains(expected, text);
    }

    [Fact]
    public void EveryTemplate_MergedThroughItsGenerator_IsAValidWordDocument()
    {
        // Every embedded .docx in the printing assembly, with its namespace prefix removed, is a
        // template that must be covered.
        var templates = typeof(DrawDocumentGenerator).Assembly.GetManifestResourceNames()
            .Where(x => x.EndsWith(".docx")).Select(x => x.Replace("FenraTor.Printing.Templates.", "")).ToHashSet();
        var context = Context();
        var merged = new HashSet<string>();
        var errors = new List<string>();
        foreach (var generator in Generators(context))
        {
            // TemplateName is non-public, so reflection is used to record which template each
            // generator used.
            var template = (string)generator.GetType().GetProperty("TemplateName", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(generator)!;
            merged.Add(template);
            using var stream = new MemoryStream();
            generator.GenerateDocument().Save(stream, new DocxSaveOptions());
            using var docx = WordprocessingDocument.Open(stream, false);
            // A template that merges to a body without any text runs fails here.
            Assert.NotEmpty(docx.MainDocumentPart!.Document.Body!.Descendants<W.Text>());
            // Errors are collected with the template name and XPath instead of being asserted per
            // document, so one run lists every invalid template.
            errors.AddRange(new OpenXmlValidator().Validate(docx).Select(x => $"{template}: {x.Path?.XPath} {x.Description}"));
        }

        // The sorted sets are compared whole. A template that no generator reaches, or a generator
        // naming a template that is not embedded, fails the test.
        Assert.Equal(templates.Order(), merged.Order());
        Assert.Empty(errors);
    }
}
