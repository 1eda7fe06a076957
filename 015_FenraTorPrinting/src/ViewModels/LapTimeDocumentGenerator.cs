/*
 * Builds a lap-time print document for one competition by mail-merging result data into a Word
 * template with GemBox. The constructor loads the competition once, and the file name, template,
 * query, ordering and merge all branch on its distance type: individual, mass start, or the three
 * team types. The query override pulls results with their laps and preloads the competitors, and
 * the order override sorts them by start number. MergeDocument then fills the event, competition
 * and lane captions, the "Starters" region and, for individual and team rows, the nested lap
 * regions.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using GemBox.Document.MailMerging;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Properties;
using FenraTor.Printing.Support;
using FenraTor.Printing.ViewModels.Abstract;

namespace FenraTor.Printing.ViewModels;

public sealed partial class LapTimeDocumentGenerator : BaseDocumentGenerator<Result>
{

    /// <summary>
    /// Kept alongside the base class's AppContext, and used here only to open the database context
    /// in the constructor.
    /// </summary>
    private readonly IAppContext _appContext;
    /// <summary>
    /// Loaded once in the constructor and read by every later member. Find returns null when no
    /// competition has the PrintContext's id.
    /// </summary>
    public Competition SelectedCompetition;

    public LapTimeDocumentGenerator(IAppContext appContext, PrintContext printContext)
        : base(appContext, printContext)
    {
        _appContext = appContext;
        // The context is disposed right after the lookup, so SelectedCompetition is a detached
        // entity. Later members read its Distance and other properties from that loaded object.
        using (var context = appContext.GetDbContext())
        {
            SelectedCompetition = context.Set<Competition>().Find(printContext.CompetitionId);
        }
    }
    
    /// <summary>
    /// Passed to BuildCompetition as the document type when merging competition data.
    /// </summary>
    private string DocumentType => "LapTimes";

    /// <summary>
    /// Composed as schedule number, "_LapTimes_", category, distance part, division, distance
    /// number, then the revision suffix. For example, ScheduleNumber 12, Category "A", an
    /// individual 500 with no division and DistanceNumber 2 gives "12_LapTimes_A_500_2" plus the
    /// suffix. Only the individual case prefixes an underscore, so a mass start yields
    /// "12_LapTimes_AMassStart".
    /// </summary>
    public override string FileName
    {
        get
        {
            var distanceString = "";
            switch (SelectedCompetition.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                    distanceString = "_" + SelectedCompetition.Distance.TotalDistance.ToString();
                    break;
                case DistanceType.MassStart:
                    distanceString = "MassStart";
                    break;
                case DistanceType.TeamPursuit:
                    distanceString = "TeamPursuit";
                    break;
                case DistanceType.TeamSprint:
                    distanceString = "TeamSprint";
                    break;
                case DistanceType.TeamRelay:
                    distanceString = "Relay";
                    break;
                default:
                    break;
            }

            var distanceNumber = "";
            if (SelectedCompetition.DistanceNumber.HasValue)
            {
                distanceNumber = "_" + SelectedCompetition.DistanceNumber;
            }

            var divisionNumber = "";
            if (SelectedCompetition.Division.HasValue)
            {
                // The presence test uses Division, but the text written is DivisionDbValue. The
                // division part is placed before the distance number even though it is computed
                // after it.
                divisionNumber = "_" + SelectedCompetition.DivisionDbValue;
            }

            var revisionSuffix = GetRevisionFileNameString(SelectedPrintVersion);
            return
                $"{SelectedCompetition.ScheduleNumber}_LapTimes_{SelectedCompetition.Category}{distanceString}{divisionNumber}{distanceNumber}{revisionSuffix}";
        }
    }

    protected override string TemplateName
    {
        get
        {
            // A null competition or any type not matched falls through to the individual template.
            return SelectedCompetition?.Distance.DistanceType switch
            {
                DistanceType.MassStart => "competition_massstart_laptimes.docx",
                DistanceType.TeamPursuit or DistanceType.TeamSprint or DistanceType.TeamRelay =>
                    "competition_team_laptimes.docx",
                _ => "competition_individual_laptimes.docx"
            };
        }
    }

    public override string OutputPath => PrintService.ResultPath;

    /// <summary>
    /// One "Starters" row per pair or quartet, holding the inner and outer lane entrant and that
    /// start's lap rows for the nested lap regions.
    /// </summary>
    internal class ResultRow
    {
        public int Pair { get; set; }
        public int QuartetNumber { get; set; }
        public string InnerNr { get; set; }
        public string InnerCountry { get; set; }
        public string OuterNr { get; set; }
        public string OuterCountry { get; set; }
        /// <summary>
        /// A field, not a property, initialized empty so a start with no laps still has a list to
        /// merge.
        /// </summary>
        public List<LapResultRow> LapResultRows = new();
    }

    internal class IndividualResultRow : ResultRow
    {
        public string InnerFirstName { get; set; }
        public string InnerLastName { get; set; }
        public string OuterFirstName { get; set; }
        public string OuterLastName { get; set; }
        public string InnerClub { get; set; }
        public string OuterClub { get; set; }
    }

    internal class TeamResultRow : ResultRow
    {
        public string InnerTeamName { get; set; }
        public string OuterTeamName { get; set; }
    }

    /// <summary>
    /// All values are preformatted strings. One row carries both lanes' interval, lap time and rank
    /// for a single lap, so the same list serves both lap regions.
    /// </summary>
    internal class LapResultRow
    {
        public string LapNumber { get; set; }
        public string LapDistance { get; set; }
        public string InnerIntervalTime { get; set; }
        public string InnerLapTime { get; set; }
        public string InnerLapRank { get; set; }
        public string OuterIntervalTime { get; set; }
        public string OuterLapTime { get; set; }
        public string OuterLapRank { get; set; }
    }

    /// <summary>
    /// Each branch filters results to the competition with their Laps included. It then Loads the
    /// related competitors (with Skater) into the same context so Entity Framework can link them to
    /// the results when they are read. The id subqueries stay unexecuted and are composed into the
    /// Load queries.
    /// </summary>
    protected override IQueryable<Result> GetQueryable(IDbContext context)
    {
        switch (SelectedCompetition?.Distance.DistanceType)
        {
            case DistanceType.IndividualDistance:
                var individualResultQueryable = context.Set<IndividualResult>().Include(x=>x.Laps).Where(x => x.CompetitionId == SelectedCompetition.CompetitionId);
                var competitorIds = individualResultQueryable.Select(x => x.CompetitorId);
                context.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x=> competitorIds.Contains(x.CompetitorId)).Load();
                return individualResultQueryable;
            case DistanceType.MassStart:
                var massStartResultQueryable = context.Set<MassStartResult>().Include(x=>x.Laps).Where(x => x.CompetitionId == SelectedCompetition.CompetitionId);
                var massStartCompetitorIds = massStartResultQueryable.Select(x => x.CompetitorId);
                context.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x=> massStartCompetitorIds.Contains(x.CompetitorId)).Load();
                return massStartResultQueryable;
            case DistanceType.TeamPursuit or DistanceType.TeamSprint or DistanceType.TeamRelay:
                var teamResultQueryable = context.Set<TeamResult>().Include(x=>x.Laps).Where(x => x.CompetitionId == SelectedCompetitionId);
                var teamIds = teamResultQueryable.Select(x => x.CompetitorId);
                // Teams are loaded first with Members, so the member ids in the next query can be
                // resolved. Those member skaters are then loaded too.
                context.Set<TeamCompetitor>().Include(x => x.Members).Where(x=> teamIds.Contains(x.CompetitorId)).Load();
                var teamCompetitorIds = teamResultQueryable.Select(x=> x.Competitor as TeamCompetitor).SelectMany(x=> x.Members.Select(y=> y.CompetitorId));
                context.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x=> teamCompetitorIds.Contains(x.CompetitorId)).Load();
                return teamResultQueryable;
            default:
                // Used for a null competition or an unknown distance type. It gives an empty
                // in-memory queryable rather than a database query.
                return new List<Result>().AsQueryable();
        }
    }

    /// <summary>
    /// No filtering: every result of the competition is printed.
    /// </summary>
    protected override IQueryable<Result> FilterQueryable(IDbContext context, IQueryable<Result> queryable)
    {
        return queryable;
    }

    /// <summary>
    /// Results are sorted by start number, then armband or cap number, so both entrants of a start
    /// stay together in a stable order. The Cast must match the entity type chosen in GetQueryable.
    /// </summary>
    protected override IOrderedQueryable<Result> OrderQueryable(IDbContext context, IQueryable<Result> queryable)
    {
        switch (SelectedCompetition?.Distance.DistanceType)
        {
            case DistanceType.IndividualDistance:
                return queryable.Cast<IndividualResult>().OrderBy(x => x.StartNumber).ThenBy(x => x.ArmbandDbValue);
            case DistanceType.MassStart:
                return queryable.Cast<MassStartResult>().OrderBy(x => x.StartNumber).ThenBy(x => x.CapNumber);
            case DistanceType.TeamPursuit or DistanceType.TeamSprint or DistanceType.TeamRelay:
                return queryable.Cast<TeamResult>().OrderBy(x => x.StartNumber).ThenBy(x => x.ArmbandDbValue);
        }

        // Reached when the competition is null or its distance type matches none of the cases.
        return queryable.OrderBy(x => x.StartNumber);
    }

    protected override void MergeDocument(GemBox.Document.DocumentModel document, IDbContext context,
        IOrderedQueryable<Result> queryable)
    {
        // The event and competition are re-read through the merge context rather than taken from
        // SelectedCompetition.
        var eventData = context.Set<Event>().Find(AppContext.SelectedEvent.EventId);
        var competitionData = context.Set<Competition>().Find(SelectedCompetitionId);
        var drawPair = new
        {
            DrawPair = ResourceManager.GetString("Print_Draw_Pair"),
            InnerLane = ResourceManager.GetString("Print_Innerlane"),
            OuterLane = ResourceManager.GetString("Print_Outerlane")
        };
        // Holds a list whose element type depends on the distance. The checks after the "Starters"
        // merge use that element type to decide which lap regions are filled.
        object resultRowObject = null;
        switch (SelectedCompetition.Distance.DistanceType)
        {
            case DistanceType.IndividualDistance:
                resultRowObject = GetIndividualResults(queryable, competitionData);
                break;
            case DistanceType.TeamPursuit or DistanceType.TeamSprint or DistanceType.TeamRelay:
                resultRowObject = GetTeamResults(queryable, competitionData);
                break;
            case DistanceType.MassStart:
                resultRowObject = GetMassStartResults(queryable, competitionData);
                break;
            default:
                // Any distance type other than the five handled ones stops the merge.
                throw new ArgumentOutOfRangeException();
        }

        // Header-level merges run first, then the "Starters" region, then the nested lap regions
        // for each row in start order.
        document.MailMerge.Execute(BuildSkateEvent(eventData));
        document.MailMerge.Execute(BuildCompetition(competitionData, DocumentType, SelectedPrintVersion));
        document.MailMerge.Execute(drawPair);
        document.MailMerge.Execute(resultRowObject, "Starters");

        if (resultRowObject is List<IndividualResultRow> resultRows)
        {
            foreach (var result in resultRows)
            {
                // The same lap list is merged into both regions, because each LapResultRow carries
                // separate inner and outer columns.
                document.MailMerge.Execute(result.LapResultRows, "InnerLaps");
                document.MailMerge.Execute(result.LapResultRows, "OuterLaps");
            }
        }
        else if (resultRowObject is List<TeamResultRow> teamResultRows)
        {
            foreach (var result in teamResultRows)
            {
                document.MailMerge.Execute(result.LapResultRows, "InnerLaps");
                document.MailMerge.Execute(result.LapResultRows, "OuterLaps");
            }
        }

        // Empty paragraphs, ranges and table rows, plus any fields left without data, are removed.
        document.MailMerge.ClearOptions = MailMergeClearOptions.RemoveEmptyParagraphs |
                                          MailMergeClearOptions.RemoveEmptyRanges |
                                          MailMergeClearOptions.RemoveEmptyTableRows |
                                          MailMergeClearOptions.RemoveUnusedFields;
    }
    
    /// <summary>
    /// Finished with a time returns the display time, and finished without a time returns null.
    /// Otherwise the status code is appended in parentheses. With no time and status code "DQ",
    /// this gives " (DQ)", because the null time concatenates as empty.
    /// </summary>
    private string GetFinalTime(Result result)
    {
        if (result.Status != ResultStatus.Finished)
            return result.Time?.ToDisplayTime(2, false) + " (" + result.StatusShortCode + ")";
        else if (result.Time.HasValue)
            return result.Time?.ToDisplayTime(2, false);
        return null;
    }
}
