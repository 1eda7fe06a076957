// The result list of one competition, patterned on DrawDocumentGenerator and
// LapTimeDocumentGenerator. Rows go to the "Results" region, the competition's conditions to "Conditions".
using System.Data.Entity;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Support;
using FenraTor.Printing.ViewModels.Abstract;
using GemBox.Document;
using GemBox.Document.MailMerging;

namespace FenraTor.Printing.ViewModels
{
    /// <summary>
    /// Builds the result list of the selected competition. GetQueryable loads the results and their
    /// competitors, OrderQueryable sorts them, and MergeDocument turns each result into a ResultRow
    /// and merges everything into the template picked by TemplateName.
    /// </summary>
    public class ResultDocumentGenerator : BaseDocumentGenerator<Result>
    {
        /// <summary>
        /// The constructor's context is disposed when the constructor ends, so every navigation
        /// read from this entity later (Event.Track, Referee, Starter, Conditions) is included
        /// eagerly at load time.
        /// </summary>
        public Competition SelectedCompetition;

        protected Event SkateEvent;

        /// <summary>
        /// Both lookups use Single, so a missing competition or event throws during construction
        /// instead of yielding an empty list.
        /// </summary>
        public ResultDocumentGenerator(IAppContext appContext, PrintContext printContext)
            : base(appContext, printContext)
        {
            using var context = AppContext.GetDbContext();
            SelectedCompetition = context.Set<Competition>().Include(x => x.Event.Track).Include(x => x.Referee)
                .Include(x => x.Starter).Include(x => x.Conditions)
                .Single(x => x.CompetitionId == SelectedCompetitionId);
            // The event is loaded on its own because its IsNational flag later chooses between
            // region and country, both in the header label and in each row.
            SkateEvent = context.Set<Event>().Include(x => x.Track).Single(x => x.EventId == AppContext.SelectedEvent.EventId);
        }

        /// <summary>
        /// The distance type drives the file name, the template choice and which row fields are
        /// filled.
        /// </summary>
        private DistanceType Type => SelectedCompetition.Distance.DistanceType;

        public override string FileName
        {
            get
            {
                // For an individual distance with TotalDistance 500, schedule number 3, no
                // division and no heat, the name starts "3_Result_" plus the category plus "_500",
                // followed by the revision string. Any other type appends its enum name instead.
                var distance = Type == DistanceType.IndividualDistance ? "_" + SelectedCompetition.Distance.TotalDistance : Type.ToString();
                var division = SelectedCompetition.Division != null ? "_" + SelectedCompetition.DivisionDbValue : "";
                var heat = SelectedCompetition.DistanceNumber != null ? "_" + SelectedCompetition.DistanceNumber : "";
                return $"{SelectedCompetition.ScheduleNumber}_Result_{SelectedCompetition.Category}{distance}{division}{heat}{GetRevisionFileNameString(SelectedPrintVersion)}";
            }
        }

        /// <summary>
        /// Mass start and the three team types each have their own template. Every other distance
        /// type falls back to the individual layout.
        /// </summary>
        protected override string TemplateName => Type switch
        {
            DistanceType.MassStart => "competition_massstart_result.docx",
            DistanceType.TeamPursuit or DistanceType.TeamSprint or DistanceType.TeamRelay => "competition_team_result.docx",
            _ => "competition_individual_result.docx"
        };

        public override string OutputPath => PrintService.ResultPath;

        /// <summary>
        /// The footnotes and points are included because GetResultRow reads them for each result.
        /// </summary>
        protected override IQueryable<Result> GetQueryable(IDbContext context)
        {
            var results = context.Set<Result>().Include(x => x.Footnotes).Include(x => x.Points)
                .Where(x => x.CompetitionId == SelectedCompetitionId);
            // competitorIds stays an IQueryable, so the Contains calls below become SQL subqueries
            // rather than an in-memory id list.
            var competitorIds = results.Select(x => x.CompetitorId);
            // Competitors with their skaters (and team members) are loaded into the context, so the rows
            // find them tracked, as in the draw.
            context.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x => competitorIds.Contains(x.CompetitorId)).Load();
            // The Select inside Include is the EF6 path syntax: it loads the members collection,
            // then each member's competitor and its skater.
            context.Set<TeamCompetitor>().Include(x => x.Members.Select(m => m.Competitor.Skater))
                .Where(x => competitorIds.Contains(x.CompetitorId)).Load();
            // The query is returned unexecuted; the filter and order steps still compose onto it.
            return results;
        }

