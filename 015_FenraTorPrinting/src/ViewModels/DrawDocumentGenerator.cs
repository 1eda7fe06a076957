/*
 * Builds the draw (start list) document for the selected competition by filling a Word template
 * through GemBox mail merge. The constructor loads the competition and its event once.
 * GetQueryable and OrderQueryable supply the results, and MergeDocument receives them already
 * ordered and turns them into row objects shaped for the chosen template. Each distance type has
 * its own row builder: individual pairs split into inner and outer lane, mass start as one row per
 * skater, team pursuit and team sprint as start and finish straight halves, and relays grouped by
 * heat. Around the rows it merges a localized table header, officials, record lines, World Cup or
 * championship points and, for elimination races, the round schedule.
 */
using GemBox.Document;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Support;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using FenraTor.DAL;
using FenraTor.Printing.ViewModels.Abstract;

namespace FenraTor.Printing.ViewModels
{
    /// <summary>
    /// Draw generator for one competition, typed on Result so one query shape covers the
    /// individual, mass start and team result subtypes, which the overrides cast back to.
    /// </summary>
    public class DrawDocumentGenerator : BaseDocumentGenerator<Result>
    {
        /// <summary>
        /// Loaded in the constructor with its event's track, referee and starter; nearly every
        /// member branches on its Distance.DistanceType.
        /// </summary>
        public Competition SelectedCompetition;

        /// <summary>
        /// The event with its track, loaded by the id of the app context's selected event; its
        /// IsNational flag switches country codes to region codes in rows and in the header.
        /// </summary>
        protected Event SkateEvent;

        /// <summary>
        /// Both lookups use Single, so a missing or duplicated competition or event id throws here
        /// and no generator is created. The context is disposed when the using block ends, and
        /// these two entities are used afterwards without it.
        /// </summary>
        public DrawDocumentGenerator(IAppContext appContext, PrintContext printContext)
            : base(appContext, printContext)
        {
            using (var context = AppContext.GetDbContext())
            {
                SelectedCompetition = context.Set<Competition>().Include(x => x.Event.Track).Include(x => x.Referee).
                    Include(x => x.Starter).
                    Single(x => x.CompetitionId == SelectedCompetitionId);
                SkateEvent = context.Set<Event>().Include(x => x.Track).
                    Single(x => x.EventId == AppContext.SelectedEvent.EventId);
            }
        }

        /// <summary>
        /// When true, the points column of individual and mass start rows and the armband column of
        /// team members show the competitor's transponders for this competition. Individual rows
        /// then also leave the previous time and rank blank.
        /// </summary>
        public bool ShowTransponders { get; set; }

        /// <summary>
        /// Joins schedule number, document name and category, then the optional distance, division,
        /// heat and revision parts. Example: schedule 4, individual 500, no division and
        /// DistanceNumber 2 give 4_Draw_, the category, _500_2 and then the revision part. Mass
        /// start, team and relay labels follow the category with no underscore, and an unmatched
        /// distance type adds nothing.
        /// </summary>
        public override string FileName
        {
            get
            {
                var distance = "";
                switch (SelectedCompetition.Distance.DistanceType)
                {
                    case DistanceType.IndividualDistance:
                        distance = "_" + SelectedCompetition.Distance.TotalDistance;
                        break;
                    case DistanceType.MassStart:
                        distance = IsElimination ? "Elimination" : "MassStart";
                        break;
                    case DistanceType.TeamPursuit:
                        distance = "TeamPursuit";
                        break;
                    case DistanceType.TeamSprint:
                        distance = "TeamSprint";
                        break;
                    case DistanceType.TeamRelay:
                        distance = "Relay";
                        break;
                }
                var heat = "";
                // A null distance number leaves the heat part out.
                if (SelectedCompetition.DistanceNumber != null)
                {
                    heat = "_" + SelectedCompetition.DistanceNumber;
                }

                var division = "";
                // The presence check is on Division, but the text written is DivisionDbValue.
                if (SelectedCompetition.Division != null)
                {
                    division = "_" + SelectedCompetition.DivisionDbValue;
                }

                // Revision part for the selected print version, taken from the base helper.
                var docVersion = GetRevisionFileNameString(SelectedPrintVersion);
                return $"{SelectedCompetition.ScheduleNumber}_{DocumentName}_{SelectedCompetition.Category}{distance}{division}{heat}{docVersion}";
            }
        }

        /// <summary>
        /// Overridable label used both in the file name and in the competition merge data, so a
        /// derived document can reuse this whole pipeline under another name.
        /// </summary>
        protected virtual string DocumentName => "Draw";

        /// <summary>
        /// Elimination races are mass starts told apart only by this distance id; with no
        /// competition set, the null-conditional yields null and the comparison is false.
        /// </summary>
        private bool IsElimination => SelectedCompetition?.Distance.DistanceId == "MS_ELIM";

