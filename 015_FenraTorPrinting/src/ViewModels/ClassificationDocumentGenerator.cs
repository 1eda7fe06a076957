/*
 * Builds a championship standings Word document by mail merge. The constructor loads the selected
 * event and the championship that has a stage for the print context's competition. GetQueryable
 * and OrderQueryable shape the standings query for that championship. MergeDocument fills event
 * data, championship name, standing rows and column headers into a template chosen by stage count
 * and GroupByCategory. In grouped mode, rank and points behind are recomputed within each age
 * category before rows are built. Each standing becomes a flat row of strings with up to four
 * per-stage slots, matching up to four distance headers.
 */
using System.Data.Entity;
using FenraTor.DAL;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Support;
using FenraTor.Printing.ViewModels.Abstract;


using GemBox.Document;
using GemBox.Document.MailMerging;

using ResultStatus = FenraTor.DAL.Abstract.ResultStatus;

namespace FenraTor.Printing.ViewModels
{
    public class ClassificationDocumentGenerator : BaseDocumentGenerator<Standing>
    {
        /// <summary>
        /// Null when no championship has a stage for the print context's competition; the template
        /// then falls to the default and the standings query filters on a null id.
        /// </summary>
        protected readonly Championship Championship;
        /// <summary>
        /// Null when the selected event is not found; MergeDocument then writes nothing.
        /// </summary>
        private readonly Event _skatingEvent;

        public override string FileName => "Standing_" + SelectedCategory.GetDbValue();

        /// <summary>
        /// A null championship gives a null count and takes the default branch. For example, three
        /// stages with GroupByCategory gives "championship_3_stages_by_age_category.docx", while
        /// five stages gives "championship_default_by_age_category.docx".
        /// </summary>
        protected override string TemplateName => Championship?.Stages.Count switch
        {
            2 or 3 or 4 => GroupByCategory ? $"championship_{Championship?.Stages.Count}_stages_by_age_category.docx" : $"championship_{Championship?.Stages.Count}_stages.docx",
            _ => GroupByCategory ? $"championship_default_by_age_category.docx" : $"championship_default.docx"
        };

        public override string OutputPath => PrintService.ResultPath;

        private string DocumentType => "Standing";

        public ClassificationDocumentGenerator(IAppContext appContext, PrintContext printContext) : base(appContext, printContext)
        {
            // The context is disposed when the constructor returns, so the navigation data used
            // later (stages with their competitions) is loaded eagerly here.
            using var context = appContext.GetDbContext();
            _skatingEvent = context.Set<Event>()
                .Include(x => x.Track)
                .Where(x => x.EventId == AppContext.SelectedEvent.EventId).SingleOrDefault();

            // A null print context yields a null competition id, which then matches no stage.
            var competitionId = printContext?.CompetitionId;

            Championship = context.Set<Championship>()
                .Include(x => x.Stages.Select(y => y.Competition))
                .Where(x => x.Stages.Any(y => y.CompetitionId == competitionId))
                .FirstOrDefault();
        }

        protected override IQueryable<Standing> GetQueryable(FenraTor.DAL.Abstract.IDbContext context)
        {
            var championshipId = Championship?.ChampionshipId;
            // The includes bring in the skater and the per-stage results that GetStandingRow reads
            // for every row.
            return context.Set<Standing>()
                .Include(x => x.Competitor.Skater)
                .Include(x => x.Points.Select(y => y.Result))
                .Where(x => x.ChampionshipId == championshipId);
        }

        protected override IQueryable<Standing> FilterQueryable(FenraTor.DAL.Abstract.IDbContext context, IQueryable<Standing> queryable)
        {
            // No extra filtering: every standing of the championship is printed.
            return queryable;
        }

        protected override IOrderedQueryable<Standing> OrderQueryable(FenraTor.DAL.Abstract.IDbContext context, IQueryable<Standing> queryable)
        {
            // Ordering by "Rank == null" puts ranked entries first, because false sorts before
            // true. For example, ranks 2, null and 1 come out as 1, 2, null. Ties then fall to
            // status, then to higher total points.
            return queryable
                .OrderBy(x => x.Rank == null)
                .ThenBy(x => x.Rank)
                .ThenBy(x => x.Status)
                .ThenByDescending(x => x.TotalPoints);
        }