        /// <summary>
        /// No filter is applied, so every result of the competition appears in the list.
        /// </summary>
        protected override IQueryable<Result> FilterQueryable(IDbContext context, IQueryable<Result> queryable) => queryable;

        /// <summary>Ranked results by rank, then unranked ones by status, then by start number.</summary>
        protected override IOrderedQueryable<Result> OrderQueryable(IDbContext context, IQueryable<Result> queryable) =>
            queryable.OrderBy(x => x.Rank == null).ThenBy(x => x.Rank).ThenBy(x => x.Status).ThenBy(x => x.StartNumber);

        /// <summary>
        /// The rows are built before the header dictionary, because the points column header
        /// depends on whether any row carries points.
        /// </summary>
        protected override void MergeDocument(DocumentModel document, IDbContext context, IOrderedQueryable<Result> queryable)
        {
            // ToList runs the ordered query once, so the rows keep the rank, status and
            // start-number order.
            var rows = queryable.ToList().Select(GetResultRow).ToList();
            // Each key is a merge field name in the template. _points becomes an empty string when
            // no row has points, which leaves that column header blank.
            var header = new Dictionary<string, string>
            {
                { "_rank", ResourceManager.GetString("Print_Result_Rnk") },
                { "_nr", ResourceManager.GetString("Print_Result_Nr") },
                { "_name", ResourceManager.GetString("Print_Result_Name") },
                { "_country", SkateEvent.IsNational ? ResourceManager.GetString("Print_Draw_Region") : ResourceManager.GetString("Print_Result_Country") },
                { "_pair", ResourceManager.GetString("Print_Result_Pair") },
                { "_lane", ResourceManager.GetString("Print_Result_Lane") },
                { "_time", ResourceManager.GetString("Print_Result_Time") },
                { "_behind", ResourceManager.GetString("Print_Result_Behind") },
                { "_points", rows.Any(x => x.Points != "") ? ResourceManager.GetString("Print_Result_Points") : "" },
                { "_sprintPoints", ResourceManager.GetString("Print_Result_SprintPoints") },
                { "_laps", ResourceManager.GetString("Print_Result_Laps") },
                { "_conditions", ResourceManager.GetString("PrintResultsConditions_Title") },
                { "_conditionTime", ResourceManager.GetString("PrintCondtitionsTimeColumn_Header") },
                { "_conditionType", ResourceManager.GetString("PrintCondtitionsTypeColumn_Header") },
                { "_airTemperature", ResourceManager.GetString("PrintCondtitionsAirTemperatureColumn_Header") },
                { "_iceTemperature", ResourceManager.GetString("PrintCondtitionsIceTemperatureColumn_Header") },
                { "_humidity", ResourceManager.GetString("PrintCondtitionsHumidityColumn_Header") }
            };
            // Condition readings are listed chronologically. "HH:mm" gives a 24-hour time, and an
            // air temperature of 21.46 prints as "21.5". A missing reading stays null, so its cell
            // is left empty.
            var conditions = SelectedCompetition.Conditions.OrderBy(x => x.TimeStamp).Select(x => new ConditionRow
            {
                Time = x.TimeStamp.ToString("HH:mm"),
                Type = x.OccasionDisplayValue,
                AirTemperature = x.AirTemperature?.ToString("0.0"),
                IceTemperature = x.IceTemperature?.ToString("0.0"),
                Humidity = x.Humidity?.ToString("0")
            }).ToList();

            // The event and competition fields are merged first as single-record merges, then the
            // localized header labels.
            document.MailMerge.Execute(BuildSkateEvent(SkateEvent));
            document.MailMerge.Execute(BuildCompetition(SelectedCompetition, "Result", SelectedPrintVersion));
            document.MailMerge.Execute(header);
            // Each ResultRow fills one repetition of the "Results" region, and each ConditionRow
            // one of "Conditions".
            document.MailMerge.Execute(rows, "Results");
            document.MailMerge.Execute(conditions, "Conditions");
            // Officials joins the referee and the starter with " / ", each as its label, the first
            // name, the upper-cased last name and the country code. An official who is not set is
            // left out, and if neither is set the field is an empty string.
            document.MailMerge.Execute(new
            {
                Officials = string.Join(" / ", new[] { ("Print_Referee", SelectedCompetition.Referee), ("Print_Starter", SelectedCompetition.Starter) }
                    .Where(x => x.Item2 != null)
                    .Select(x => $"{ResourceManager.GetString(x.Item1)}: {x.Item2.FirstName} {x.Item2.LastName?.ToUpper()} ({x.Item2.Country?.Code})"))
            });
            document.MailMerge.ClearOptions = MailMergeClearOptions.RemoveEmptyParagraphs | MailMergeClearOptions.RemoveEmptyRanges |
                                              MailMergeClearOptions.RemoveUnusedFields;
        }