        /// <summary>
        /// Team pursuit and team sprint share one template. Any other case, including individual
        /// distances and a missing competition, falls to the individual templates, where
        /// GroupByCategory picks the variant grouped by age category.
        /// </summary>
        protected override string TemplateName
        {
            get
            {
                switch (SelectedCompetition?.Distance.DistanceType)
                {
                    case DistanceType.MassStart:
                        return IsElimination ? $"competition_elimination_draw.docx" : $"competition_massstart_draw.docx";
                    case DistanceType.TeamPursuit:
                    case DistanceType.TeamSprint:
                        return $"competition_team_draw.docx";
                    case DistanceType.TeamRelay:
                        return $"competition_relay_draw.docx";
                    default:
                        return GroupByCategory ? $"competition_individual_draw_by_age_category.docx" : $"competition_individual_draw.docx";
                }
            }
        }

        /// <summary>
        /// Draws are written to the same folder as start lists.
        /// </summary>
        public override string OutputPath => PrintService.StartlistPath;

        /// <summary>
        /// Returns the competition's results as the matching subtype. Before returning, it loads
        /// into the same context the rows the row builders read later: transponder assignments,
        /// competitors with their skaters and, for teams, the members and the skaters behind them.
        /// Unlisted distance types get an empty in-memory queryable.
        /// </summary>
        protected override IQueryable<Result> GetQueryable(IDbContext context)
        {
            // Loaded for every distance type, because GetTransponderAssignments reads
            // competitor.TransponderAssignments whenever ShowTransponders is set.
            context.Set<TransponderAssignment>().Where(x => x.CompetitionId == SelectedCompetitionId).Load();

            switch (SelectedCompetition?.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                    var queryable = context.Set<IndividualResult>().Where(x => x.CompetitionId == SelectedCompetition.CompetitionId);
                    // competitorIds stays an IQueryable, so the Contains below is composed into
                    // the database query as a subquery rather than sent as a list of ids.
                    var competitorIds = queryable.Select(x => x.CompetitorId);
                    context.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x => competitorIds.Contains(x.CompetitorId)).Load();
                    return queryable;

                case DistanceType.MassStart:
                    var msQueryable = context.Set<MassStartResult>().Where(x => x.CompetitionId == SelectedCompetition.CompetitionId);
                    var msCompetitorIds = msQueryable.Select(x => x.CompetitorId);
                    context.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x => msCompetitorIds.Contains(x.CompetitorId)).Load();
                    return msQueryable;