        protected override void MergeDocument(DocumentModel document, FenraTor.DAL.Abstract.IDbContext context, IOrderedQueryable<Standing> queryable)
        {
            // Without an event there is no data for the header fields or the country/region
            // choice.
            if (_skatingEvent is null) return;

            dynamic tableData = GetTableHeader(_skatingEvent);

            // Event fields and the championship name and rule are merged first, then the row
            // ranges, and the header placeholders last.
            document.MailMerge.Execute(BuildSkateEvent(_skatingEvent));
            document.MailMerge.Execute(new { Name = Championship?.Name, Relation = Championship?.RuleName });

            // The query is materialised once here; grouped mode then works on the in-memory
            // standings.
            if (GroupByCategory) WriteGroupedStanding(queryable.ToList(), document);
            else WriteStanding(queryable.ToList(), document);

            document.MailMerge.Execute(tableData, null);
            // These options strip paragraphs, ranges, table rows and fields that received no data,
            // for example the distance columns of absent stages.
            document.MailMerge.ClearOptions = MailMergeClearOptions.RemoveEmptyParagraphs
                                            | MailMergeClearOptions.RemoveEmptyRanges
                                            | MailMergeClearOptions.RemoveEmptyTableRows
                                            | MailMergeClearOptions.RemoveUnusedFields;
        }

        private void WriteStanding(List<Standing> standings, DocumentModel document)
        {
            // Fills the "Standings" range with one row per standing, in query order.
            var standingRows = standings.Select(GetStandingRow).ToList();
            document.MailMerge.Execute(standingRows, "Standings");
        }

        private void WriteGroupedStanding(List<Standing> standings, DocumentModel document)
        {
            var groupedRows = new List<GroupedStandingRow>();

            // Standings whose skater has a null or empty category code share one group, labelled
            // "No Category".
            foreach (var categoryGroup in standings.GroupBy(x => x.Competitor.Skater.AgeCategoryCode))
            {
                // Sorting works on a copy, so the group keeps its query order. The Standing
                // objects are shared, though, so the new Rank and PointsBehind values show up in
                // the rows built below.
                CalculateRanking([.. categoryGroup]);

                groupedRows.Add(new GroupedStandingRow
                {
                    AgeCategoryCode = string.IsNullOrEmpty(categoryGroup.Key) ? "No Category" : categoryGroup.Key,
                    AgeCategoryName = categoryGroup.FirstOrDefault()?.Competitor.Skater.AgeCategory?.Name,
                    Standings = categoryGroup.Select(GetStandingRow).ToList()
                });
            }

            document.MailMerge.Execute(groupedRows, "Categories");
        }

        /// <summary>
        /// Assigns competition-style ranks within one category: equal entries share a rank and the
        /// next distinct entry takes its 1-based position. It also sets each entry's points
        /// relative to the first sorted entry.
        /// </summary>
        private void CalculateRanking(List<Standing> standings)
        {
            var rank = 1;

            // Sort uses Standing's own CompareTo, and the same comparison decides ties below.
            standings.Sort();

            for (int i = 0; i < standings.Count; i++)
            {
                var s = standings[i];

                // Entries with null or non-positive points are skipped and keep the Rank and
                // PointsBehind they were loaded with.
                if (s.TotalPoints.HasValue)
                {
                    if (s.TotalPoints.Value > 0)
                    {
                        // For example, sorted entries A, B and C, where B compares equal to A, get
                        // ranks 1, 1 and 3. The first entry always keeps the starting rank of 1.
                        if (i > 0 && standings[i - 1].CompareTo(s) != 0) // rank should increment only if points are different than the one before
                        {
                            s.Rank = i + 1;
                            rank = i + 1;
                        }
                        else
                        {
                            s.Rank = rank;
                        }

                        // For example, if the first entry has 100 points, an entry with 104.5 gets
                        // 4.5, and one with 98 gets 0 because negative differences are clamped.
                        var pointsBehind = s.TotalPoints.Value - (standings[0].TotalPoints ?? 0);
                        s.PointsBehind = pointsBehind > 0 ? pointsBehind : 0;
                    }
                }
            }
        }