        /// <summary>
        /// Builds one printable row of strings. The shared fields come first, then the lane or
        /// sprint points by result type, then the name fields by competitor type.
        /// </summary>
        private ResultRow GetResultRow(Result result)
        {
            // Only a finished result shows a plain time, a time behind and points. Any other
            // status shows its short code after whatever time exists; with no time, Trim leaves
            // just the code.
            var finished = result.Status == ResultStatus.Finished;
            // Footnote codes of the result, then the manual timing and fall notes.
            var notes = result.Footnotes.Select(x => x.Code)
                .Concat(result.IsManualTime ? [ResourceManager.GetString("Footnote_ManualTiming")] : [])
                .Concat(result.Fall ? [ResourceManager.GetString("Footnote_SkaterFall")] : []);
            // Behind is shown only when it is above zero, so a leader with zero behind gets an
            // empty cell. Points take only the first points entry, with three decimals. Notes drop
            // empty entries, so a missing resource string adds no stray comma.
            var row = new ResultRow
            {
                Rank = result.Rank?.ToString() ?? "",
                Nr = result.Competitor.CNR.ToString(),
                Pair = result.StartNumber.ToString(),
                Time = finished ? result.Time?.ToDisplayTime(2) ?? "" : $"{result.Time?.ToDisplayTime(2)} {result.StatusShortCode}".Trim(),
                Behind = finished && result.TimeBehind > 0 ? result.TimeBehind.Value.ToDisplayTimeBehind(2) : "",
                Points = result.Points.FirstOrDefault() is { } point && finished ? point.Points.ToDisplayPoints(3) : "",
                Laps = result.Laps.Count.ToString(),
                Notes = string.Join(", ", notes.Where(x => !string.IsNullOrEmpty(x)))
            };
            // A mass-start row gets sprint points and no lane. A team row shows its start location
            // as the lane.
            switch (result)
            {
                case IndividualResult individual:
                    row.Lane = ResourceManager.GetString(individual.StartLane == Lanes.Inner ? "Print_In" : "Print_Out");
                    break;
                case MassStartResult massStart:
                    row.SprintPoints = massStart.SprintPoints?.ToString() ?? "";
                    break;
                case TeamResult team:
                    row.Lane = team.StartLocationDisplay;
                    break;
            }

            // A team row lists its members ordered by their Number, joined by ", ". A member
            // without a loaded skater contributes a blank name.
            if (result.Competitor is TeamCompetitor teamCompetitor)
            {
                row.Name = teamCompetitor.Name;
                row.Country = teamCompetitor.Country?.Code;
                row.Members = string.Join(", ", teamCompetitor.Members.OrderBy(x => x.Number)
                    .Select(x => $"{x.Competitor?.Skater?.FirstName} {x.Competitor?.Skater?.LastName}"));
            }
            else if (result.Competitor is IndividualCompetitor { Skater: { } skater })
            {
                row.FirstName = skater.FirstName;
                row.LastName = skater.LastName;
                row.Name = $"{skater.FirstName} {skater.LastName?.ToUpper()}";
                // The country column holds the region code on national events, matching the
                // _country header label chosen in MergeDocument.
                row.Country = SkateEvent.IsNational ? skater.Region?.Code : skater.Country?.Code;
                row.Club = skater.Club;
                row.Category = skater.AgeCategoryCode;
            }

            return row;
        }

        /// <summary>
        /// The mail merge fills template fields by these property names, so renaming a property
        /// disconnects its field. Properties a result type does not set stay null.
        /// </summary>
        internal class ResultRow
        {
            public string Rank { get; set; }
            public string Nr { get; set; }
            public string Pair { get; set; }
            public string Lane { get; set; }
            public string Name { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Country { get; set; }
            public string Club { get; set; }
            public string Category { get; set; }
            public string Members { get; set; }
            public string Time { get; set; }
            public string Behind { get; set; }
            public string Points { get; set; }
            public string SprintPoints { get; set; }
            public string Laps { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// One condition reading, already formatted as text for the "Conditions" region.
        /// </summary>
        internal class ConditionRow
        {
            public string Time { get; set; }
            public string Type { get; set; }
            public string AirTemperature { get; set; }
            public string IceTemperature { get; set; }
            public string Humidity { get; set; }
        }
    }
}