                case DistanceType.TeamPursuit:
                case DistanceType.TeamSprint:
                case DistanceType.TeamRelay:
                    var teamQueryable = context.Set<TeamResult>().Where(x => x.CompetitionId == SelectedCompetitionId);
                    var teamIds = teamQueryable.Select(x => x.CompetitorId);
                    // Two passes for teams: first the team competitors with their member links,
                    // then the individual competitors those members point to, which team and relay
                    // rows read through member.Competitor.Skater.
                    context.Set<TeamCompetitor>().Include(x => x.Members).Where(x => teamIds.Contains(x.CompetitorId)).Load();
                    var teamCompetitorIds = teamQueryable.Select(x => x.Competitor as TeamCompetitor).SelectMany(x => x.Members.Select(y => y.CompetitorId));
                    context.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x => teamCompetitorIds.Contains(x.CompetitorId)).Load();
                    return teamQueryable;
            }
            return new List<Result>().AsQueryable();
        }

        /// <summary>
        /// No filtering: every result of the competition appears in the draw.
        /// </summary>
        protected override IQueryable<Result> FilterQueryable(IDbContext context, IQueryable<Result> queryable)
        {
            return queryable;
        }

        /// <summary>
        /// Sorts by start number (pair, mass start number or heat), then by armband or cap number,
        /// so lane partners and quartets come out together. The row builders create rows in the
        /// order they first meet them, so this order becomes the printed order. An unlisted type
        /// falls back to start number alone.
        /// </summary>
        protected override IOrderedQueryable<Result> OrderQueryable(IDbContext context, IQueryable<Result> queryable)
        {
            switch (SelectedCompetition?.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                    return queryable.Cast<IndividualResult>().OrderBy(x => x.StartNumber).ThenBy(x => x.ArmbandDbValue);
                case DistanceType.MassStart:
                    return queryable.Cast<MassStartResult>().OrderBy(x => x.StartNumber).ThenBy(x => x.CapNumber);
                case DistanceType.TeamPursuit:
                case DistanceType.TeamSprint:
                case DistanceType.TeamRelay:
                    return queryable.Cast<TeamResult>().OrderBy(x => x.StartNumber).ThenBy(x => x.ArmbandDbValue);
            }
            return queryable.OrderBy(x => x.StartNumber);
        }

        /// <summary>
        /// Sums the World Cup points per skater id from every earlier stage of the World Cup that
        /// contains this competition. Example: in stage 3, 60 points from stage 1 and 45 from stage
        /// 2 give 105. Competitions that are neither individual nor mass start, or that belong to
        /// no stage, get an empty dictionary, so no points show.
        /// </summary>
        private Dictionary<int, int> GetWorldCupIndividualStanding(IDbContext context, Competition competition)
        {
            if (competition.Distance.DistanceType != DistanceType.IndividualDistance && competition.Distance.DistanceType != DistanceType.MassStart)
            {
                return new Dictionary<int, int>();
            }

            var stage = context.Set<WorldCupStage>()
                .Include(x => x.WorldCup)
                .FirstOrDefault(x => x.Competitions.Any(c => c.CompetitionId == competition.CompetitionId));

            if (stage == null) return new Dictionary<int, int>();

            // The strict Stage.Number comparison leaves out the current stage, so a competition in
            // the first stage finds no entries. Grouping and summing run in the database; the
            // dictionary is built in memory after ToList.
            return context.Set<WorldCupIndividualPoint>()
                .Where(x => x.Stage.Number < stage.Number && x.Stage.WorldCupId == stage.WorldCupId)
                .GroupBy(x => x.Standing.SkaterId)
                .Select(x => new { x.Key, Points = x.Sum(p => p.Points) })
                .ToList()
                .ToDictionary(x => x.Key, x => x.Points);
        }

        /// <summary>
        /// Collects every merge source first, then executes the merges in a fixed order: event
        /// fields, competition fields, table header, the rows into the Starters region, officials
        /// and records, and finally the elimination schedule with its EliminationRounds region when
        /// there is one.
        /// </summary>
        protected override void MergeDocument(DocumentModel document, IDbContext context, IOrderedQueryable<Result> queryable)
        {
            // Only elimination races read their configuration; SingleOrDefault throws if more than
            // one configuration exists for the competition.
            var eliminationSchedule = IsElimination
                ? EliminationDrawSchedule.From(context.Set<CompetitionEliminationConfiguration>()
                    .Include(configuration => configuration.Rounds)
                    .SingleOrDefault(configuration => configuration.CompetitionId == SelectedCompetitionId))
                : null;
            // Whether any championship has this competition as a stage only changes the title of
            // the points column.
            var tableHeader = GetTableHeader(context.Set<Championship>()
                .Any(x => x.Stages.Any(y => y.CompetitionId == SelectedCompetitionId)));

            // Typed as object because each branch builds a different row list type. An unknown
            // distance type throws before any merge runs.
            object results = null;
            switch (SelectedCompetition.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                    results = GetIndividualDrawRows(queryable, context);
                    break;
                case DistanceType.MassStart:
                    results = GetMassStartDrawRows(queryable, context);
                    break;
                case DistanceType.TeamPursuit:
                case DistanceType.TeamSprint:
                    results = GetTeamDrawRows(queryable, context);
                    break;
                case DistanceType.TeamRelay:
                    results = GetRelayDrawRows(queryable, context);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            var information = new Information();
            // Yields text such as the Referee label, first name, upper-cased last name and country
            // code in brackets, then " / " and the same for the starter. With only a starter,
            // Officials is still null when += runs; C# string concatenation treats null as empty,
            // so the text starts at the starter. With neither official, it stays null.
            if (SelectedCompetition.Referee != null) information.Officials = $"{ResourceManager.GetString("Print_Referee")}: {SelectedCompetition.Referee.FirstName} {SelectedCompetition.Referee.LastName.ToUpper()} ({SelectedCompetition.Referee.Country.Code})";
            if (SelectedCompetition.Referee != null && SelectedCompetition.Starter != null)
            {
                information.Officials += " / ";
            }

            if (SelectedCompetition.Starter != null) information.Officials += $"{ResourceManager.GetString("Print_Starter")}: {SelectedCompetition.Starter.FirstName} {SelectedCompetition.Starter.LastName.ToUpper()} ({SelectedCompetition.Starter.Country.Code})";

            // Records
            var categoryDbValue = DbEnum.GetDbValue(SelectedCategory);
            // Each record is the newest by date for this distance and record type whose skater's
            // gender value equals the selected category's database value; the track record must
            // also be on the event's track.
            var wr = context.Set<IndividualRecord>().OrderByDescending(x => x.Date).FirstOrDefault(x => x.Distance.DistanceId == SelectedCompetition.Distance.DistanceId && x.RecordTypeDbValue == "WR" && x.Skater.GenderDbValue == categoryDbValue);
            var nr = context.Set<IndividualRecord>().OrderByDescending(x => x.Date).FirstOrDefault(x => x.Distance.DistanceId == SelectedCompetition.Distance.DistanceId && x.RecordTypeDbValue == "NR" && x.Skater.GenderDbValue == categoryDbValue);
            var tr = context.Set<IndividualRecord>().OrderByDescending(x => x.Date).FirstOrDefault(x => x.Distance.DistanceId == SelectedCompetition.Distance.DistanceId && x.RecordTypeDbValue == "TR" && x.TrackId == SelectedCompetition.Event.TrackId && x.Skater.GenderDbValue == categoryDbValue);
            if (wr != null)
                information.WorldRecord = ResourceManager.GetString("Print_WR") + ":" + wr.Time.ToDisplayTime(2);
            // The national record is printed only at national events; every record time is shown
            // with two decimals after the localized label and a colon.
            if (nr != null &&
                SelectedCompetition.Event.IsNational)
                information.NationalRecord = ResourceManager.GetString("Print_NR") + ":" + nr.Time.ToDisplayTime(2);
            if (tr != null)
                information.TrackRecord = ResourceManager.GetString("Print_TR") + ":" + tr.Time.ToDisplayTime(2);

            // The event and competition fields are merged before the Starters region fills with
            // the row list.
            document.MailMerge.Execute(BuildSkateEvent(SkateEvent));
            document.MailMerge.Execute(BuildCompetition(SelectedCompetition, DocumentName, SelectedPrintVersion));
            document.MailMerge.Execute(tableHeader);
            document.MailMerge.Execute(results, "Starters");
            document.MailMerge.Execute(information);

            // Null for every race that is not an elimination, so non-elimination templates never
            // receive these fields.
            if (eliminationSchedule != null)
            {
                document.MailMerge.Execute(eliminationSchedule);
                document.MailMerge.Execute(eliminationSchedule.Rounds, "EliminationRounds");
            }
        }

        /// <summary>
        /// Groups the team results by start number into one row per heat, each listing its teams in
        /// armband order. Points are looked up by team name in GetTeamWorldCupPoints, which fills
        /// only for team pursuit and team sprint, so relay teams get blank points.
        /// </summary>
        private List<RelayDrawRow> GetRelayDrawRows(IOrderedQueryable<Result> queryable, IDbContext context)
        {
            var list = new List<RelayDrawRow>();
            var worldCupPoints = GetTeamWorldCupPoints(context, SelectedCompetition);

            // Grouping runs in the query; ToList brings all heats into memory before any row is
            // built.
            foreach (var heatGroup in queryable.Cast<TeamResult>().GroupBy(x => x.StartNumber).ToList())
            {
                var row = new RelayDrawRow { Heat = heatGroup.Key };
                foreach (var result in heatGroup.OrderBy(x => x.ArmbandDbValue))
                {
                    var points = "";
                    var team = (TeamCompetitor)result.Competitor;
                    // Points appear only for World Cup event types and only when the earlier-stage
                    // total is above zero.
                    if (Event.WorldCupTypes.Contains(SelectedCompetition.Event.Type) &&
                        worldCupPoints.TryGetValue(team.Name, out var pts) && pts > 0)
                    {
                        points = pts.ToString();
                    }

                    // Location is the stored armband value plus one, so a stored 0 prints as 1.
                    var teamDrawRow = new RelayTeam
                    {
                        Armband = result.Armband.ToString(),
                        Country = team.Country.Code,
                        Name = team.Name,
                        Location = result.ArmbandDbValue + 1,
                        Number = result.Competitor.CNR.ToString(),
                        Points = points
                    };

                    row.Teams.Add(teamDrawRow);
                    // Only the first two members by member number are listed for each relay team,
                    // each with the colour or transponders from GetTeamArmbandColor.
                    teamDrawRow.Members = team.Members.OrderBy(x => x.Number).Take(2).Select(member =>
                    {
                        var skater = member.Competitor;
                        return new TeamMemberRow
                        {
                            FirstName = skater.Skater.FirstName,
                            LastName = skater.Skater.LastName,
                            Number = skater.CNR.ToString(),
                            ArmbandColor = GetTeamArmbandColor(member.Number, skater),
                            Country = skater.Skater.Country.Code
                        };
                    }).ToList();
                }

                list.Add(row);
            }

            return list;
        }

        /// <summary>
        /// One row per result, in the order given by OrderQueryable (start number, then cap
        /// number). Rank is always empty here, and Country is the skater's region code at national
        /// events, otherwise the country code.
        /// </summary>
        private List<MassStartDrawRow> GetMassStartDrawRows(IOrderedQueryable<Result> queryable, IDbContext context)
        {
            var list = new List<MassStartDrawRow>();
            var worldCupPoints = GetWorldCupIndividualStanding(context, SelectedCompetition);

            foreach (var result in queryable.Cast<MassStartResult>().ToList())
            {
                var points = "";
                var competitor = (IndividualCompetitor)result.Competitor;
                // Transponder mode replaces the World Cup points entirely, even at World Cup
                // events.
                if (ShowTransponders)
                {
                    points = GetTransponderAssignments(competitor);
                }
                else
                {
                    if (Event.WorldCupTypes.Contains(SelectedCompetition.Event.Type) &&
                        worldCupPoints.TryGetValue(competitor.SkaterId, out var pts) && pts > 0)
                    {
                        points = pts.ToString();
                    }
                }

                var massStartDrawRow = new MassStartDrawRow
                {
                    Rank = "",
                    Snr = result.StartNumber,
                    CapNumber = result.CapNumber,
                    Cnr = competitor.CNR.ToString(),
                    FirstName = competitor.Skater.FirstName,
                    LastName = competitor.Skater.LastName,
                    Country = SkateEvent.IsNational ? competitor.Skater.Region.Code : competitor.Skater.Country.Code,
                    Club = competitor.Skater.Club,
                    Points = points,
                    Category = competitor.Skater.AgeCategoryCode,
                };
                list.Add(massStartDrawRow);
            }

            return list;
        }

        /// <summary>
        /// Folds team results into rows keyed by pair (start number) and quartet (armband value
        /// divided by 2 with integer division): armband values 0 and 1 share quartet 0, values 2
        /// and 3 share quartet 1. Within a row, a team starting at the 1000 m finish location fills
        /// the Finish fields and any other start location fills the Start fields.
        /// </summary>
        private List<TeamDrawRow> GetTeamDrawRows(IOrderedQueryable<Result> queryable, IDbContext context)
        {
            var list = new List<TeamDrawRow>();
            var worldCupPoints = GetTeamWorldCupPoints(context, SelectedCompetition);
            // Group by Pair (StartNumber) and Quartet (ArmbandDbValue / 2)
            foreach (var result in queryable.Cast<TeamResult>().ToList())
            {
                var team = (TeamCompetitor)result.Competitor;
                var points = "";
                if (Event.WorldCupTypes.Contains(SelectedCompetition.Event.Type) &&
                    worldCupPoints.TryGetValue(team.Name, out var pts) && pts > 0)
                {
                    points = pts.ToString();
                }

                // Linear search over the rows built so far; the first result of a pair and quartet
                // creates its row.
                var teamDrawRow = list.FirstOrDefault(x => x.Pair == result.StartNumber && x.QuartetNumber == (result.ArmbandDbValue / 2));
                if (teamDrawRow == null)
                {
                    teamDrawRow = new TeamDrawRow { Pair = result.StartNumber, QuartetNumber = result.ArmbandDbValue / 2 };
                    list.Add(teamDrawRow);
                }
                
                if (result.StartLocation == StartLocations.Finish1000M)
                {
                    teamDrawRow.FinishTeamName = team.Name;
                    // Lists every member by member number, including a fourth, who gets the
                    // reserve label from GetTeamArmbandColor.
                    teamDrawRow.FinishMembers = team.Members.OrderBy(x => x.Number).Select(member =>
                    {
                        var skater = member.Competitor;
                        return new TeamMemberRow
                        {
                            FirstName = skater.Skater.FirstName,
                            LastName = skater.Skater.LastName,
                            Number = skater.CNR.ToString(),
                            ArmbandColor = GetTeamArmbandColor(member.Number, skater),
                            Country = skater.Skater.Country.Code
                        };
                    }).ToList();
                    teamDrawRow.FinishCountry = team.Country.Code;
                    teamDrawRow.FinishNr = team.CNR.ToString();
                    teamDrawRow.FinishStartLocation = result.StartLocationDisplay;
                    teamDrawRow.FinishPoints = points;
                }
                else
                {
                    teamDrawRow.StartTeamName = team.Name;
                    teamDrawRow.StartMembers = team.Members.OrderBy(x => x.Number).Select(member =>
                    {
                        var skater = member.Competitor;
                        return new TeamMemberRow
                        {
                            FirstName = skater.Skater.FirstName,
                            LastName = skater.Skater.LastName,
                            Number = skater.CNR.ToString(),
                            ArmbandColor = GetTeamArmbandColor(member.Number, skater),
                            Country = skater.Skater.Country.Code
                        };
                    }).ToList();
                    teamDrawRow.StartCountry = team.Country.Code;
                    teamDrawRow.StartNr = team.CNR.ToString();
                    teamDrawRow.StartStartLocation = result.StartLocationDisplay;
                    teamDrawRow.StartPoints = points;
                }
            }

            return list;
        }

        /// <summary>
        /// Same earlier-stage sum as GetWorldCupIndividualStanding, but keyed by the team name
        /// stored on the standing and computed only for team pursuit and team sprint. Every other
        /// type, or a competition outside any stage, gets an empty dictionary.
        /// </summary>
        private Dictionary<string, int> GetTeamWorldCupPoints(IDbContext context, Competition competition)
        {
            if (competition.Distance.DistanceType != DistanceType.TeamPursuit && competition.Distance.DistanceType != DistanceType.TeamSprint)
            {
                return new Dictionary<string, int>();
            }

            var stage = context.Set<WorldCupStage>()
                .Include(x => x.WorldCup)
                .FirstOrDefault(x => x.Competitions.Any(c => c.CompetitionId == competition.CompetitionId));

            if (stage == null) return new Dictionary<string, int>();

            return context.Set<WorldCupTeamPoint>()
                .Where(x => x.Stage.Number < stage.Number && x.Stage.WorldCupId == stage.WorldCupId)
                .GroupBy(x => x.Standing.TeamName)
                .Select(x => new { x.Key, Points = x.Sum(p => p.Points) })
                .ToList()
                .ToDictionary(x => x.Key, x => x.Points);
        }

        /// <summary>
        /// Member numbers 1, 2 and 3 map to the localized white, red and yellow armband names and 4
        /// to the reserve label; any other number gives an empty string. ShowTransponders overrides
        /// all of these with the member's transponders.
        /// </summary>
        private string GetTeamArmbandColor(int memberNumber, IndividualCompetitor competitor)
        {
            if (ShowTransponders)
            {
                return GetTransponderAssignments(competitor);
            }
            switch (memberNumber)
            {
                case 1:
                    return ResourceManager.GetString("Print_Armband_White");
                case 2:
                    return ResourceManager.GetString("Print_Armband_Red");
                case 3:
                    return ResourceManager.GetString("Print_Armband_Yellow");
                case 4:
                    return ResourceManager.GetString("Print_Team_Reserve");
            }
            return "";
        }

        /// <summary>
        /// Keeps only the assignments for this competition, sorts them by transponder position and
        /// joins each transponder's string form with three spaces; a competitor with no assignments
        /// gets an empty string.
        /// </summary>
        private string GetTransponderAssignments(IndividualCompetitor competitor)
        {
            var transpondersAssignments = competitor.TransponderAssignments.Where(x => x.CompetitionId == SelectedCompetitionId).OrderBy(x => x.Transponder.Position).ToList();
            return string.Join("   ", transpondersAssignments.Select(x => x.Transponder));
        }

        /// <summary>
        /// Keys are merge field names used by the templates, values are localized labels. The _pb
        /// column is titled as first race when this is the second race of the distance, when
        /// individual rows show the previous race time. Virtual so a derived document can supply
        /// its own headers.
        /// </summary>
        protected virtual Dictionary<string, string> GetTableHeader(bool isChampionship)
        {
            return new Dictionary<string, string>()
            {
                { "_pair", ResourceManager.GetString("Print_Draw_Pair") },
                { "_heat", ResourceManager.GetString("Print_Draw_Heat") },
                { "_lane", ResourceManager.GetString("Print_Draw_Lane") },
                { "_snr", ResourceManager.GetString("Print_Draw_Snr") },
                { "_capNumber", ResourceManager.GetString("Print_Draw_CapNumber") },
                { "_nr", ResourceManager.GetString("Print_Draw_Nr") },
                { "_name", ResourceManager.GetString("Print_Draw_Name") },
                { "_country", SkateEvent.IsNational ? ResourceManager.GetString("Print_Draw_Region") : ResourceManager.GetString("Print_Draw_Country")},
                { "_pb", ResourceManager.GetString(SelectedCompetition.DistanceNumber == 2 ? "Print_FirstRace" : "Print_Draw_Pb") },
                { "_champ", GetChampionshipPointsTitle(isChampionship) },
                { "_category", ResourceManager.GetString("Print_Competitors_AgeCategory") },
                { "_startFinish", ResourceManager.GetString("Print_Draw_Start_Finish_Straight") },
                { "_startCrossing", ResourceManager.GetString("Print_Draw_Start_Crossing_Straight")}
            };
        }

        /// <summary>
        /// World Cup and Junior World Cup events always get the World Cup points title. Other
        /// events get the championship points title only when the competition is a championship
        /// stage, and an empty title otherwise.
        /// </summary>
        private string GetChampionshipPointsTitle(bool isChampionship)
        {
            switch (SkateEvent.Type)
            {
                case EventTypes.WorldCup:
                case EventTypes.JuniorWorldCup:
                    return ResourceManager.GetString("Print_Result_WorldCup_Points");
            }
            if (!isChampionship)
            {
                return "";
            }
            return ResourceManager.GetString("Print_Draw_Points");
        }

        /// <summary>
        /// Builds one row per pair and quartet holding both lane partners. The reference time comes
        /// from the previous race of the same distance for a later race, or from the personal best
        /// for a first race. Points come from earlier World Cup stages at World Cup events,
        /// otherwise from the championship standing with its rank.
        /// </summary>
        private List<IndividualDrawRow> GetIndividualDrawRows(IOrderedQueryable<Result> queryable, IDbContext context)
        {
            // The championship that has this competition as a stage, with its standings, supplies
            // points and rank when the event is not a World Cup type; null when none exists.
            var championship = context.Set<Championship>().Include(x => x.Standings).FirstOrDefault(x => x.Stages.Any(s => s.CompetitionId == SelectedCompetitionId));
            var worldCupPoints = GetWorldCupIndividualStanding(context, SelectedCompetition);
            var previousRaceResults = new Dictionary<int, Result>();
            // Previous-race results come from the same event, distance and category with distance
            // number one lower, keyed by competitor id. Dictionary.Add throws if one competitor
            // has two matching results.
            if (SelectedCompetition.DistanceNumber != null && SelectedCompetition.DistanceNumber > 1)
            {
                foreach (var previousRaceResult in context.Set<Result>().Include(x => x.Competition)
                    .Where(x => x.Competition.EventId == SelectedCompetition.EventId && x.Competition.DistanceNumber == SelectedCompetition.DistanceNumber - 1 &&
                                x.Competition.Distance.DistanceId == SelectedCompetition.Distance.DistanceId && x.Competition.CategoryDbValue == SelectedCompetition.CategoryDbValue))
                {
                    previousRaceResults.Add(previousRaceResult.CompetitorId, previousRaceResult);
                }
            }

            var list = new List<IndividualDrawRow>();
            foreach (var result in queryable.Cast<IndividualResult>().ToList())
            {
                var competitor = (IndividualCompetitor)result.Competitor;
                // Same pair and quartet key as the team rows, so the two lane partners of a pair
                // land in one row.
                var indDrawRow = list.FirstOrDefault(x => x.Pair == result.StartNumber && x.QuartetNumber == (result.ArmbandDbValue / 2));
                if (indDrawRow == null)
                {
                    indDrawRow = new IndividualDrawRow { Pair = result.StartNumber, QuartetNumber = result.ArmbandDbValue / 2 };
                    list.Add(indDrawRow);
                }

                Record bestRecord = null;
                // A skater without loaded records keeps bestRecord null, and a first race then
                // shows no time.
                if (competitor.Skater.Records != null)
                {
                    // The skater's newest personal best on this distance serves as the
                    // reference time in a first race.
                    bestRecord = competitor.Skater.Records
                        .OrderByDescending(x => x.Date)
                        .FirstOrDefault(x => x.Distance.DistanceId == SelectedCompetition.Distance.DistanceId && x.RecordType == RecordTypes.Personal);
                }
                var previousTime = "";
                var points = "";
                var rank = "";
                // Transponder mode blanks the time and rank and puts the transponders in the
                // points column.
                if (ShowTransponders)
                {
                    previousTime = "";
                    rank = "";
                    points = GetTransponderAssignments(competitor);
                }
                else
                {
                    // For a later race, the previous time shows only if that result finished. It
                    // is prefixed with the earlier division in brackets when the divisions differ,
                    // such as "(B) " before the time. A missing time appends nothing.
                    if (SelectedCompetition.DistanceNumber != null && SelectedCompetition.DistanceNumber > 1)
                    {
                        if (previousRaceResults.TryGetValue(result.CompetitorId, out var previousResult) && previousResult.Status == ResultStatus.Finished)
                        {
                            if (result.Competition.DivisionDbValue != previousResult.Competition.DivisionDbValue)
                            {
                                previousTime += $"({previousResult.Competition.DivisionDbValue}) ";
                            }
                            previousTime += previousResult.Time?.ToDisplayTime(2);
                        }
                    }
                    else
                    {
                        if (bestRecord != null)
                        {
                            previousTime = bestRecord.Time.ToDisplayTime(2);
                        }
                    }

                    points = "";
                    rank = "";
                    // World Cup points from previous stages
                    if (Event.WorldCupTypes.Contains(SelectedCompetition.Event.Type))
                    {
                        // A missing or zero total prints nothing.
                        if (worldCupPoints.TryGetValue(competitor.SkaterId, out var pts) && pts > 0)
                        {
                            points = pts.ToString();
                        }
                    }
                    else
                    {
                        // Championship points
                        var standing = championship?.Standings.FirstOrDefault(x => x.CompetitorId == competitor.CompetitorId);
                        // Points are shown with three decimals and the rank as " / " plus the
                        // rank, such as " / 3", only for a finished standing; any other status
                        // leaves both blank.
                        if (standing != null)
                        {
                            points = standing.Status == ResultStatus.Finished ? standing.TotalPoints?.ToDisplayPoints(3) : "";
                            rank = standing.Status == ResultStatus.Finished && standing.Rank != null ? $" / {standing.Rank}" : "";
                        }
                    }
                }

                // The inner lane fills the Inner fields and every other lane value fills the Outer
                // fields. The armband text is the localized resource whose key is Print_Armband_
                // followed by the armband's string form.
                if (result.StartLane == Lanes.Inner)
                {
                    indDrawRow.InnerNr = competitor.CNR.ToString();
                    indDrawRow.InnerArmband = ResourceManager.GetString($"Print_Armband_{result.Armband}");
                    indDrawRow.InnerFirstName = competitor.Skater.FirstName;
                    indDrawRow.InnerLastName = competitor.Skater.LastName;
                    indDrawRow.InnerCountry = SkateEvent.IsNational ? competitor.Skater.Region.Code : competitor.Skater.Country.Code;
                    indDrawRow.InnerClub = competitor.Skater.Club;
                    indDrawRow.InnerPb = previousTime;
                    indDrawRow.InnerPoints = points;
                    indDrawRow.InnerRank = rank;
                    indDrawRow.InnerCategory = competitor.Skater.AgeCategoryCode;
                }
                else
                {
                    indDrawRow.OuterNr = competitor.CNR.ToString();
                    indDrawRow.OuterArmband = ResourceManager.GetString($"Print_Armband_{result.Armband}");
                    indDrawRow.OuterFirstName = competitor.Skater.FirstName;
                    indDrawRow.OuterLastName = competitor.Skater.LastName;
                    indDrawRow.OuterCountry = SkateEvent.IsNational ? competitor.Skater.Region.Code : competitor.Skater.Country.Code;
                    indDrawRow.OuterClub = competitor.Skater.Club;
                    indDrawRow.OuterPb = previousTime;
                    indDrawRow.OuterPoints = points;
                    indDrawRow.OuterRank = rank;
                    indDrawRow.OuterCategory = competitor.Skater.AgeCategoryCode;
                }
            }

            return list;
        }

        /// <summary>
        /// Merge row for one pair and quartet with both lane partners. NotesHeader and the lane
        /// labels are read from resources each time they are accessed.
        /// </summary>
        internal class IndividualDrawRow
        {
            public int Pair { get; set; }

            public int QuartetNumber { get; set; }

            public string NotesHeader => ResourceManager.GetString("Print_Notes");

            public string InnerLane => ResourceManager.GetString("Print_In");

            public string InnerArmband { get; set; }

            public string InnerNr { get; set; }

            public string InnerFirstName { get; set; }

            public string InnerLastName { get; set; }

            public string InnerCountry { get; set; }

            public string InnerClub { get; set; }

            public string InnerPb { get; set; }

            public string InnerPoints { get; set; }

            public string InnerPreviousTime { get; set; }

            public string InnerRank { get; set; }

            public string InnerCategory { get; set; }

            public string OuterLane => ResourceManager.GetString("Print_Out");

            public string OuterNr { get; set; }

            public string OuterArmband { get; set; }

            public string OuterPreviousTime { get; set; }

            public string OuterFirstName { get; set; }

            public string OuterLastName { get; set; }

            public string OuterClub { get; set; }

            public string OuterCountry { get; set; }

            public string OuterPb { get; set; }

            public string OuterPoints { get; set; }

            public string OuterRank { get; set; }

            public string OuterCategory { get; set; }
        }

        /// <summary>
        /// Merge row for one mass start skater. Points holds either the World Cup total or the
        /// transponder list.
        /// </summary>
        internal class MassStartDrawRow
        {
            public int Snr { get; set; }

            public string NotesHeader => ResourceManager.GetString("Print_Notes");

            public int CapNumber { get; set; }

            public string Cnr { get; set; }

            public string FirstName { get; set; }

            public string LastName { get; set; }

            public string Country { get; set; }

            public string Club { get; set; }

            public string Points { get; set; }

            public string Rank { get; set; }

            public string Category { get; set; }
        }

        /// <summary>
        /// One relay heat with its teams; Teams starts as an empty list, so Add works with no
        /// setup.
        /// </summary>
        internal class RelayDrawRow
        {
            public int Heat { get; set; }

            public List<RelayTeam> Teams { get; set; } = new List<RelayTeam>();
        }

        /// <summary>
        /// One relay team within a heat; Members holds at most two entries.
        /// </summary>
        internal class RelayTeam
        {
            public string Number { get; set; }

            public string Armband { get; set; }

            public string Name { get; set; }

            public int Location { get; set; }

            public string Country { get; set; }

            public string Points { get; set; }

            public List<TeamMemberRow> Members { get; set; }
        }

        /// <summary>
        /// The start and finish straight halves of one team pair and quartet.
        /// </summary>
        internal class TeamDrawRow
        {
            public int Pair { get; set; }

            public string NotesHeader => ResourceManager.GetString("Print_Notes");

            public int QuartetNumber { get; set; }

            public string FinishStartLocation { get; set; }

            public string FinishNr { get; set; }

            public string FinishTeamName { get; set; }

            public string FinishCountry { get; set; }

            public string FinishPoints { get; set; }

            public string StartNr { get; set; }

            public string StartStartLocation { get; set; }

            public string StartTeamName { get; set; }

            public string StartCountry { get; set; }

            public string StartPoints { get; set; }

            /// <summary>
            /// Both member lists start with one blank member, so a half that no team fills still
            /// gives one row of empty values. Filling a half replaces its list.
            /// </summary>
            public List<TeamMemberRow> FinishMembers { get; set; } = new List<TeamMemberRow>
            {
                new TeamMemberRow { ArmbandColor = "", Country = "", FirstName = "", LastName = "", Number = "" }
            };

            public List<TeamMemberRow> StartMembers { get; set; } = new List<TeamMemberRow>
            {
                new TeamMemberRow { ArmbandColor = "", Country = "", FirstName = "", LastName = "", Number = "" }
            };
        }

        /// <summary>
        /// Member line shared by team and relay rows; ArmbandColor holds either a colour name, the
        /// reserve label or a transponder list.
        /// </summary>
        public class TeamMemberRow
        {
            public string Number { get; set; }

            public string FirstName { get; set; }

            public string LastName { get; set; }

            public string Country { get; set; }

            public string ArmbandColor { get; set; }
        }

        /// <summary>
        /// Officials and record lines merged as one set of fields; any value whose official or
        /// record is absent stays null.
        /// </summary>
        internal class Information
        {
            public string Officials { get; set; }

            public string WorldRecord { get; set; }

            public string NationalRecord { get; set; }

            public string TrackRecord { get; set; }
        }
    }
}