        /// <summary>
        /// Converts one standing into merge strings. A null rank becomes empty, and a zero
        /// PointsBehind prints blank, otherwise with two decimals. Country shows the skater's
        /// region code for national events and the country code otherwise.
        /// </summary>
        private StandingRow GetStandingRow(Standing standing)
        {
            var standingRow = new StandingRow
            {
                Rank = standing.Rank?.ToString() ?? "",
                Cnr = standing.Competitor.CNR.ToString(),
                FirstName = standing.Competitor.Skater.FirstName,
                LastName = standing.Competitor.Skater.LastName,
                Club = standing.Competitor.Skater.Club,
                City = standing.Competitor.Skater.City,
                AgeCategoryCode = standing.Competitor.Skater.AgeCategory?.Code,
                AgeCategoryName = standing.Competitor.Skater.AgeCategory?.Name,
                Country = _skatingEvent.IsNational ? standing.Competitor.Skater.Region.Code : standing.Competitor.Skater.Country.Code,
                TotalPoints = standing.TotalPoints?.ToString("0.000"),
                PointsBehind = standing.PointsBehind == 0 ? "" : standing.PointsBehind.ToString("0.00"),
            };

            // Slots are filled by position in this competitor's points sorted by stage number. A
            // slot therefore matches a stage number only when the competitor has a point for every
            // earlier stage.
            var points = standing.Points.OrderBy(x => x.Stage.Number).ToList();
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];

                // Points beyond the fourth have no case and are not printed.
                switch (i)
                {
                    case 0:
                        // A finished result fills lane, rank, points and time, shown as "time
                        // (rank)". Any other status fills only the time slot, with its short
                        // status code in place of the time.
                        if (point.Result.Status.Equals(ResultStatus.Finished))
                        {
                            standingRow.S1Lane = GetLane(point.Result as IndividualResult);
                            standingRow.S1Rank = $"{point.Result.Rank}";
                            standingRow.S1Point = point.Points.ToDisplayPoints(3);
                            standingRow.S1Time = $"{point.Result.Time?.ToDisplayTime(2)} ({point.Result.Rank})";
                        }
                        else
                        {
                            standingRow.S1Time = $"{point.Result.StatusShortCode} ({point.Result.Rank})";
                        }
                        break;
                    case 1:
                        if (point.Result.Status.Equals(ResultStatus.Finished))
                        {
                            standingRow.S2Lane = GetLane(point.Result as IndividualResult);
                            standingRow.S2Rank = $"{point.Result.Rank}";
                            standingRow.S2Point = point.Points.ToDisplayPoints(3);
                            standingRow.S2Time = $"{point.Result.Time?.ToDisplayTime(2)} ({point.Result.Rank})";
                        }
                        else
                        {
                            standingRow.S2Time = $"{point.Result.StatusShortCode} ({point.Result.Rank})";
                        }
                        break;
                    case 2:
                        if (point.Result.Status.Equals(ResultStatus.Finished))
                        {
                            standingRow.S3Lane = GetLane(point.Result as IndividualResult);
                            standingRow.S3Rank = $"{point.Result.Rank}";
                            standingRow.S3Point = point.Points.ToDisplayPoints(3);
                            standingRow.S3Time = $"{point.Result.Time?.ToDisplayTime(2)} ({point.Result.Rank})";
                        }
                        else
                        {
                            standingRow.S3Time = $"{point.Result.StatusShortCode} ({point.Result.Rank})";
                        }
                        break;
                    case 3:
                        if (point.Result.Status.Equals(ResultStatus.Finished))
                        {
                            standingRow.S4Lane = GetLane(point.Result as IndividualResult);
                            standingRow.S4Rank = $"{point.Result.Rank}";
                            standingRow.S4Point = point.Points.ToDisplayPoints(3);
                            standingRow.S4Time = $"{point.Result.Time?.ToDisplayTime(2)} ({point.Result.Rank})";
                        }
                        else
                        {
                            standingRow.S4Time = $"{point.Result.StatusShortCode} ({point.Result.Rank})";
                        }
                        break;
                }
            }

            return standingRow;
        }

        /// <summary>
        /// Results that are not IndividualResult, or that have no start lane, give an empty string.
        /// The inner lane gives "I" and any other lane gives "O".
        /// </summary>
        private string GetLane(IndividualResult result)
        {
            var lane = result?.StartLane;
            if (lane is null) return string.Empty;

            return lane != Lanes.Inner ? "O" : "I";
        }

        private dynamic GetTableHeader(Event skatingEvent)
        {
            // Stages are ordered by number so the headers line up with the S1–S4 slots, which are
            // filled in the same order.
            var stages = Championship?.Stages.OrderBy(x => x.Number).ToList() ?? [];

            var distances = new List<string>();
            for (int i = 0; i < stages.Count(); i++)
            {
                var stage = stages[i];
                // A missing distance prints as "0M"; a 500 total distance prints as "500M".
                distances.Add($"{stage.Competition.Distance.TotalDistance ?? 0}M");
            }

            // Header labels come from localised resources. Place7 to Place10 carry up to four
            // distance labels and stay blank for stages that do not exist.
            return new
            {
                Place1 = ResourceManager.GetString("Print_Result_Rnk"), //Rank
                Place2 = ResourceManager.GetString("Print_Competitors_Nr"), //CNR
                Place3 = ResourceManager.GetString("Print_Competitors_Name"),
                Place4 = skatingEvent.IsNational ? ResourceManager.GetString("Print_Competitors_Region") : ResourceManager.GetString("Print_Competitors_Country"),
                Place5 = ResourceManager.GetString("Print_Result_Points"),
                Place6 = ResourceManager.GetString("Print_Result_Behind"),
                Place7 = distances.Count > 0 ? distances[0] : "",
                Place8 = distances.Count > 1 ? distances[1] : "",
                Place9 = distances.Count > 2 ? distances[2] : "",
                Place10 = distances.Count > 3 ? distances[3] : ""
            };
        }

        /// <summary>
        /// Holds one standing as strings whose property names match the template's merge fields.
        /// The S1–S4 prefixes are the per-stage slots.
        /// </summary>
        internal class StandingRow
        {
            public string? Rank { get; set; }
            public string? Cnr { get; set; }
            public string? FirstName { get; set; }
            public string? LastName { get; set; }
            public string? Country { get; set; }
            public string? Club { get; set; }
            public string? City { get; set; }
            public string? TotalPoints { get; set; }
            public string? PointsBehind { get; set; }
            public string? AgeCategoryCode { get; set; }
            public string? AgeCategoryName { get; set; }
            public string? S1Time { get; set; }
            public string? S2Time { get; set; }
            public string? S3Time { get; set; }
            public string? S4Time { get; set; }
            public string? S1Lane { get; set; }
            public string? S2Lane { get; set; }
            public string? S3Lane { get; set; }
            public string? S4Lane { get; set; }
            public string? S1Point { get; set; }
            public string? S2Point { get; set; }
            public string? S3Point { get; set; }
            public string? S4Point { get; set; }
            public string? S1Rank { get; set; }
            public string? S2Rank { get; set; }
            public string? S3Rank { get; set; }
            public string? S4Rank { get; set; }
        }

        /// <summary>
        /// Holds one age category with its own standing rows, merged as a nested range under
        /// "Categories".
        /// </summary>
        internal class GroupedStandingRow
        {
            public string? AgeCategoryName { get; set; }
            public string? AgeCategoryCode { get; set; }
            public IList<StandingRow>? Standings { get; set; }
        }
    }
}
