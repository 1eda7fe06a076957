/*
 * Imports one event's data from an external timing system into the database. Skaters become Skater
 * and IndividualCompetitor rows, missing competitions are created, and race start lists become
 * individual, team or mass start results. Each public handler opens its own context from the
 * factory, makes its inserts, updates and deletions, and returns the row count reported by
 * SaveChangesAsync. The event-file handler reads a file and calls the other handlers in the
 * required order: competitors, then competitions, then each race's start list. Race handlers find
 * the competition and competitors with First(), so they throw InvalidOperationException when an
 * earlier step has not been saved.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Commands;
using FenraTor.ImportExport.Commands.Vitesse;
using FenraTor.ImportExport.Support;
using FenraTor.ImportExport.Models.Vitesse;
using FenraTor.Infrastructure.Interfaces;
using System.Data.Entity;


namespace FenraTor.ImportExport.CommandHandlers
{
    /// <summary>
    /// Handles the import commands for the external timing system. Competitors must be
    /// imported before races, and competitions before either race import, because the race handlers
    /// look both up with First() and throw when they are missing.
    /// </summary>
    public class VitesseImportHandler : IAppAsyncCommandHandler<SaveVitesseCompetitorsCommand>,
        IAppAsyncCommandHandler<SaveVitesseCompetitionsCommand>,
        IAppAsyncCommandHandler<SaveVitesseIndividualRacesCommand>,
        IAppAsyncCommandHandler<SaveVitesseTeamRacesCommand>,
        IAppAsyncCommandHandler<SaveVitesseMassStartRacesCommand>,
        IAppAsyncCommandHandler<SaveVitesseEventFileCommand>
    {
        /// <summary>
        /// Factory for database contexts. Every handler gets a fresh context and disposes it on
        /// return, so no tracked entities are carried from one call to the next.
        /// </summary>
        private readonly IDbContextFactory _db;

        public VitesseImportHandler(IDbContextFactory db)
        {
            _db = db;
        }

        #region SaveVitesseCompetitorsCommand
        /// <summary>
        /// Save list of competitors
        /// </summary>
        public async Task<int> HandleAsync(SaveVitesseCompetitorsCommand command)
        {
            // The context is disposed when the using block ends, after SaveCompetitors has saved
            // within it.
            using (var context = _db.GetDbContext())
            {
                // First() is synchronous and throws when no event has this id.
                var evt = context.Set<DAL.Entities.Event>().First(x => x.EventId == command.EventId);
                return await SaveCompetitors(context, evt, command.Competitors);
            }
        }

        /// <summary>
        /// Finds the event's competition by schedule number and creates it only when missing. An
        /// existing competition keeps its name, time, category and distance. The returned count
        /// comes from a save on the shared context, so it also includes any other changes pending
        /// there.
        /// </summary>
        private async Task<int> SaveTeamCompetition(IDbContext context, Event skatingEvent, TeamVitesseCompetition teamCompetition)
        {
            var competition = await context.Set<Competition>().FirstOrDefaultAsync(x => x.EventId == skatingEvent.EventId && x.ScheduleNumber == teamCompetition.Id);
            if (competition == null)
            {
                // For team races the incoming Distance is compared with Laps, not metres, and only
                // team sprint and team pursuit distances are candidates.
                var distances = Distance.All()
                    .Where(x => x.DistanceType == DistanceType.TeamSprint || x.DistanceType == DistanceType.TeamPursuit)
                    .ToList();
                // When no team distance has that lap count, the competition falls back to the
                // "TP_8LAPS" distance.
                competition = new Competition
                {
                    Event = skatingEvent,
                    ScheduleNumber = teamCompetition.Id,
                    Name = teamCompetition.Name,
                    ScheduleTime = teamCompetition.Date,
                    Category = GetCategory(teamCompetition.Gender),
                    Distance = distances.FirstOrDefault(x => x.Laps == teamCompetition.Distance) ?? new Distance("TP_8LAPS")
                };
                context.Set<Competition>().Add(competition);
            }

            return await context.SaveChangesAsync();
        }

        /// <summary>
        /// Builds a team CNR by writing the schedule number, a literal 0 and the team number side
        /// by side. For example, schedule 12 and team 3 give "1203", which is 1203. Results too
        /// large for int make int.Parse throw OverflowException, and a negative team number such as
        /// -3 gives "120-3", which throws FormatException.
        /// </summary>
        private int GenerateTeamNumber(int scheduleNumber, int teamNumber)
        {
            return int.Parse($"{scheduleNumber}0{teamNumber}");
        }

        /// <summary>
        /// Works like SaveTeamCompetition, but only mass start distances are candidates, again
        /// matched on lap count. When none matches, the competition falls back to MS_16LAPS.
        /// </summary>
        private async Task<int> SaveMassStartCompetition(IDbContext context, Event skatingEvent, MassStartVitesseCompetition massStartCompetition)
        {
            var competition = await context.Set<Competition>().FirstOrDefaultAsync(x => x.EventId == skatingEvent.EventId && x.ScheduleNumber == massStartCompetition.Id);
            if (competition == null)
            {
                var distances = Distance.All()
                    .Where(x => x.DistanceType == DistanceType.MassStart)
                    .ToList();
                competition = new Competition
                {
                    Event = skatingEvent,
                    ScheduleNumber = massStartCompetition.Id,
                    Name = massStartCompetition.Name,
                    ScheduleTime = massStartCompetition.Date,
                    Category = GetCategory(massStartCompetition.Gender),
                    Distance = distances.FirstOrDefault(x => x.Laps == massStartCompetition.Distance) ?? new Distance(Distance.MS_16LAPS)
                };
                context.Set<Competition>().Add(competition);
            }

            return await context.SaveChangesAsync();
        }

        /// <summary>
        /// Individual distances are matched on TotalDistance in metres, against every known
        /// distance of any type. If some distance has 500 as its total, the code "ID_500" is built.
        /// Any unknown value falls back to "ID_1500".
        /// </summary>
        private async Task<int> SaveIndividualCompetition(IDbContext context, Event skatingEvent, IndividualVitesseCompetition individualCompetition)
        {
            var competition = await context.Set<Competition>().FirstOrDefaultAsync(x =>
                x.EventId == skatingEvent.EventId && x.ScheduleNumber == individualCompetition.Id);
            if (competition == null)
            {
                competition = new Competition
                {
                    Event = skatingEvent,
                    ScheduleNumber = individualCompetition.Id,
                    Name = individualCompetition.Name,
                    ScheduleTime = individualCompetition.Date,
                    Category = GetCategory(individualCompetition.Gender),
                    Distance = Distance.All().Any(x => x.TotalDistance == individualCompetition.Distance) ? new Distance($"ID_{individualCompetition.Distance}") : new Distance("ID_1500")
                };
                context.Set<Competition>().Add(competition);
            }

            return await context.SaveChangesAsync();
        }

        /// <summary>
        /// Replaces the timing system's race numbers with consecutive start numbers in race order.
        /// Ordering uses the incoming race number, then the armband's stored value. An outer (red)
        /// that follows an inner (white) shares its number, because both skate in the same pair. A
        /// lone outer, or an outer after another outer, takes the next number. Quad armbands
        /// (yellow, blue) always share the
        /// previous number. For example, race 1 with inner and outer, then race 2 with only an
        /// outer, gives 1, 1, 2.
        /// </summary>
        private void DistributeStartNumbers(List<IndividualResult> startList)
        {
            // Holds the last item numbered, so each armband's rule can compare with the item
            // before it in race order.
            IndividualResult previousResult = null;

            // The incoming StartNumber still holds the timing system's race number at this point.
            // ArmbandDbValue orders the entries of one race.
            foreach (var item in startList.OrderBy(x => x.StartNumber).ThenBy(x => x.ArmbandDbValue))
            {

                // First one is 1 always
                if (previousResult == null)
                {
                    // Numbering restarts at 1 whatever the first race number was.
                    item.StartNumber = 1;
                    previousResult = item;
                    continue;
                }

                // An armband with no case here keeps its incoming race number, but still becomes
                // the previous item for the next one.
                switch (item.Armband)
                {
                    case Armbands.White:
                        // An inner lane always opens a new pair.
                        item.StartNumber = previousResult.StartNumber + 1;
                        break;
                    case Armbands.Red:
                        // A red entry joins the pair only when the white entry just before it is
                        // that pair's inner skater.
                        if (previousResult.Armband == Armbands.White)
                            {item.StartNumber = previousResult.StartNumber;}
                        else { item.StartNumber = previousResult.StartNumber + 1; }
                        break;
                    case Armbands.Yellow:
                    // In a quad race the yellow and blue skaters start with the pair numbered just
                    // before them, so they share that number.
                    case Armbands.Blue:
                        item.StartNumber = previousResult.StartNumber;
                        break;
                }

                previousResult = item;

            }
        }

        /// <summary>
        /// Matching ignores case through ToLower. Any unrecognised text, for example "open", maps
        /// to Men. A null gender throws NullReferenceException.
        /// </summary>
        private Categories GetCategory(string individualCompetitionGender)
        {
            switch (individualCompetitionGender.ToLower())
            {
                case "ladies":
                    return Categories.Women;
                case "men":
                    return Categories.Men;
                case "mixed":
                    return Categories.Mixed;
                default:
                    return Categories.Men;
            }
        }

        private async Task<int> SaveCompetitors(IDbContext context, Event skatingEvent, VitesseSkater[] skaters)
        {
            //Load all relevant info 
            await context.Set<Skater>().Include(x => x.ExternalPersonIds).LoadAsync();
            // Loads the event's existing competitors into the context before the loop runs.
            await context.Set<IndividualCompetitor>().Where(x => x.EventId == skatingEvent.EventId).LoadAsync();
            // FindAsync on this set checks entities already tracked by the context, including ones
            // added earlier in this loop, before it queries the database. A repeated AgeClass in
            // one batch therefore reuses the category that was just added.
            var ageCategorySet = context.Set<AgeCategory>();

            foreach (var vSkater in skaters)
            {
                // find skater, else create
                // find by SRid
                var id = vSkater.SrId.ToString();
                // Skaters are matched on their external id with source "ssr", compared as the
                // string form of SrId.
                var skater = await context.Set<Skater>().FirstOrDefaultAsync(x => x.ExternalPersonIds.Any(ex => ex.Source == "ssr" && ex.Identifier == id));

                if (skater == null)
                {
                    // A new skater is active and carries the "ssr" id, so a later import finds
                    // this row again.
                    skater = new Skater
                    {
                        IsActive = true
                    };
                    skater.ExternalPersonIds.Add(new ExternalPersonId { Source = "ssr", Identifier = id });
                    context.Set<Skater>().Add(skater);
                }

                //update info
                skater.FirstName = vSkater.GivenName;
                // Name and gender are overwritten on every import, for existing skaters too. A
                // Male value of false is stored as Female.
                skater.LastName = vSkater.FamilyName;
                skater.Gender = vSkater.Male ? Genders.Male : Genders.Female;

                // An empty or missing AgeClass leaves the skater's current age category unchanged.
                if (!String.IsNullOrEmpty(vSkater.AgeClass))
                {
                    // The AgeClass string is the key for the lookup. A missing category is created
                    // with that string as both code and name.
                    var ageCategory = await ageCategorySet.FindAsync(vSkater.AgeClass);
                    if (ageCategory == null)
                    {
                        ageCategory = new AgeCategory { Code = vSkater.AgeClass, Name = vSkater.AgeClass };
                        ageCategorySet.Add(ageCategory);
                    }

                    skater.AgeCategory = ageCategory;
                }

                // The country is replaced on every import with a new Country built from the file's
                // country value.
                skater.Country = new Country(vSkater.Country);

                // Competitors are keyed by CNR, the skater's number in the file, within this
                // event. An existing competitor is relinked to the skater matched above.
                var competitor = await context.Set<IndividualCompetitor>().FirstOrDefaultAsync(x => x.CNR == vSkater.Number && x.EventId == skatingEvent.EventId);

                if (competitor == null)
                {
                    competitor = new IndividualCompetitor
                    {
                        CNR = vSkater.Number,
                        Event = skatingEvent
                    };

                    context.Set<IndividualCompetitor>().Add(competitor);
                }
                competitor.Skater = skater;
            }

            // All skaters, age categories and competitors of the batch are written in one save.
            return await context.SaveChangesAsync();
        }

        #endregion

        #region SaveVitesseCompetitionsCommand

        public async Task<int> HandleAsync(SaveVitesseCompetitionsCommand command)
        {
            // Sums the rows saved by each competition, so a competition that already existed adds
            // nothing unless other changes were pending.
            var resultCount = 0;

            using (var context = _db.GetDbContext())
            {
                // Get the event
                var skatingEvent = await context.Set<DAL.Entities.Event>().FirstAsync(x => x.EventId == command.EventId);

                // Loop competitions, return count of affected competitions
                foreach (var competition in command.Competitions)
                {
                    // Competition types other than these three are skipped and add nothing to the
                    // count.
                    switch (competition)
                    {
                        case IndividualVitesseCompetition individualCompetition:
                            resultCount += await SaveIndividualCompetition(context, skatingEvent, individualCompetition);
                            break;
                        case MassStartVitesseCompetition massStartCompetition:
                            resultCount += await SaveMassStartCompetition(context, skatingEvent, massStartCompetition);
                            break;
                        case TeamVitesseCompetition teamCompetition:
                            resultCount += await SaveTeamCompetition(context, skatingEvent, teamCompetition);
                            break;
                    }
                }
                return resultCount;
            }
        }

        #endregion

        #region SaveVitesseIndividualRacesCommand

        public async Task<int> HandleAsync(SaveVitesseIndividualRacesCommand command)
        {
            // get context and competition

            using (var context = _db.GetDbContext())
            {
                // Throws when the competitions import has not created this schedule number for the
                // event.
                var competition = context.Set<Competition>().First(x => x.EventId == command.EventId && x.ScheduleNumber == command.ScheduleNr);

                // get all the skaters, with result
                var startList = new List<IndividualResult>();
                // Loads all of the event's competitors once, so each CNR lookup in the loop runs
                // in memory.
                var competitors = await context.Set<IndividualCompetitor>().Where(x => x.EventId == competition.EventId).ToListAsync();

                // A race can hold an inner and an outer skater. Quad value 2 turns white and red
                // into yellow and blue. StartNumber briefly holds the race number until
                // DistributeStartNumbers replaces it.
                foreach (var race in command.Races)
                {
                    if (race.Inner != null)
                    {
                        // First() throws when the inner skater's number was never imported as a
                        // competitor of this event.
                        startList.Add(new IndividualResult
                        {
                            CompetitionId = competition.CompetitionId,
                            CompetitorId = competitors.First(x => x.CNR == race.Inner.Number).CompetitorId,
                            Armband = race.Quad == 2 ? Armbands.Yellow : Armbands.White,
                            StartNumber = race.Number,
                        });
                    }

                    if (race.Outer != null)
                    {
                        startList.Add(new IndividualResult
                        {
                            CompetitionId = competition.CompetitionId,
                            CompetitorId = competitors.First(x => x.CNR == race.Outer.Number).CompetitorId,
                            Armband = race.Quad == 2 ? Armbands.Blue : Armbands.Red,
                            StartNumber = race.Number
                        });
                    }
                }

                // A competition result whose competitor is missing from the new start list is
                // deleted. This removal is queued before the listed results are updated.
                var competitorIds = startList.Select(x => x.CompetitorId).ToList();
                var unusedResult = await context.Set<IndividualResult>().Where(x => x.CompetitionId == competition.CompetitionId && !competitorIds.Contains(x.CompetitorId)).ToListAsync();
                context.Set<IndividualResult>().RemoveRange(unusedResult);

                // Renumbering has to happen before the loop below, which copies the final numbers
                // onto saved rows.
                DistributeStartNumbers(startList);

                foreach (var individualResult in startList)
                {
                    // Upserts on competition and competitor. An existing row only has its armband
                    // and start number changed, and its other fields stay as they are.
                    var savedResult = await context.Set<IndividualResult>().FirstOrDefaultAsync(x => x.CompetitionId == individualResult.CompetitionId && x.CompetitorId == individualResult.CompetitorId);
                    if (savedResult == null)
                    {
                        context.Set<IndividualResult>().Add(individualResult);
                    }
                    else
                    {
                        savedResult.Armband = individualResult.Armband;
                        savedResult.StartNumber = individualResult.StartNumber;
                    }
                }

                return await context.SaveChangesAsync();
            }

        }
        #endregion

        #region SaveVitesseTeamRacesCommand

        /// <summary>
        /// Runs in two passes with a save in between. The first pass creates or finds each team and
        /// clears its members. The second pass adds the members again in file order. Only the
        /// second save's count is returned.
        /// </summary>
        private async Task<int> SaveVitesseTeams(IDbContext context, Competition competition, VitesseTeam[] vTeams)
        {
            // Get all TeamCompetitors of this event
            var teams = await context.Set<TeamCompetitor>().Where(x => x.EventId == competition.EventId).ToListAsync();
            var competitors = await context.Set<IndividualCompetitor>().Where(x => x.EventId == competition.EventId).ToListAsync();

            foreach (var v_team in vTeams)
            {
                var cnr = GenerateTeamNumber(competition.ScheduleNumber, v_team.Number);
                var team = teams.FirstOrDefault(x => x.CNR == cnr);

                if (team == null)
                {
                    team = new TeamCompetitor
                    {
                        CNR = cnr,
                        EventId = competition.EventId,
                        Name = v_team.Name
                    };
                    // Adding to the local list as well lets the second pass and repeated team
                    // numbers find a team that is not yet saved.
                    teams.Add(team);
                    context.Set<TeamCompetitor>().Add(team);
                }

                // The loop breaks after the first skater, so only that skater's country is used,
                // and only when the team has none yet. A team with no skaters keeps its current
                // country and category.
                foreach (var vSkater in v_team.Skaters)
                {
                    // We need country
                    if (team.Country == null)
                    {
                        team.Country = new Country(vSkater.Country);
                    }

                    team.Category = competition.Category;
                    break;
                }

                // Remove any members
                context.Set<TeamMember>().RemoveRange(team.Members);
                // Clearing the collection as well keeps the in-memory team empty before the second
                // pass adds members again.
                team.Members.Clear();
            }

            //Save changes
            await context.SaveChangesAsync();

            // Assign members
            foreach (var v_team in vTeams)
            {
                // Finds the team again by the same generated CNR. Every team was created or found
                // in the first pass, so First() succeeds here.
                var cnr = GenerateTeamNumber(competition.ScheduleNumber, v_team.Number);
                var team = teams.First(x => x.CNR == cnr);
                // Member numbers follow the order of skaters in the file, starting at 1.
                for (int i = 0; i < v_team.Skaters.Count; i++)
                {
                    var vSkater = v_team.Skaters[i];

                    // Throws when a team skater's number was never imported as an individual
                    // competitor of the event.
                    var member = competitors.First(x => x.CNR == vSkater.Number);
                    team.Members.Add(new TeamMember
                    {
                        Competitor = member,
                        TeamCompetitor = team,
                        Number = i + 1
                    });
                }
            }

            return await context.SaveChangesAsync();
        }

        public async Task<int> HandleAsync(SaveVitesseTeamRacesCommand command)
        {
            // Collects every team that is crossing or finishing in any race, so SaveVitesseTeams
            // and the removal below see the full list.
            var vTeams = command.Races
                .Where(x => x.Crossing != null)
                .Select(x => x.Crossing).ToList();
            vTeams.AddRange(command.Races.Where(x => x.Finishing != null)
                .Select(x => x.Finishing).ToList());

            using (var context = _db.GetDbContext())
            {
                // get relevant instances
                var competition = context.Set<Competition>().First(x => x.EventId == command.EventId && x.ScheduleNumber == command.ScheduleNr);

                // Add or remove teams
                await SaveVitesseTeams(context, competition, vTeams.ToArray());

                // Create or update race
                var teamNumbers = vTeams.Select(x => GenerateTeamNumber(competition.ScheduleNumber, x.Number)).ToList();
                // Deletes this competition's team results whose team CNR is not in the new list,
                // matching through the competitor's CNR.
                var unusedResult = await context.Set<TeamResult>().Where(x => x.CompetitionId == competition.CompetitionId && !teamNumbers.Contains(x.Competitor.CNR)).ToListAsync();
                context.Set<TeamResult>().RemoveRange(unusedResult);

                // Loaded after SaveVitesseTeams has saved, so teams created there already carry
                // their database CompetitorId.
                var teams = await context.Set<TeamCompetitor>().Where(x => x.EventId == competition.EventId).ToListAsync();
                foreach (var vRace in command.Races)
                {
                    if (vRace.Crossing != null)
                    {
                        var cnr = GenerateTeamNumber(competition.ScheduleNumber, vRace.Crossing.Number);
                        // Results are looked up by the team's generated CNR through the Competitor
                        // navigation property, not by CompetitorId.
                        var result = await context.Set<TeamResult>().FirstOrDefaultAsync(x => x.CompetitionId == competition.CompetitionId && x.Competitor.CNR == cnr);

                        if (result == null)
                        {
                            result = new TeamResult
                            {
                                CompetitionId = competition.CompetitionId,
                                CompetitorId = teams.First(x => x.CNR == cnr).CompetitorId
                            };

                            context.Set<TeamResult>().Add(result);
                        }

                        // Both teams of a race share the race number. The crossing team gets the
                        // inner (white) armband and the finishing team gets the outer (red) one. Team races
                        // are not renumbered.
                        result.StartNumber = vRace.Number;
                        result.Armband = Armbands.White;
                    }

                    if (vRace.Finishing != null)
                    {
                        var cnr = GenerateTeamNumber(competition.ScheduleNumber, vRace.Finishing.Number);
                        var result = await context.Set<TeamResult>().FirstOrDefaultAsync(x => x.CompetitionId == competition.CompetitionId && x.Competitor.CNR == cnr);

                        if (result == null)
                        {
                            result = new TeamResult
                            {
                                CompetitionId = competition.CompetitionId,
                                CompetitorId = teams.First(x => x.CNR == cnr).CompetitorId
                            };

                            context.Set<TeamResult>().Add(result);
                        }

                        result.StartNumber = vRace.Number;
                        result.Armband = Armbands.Red;
                    }
                }

                // Return outcome
                return await context.SaveChangesAsync();
            }
        }


        #endregion

        #region SaveVitesseMassStartRacesCommand

        /// <summary>
        /// Makes the competition's mass start results match the start list: each skater (an event
        /// competitor with that CNR) gets the race number as start number and the helmet as cap
        /// number; results of competitors no longer listed are deleted.
        /// </summary>
        public async Task<int> HandleAsync(SaveVitesseMassStartRacesCommand command)
        {
            // A using declaration, so the context is disposed when the method returns.
            using var context = _db.GetDbContext();
            var competition = context.Set<Competition>().First(x => x.EventId == command.EventId && x.ScheduleNumber == command.ScheduleNr);
            var competitors = await context.Set<IndividualCompetitor>().Where(x => x.EventId == competition.EventId).ToListAsync();
            // Loads all existing results once, so matching and the final removal happen in memory.
            var results = await context.Set<MassStartResult>().Where(x => x.CompetitionId == competition.CompetitionId).ToListAsync();

            var competitorIds = new List<int>();
            // Start list entries without a skater are skipped.
            foreach (var race in command.Races.Where(x => x.Skater != null))
            {
                // Throws when the skater's number was never imported as a competitor of this
                // event.
                var competitorId = competitors.First(x => x.CNR == race.Skater.Number).CompetitorId;
                competitorIds.Add(competitorId);
                var result = results.FirstOrDefault(x => x.CompetitorId == competitorId);
                if (result == null)
                {
                    result = new MassStartResult { CompetitionId = competition.CompetitionId, CompetitorId = competitorId };
                    // Adding to the local list as well means a skater listed twice reuses one
                    // result, and the removal below sees the new row.
                    results.Add(result);
                    context.Set<MassStartResult>().Add(result);
                }

                // Start number and cap number are overwritten on every import.
                result.StartNumber = race.Number;
                result.CapNumber = race.Helmet;
            }

            // Every result whose competitor was not listed is deleted. New rows are kept because
            // their ids were collected above.
            context.Set<MassStartResult>().RemoveRange(results.Where(x => !competitorIds.Contains(x.CompetitorId)));
            return await context.SaveChangesAsync();
        }

        #endregion

        #region SaveVitesseEventFileCommand

        /// <summary>
        /// Imports a whole event file: competitors, then competitions, then each race's start list.
        /// Returns the sum of the rows written by these steps.
        /// </summary>
        public async Task<int> HandleAsync(SaveVitesseEventFileCommand command)
        {
            // Reads and parses the file at the given path before any database work starts.
            var eventFile = await VitesseReader.ReadEventFileAsync(command.EventFilePath);
            // Competitors come first, because every race step looks them up by CNR.
            var count = await HandleAsync(new SaveVitesseCompetitorsCommand(command.EventId, eventFile.Skaters.ToArray()));
            // Competitions are created before start lists, because each race handler finds its
            // competition with First().
            count += await HandleAsync(new SaveVitesseCompetitionsCommand(command.EventId, eventFile.Races.ToArray()));
            // Each handler below opens its own context, so it sees the rows saved by the steps
            // before it.
            foreach (var race in eventFile.Races)
            {
                // The race type picks the handler. Any other type adds 0 and imports no start
                // list.
                count += race switch
                {
                    IndividualVitesseCompetition individual => await HandleAsync(new SaveVitesseIndividualRacesCommand(command.EventId, individual.Id, individual.StartList.ToArray())),
                    TeamVitesseCompetition team => await HandleAsync(new SaveVitesseTeamRacesCommand(command.EventId, team.Id, team.StartList.ToArray())),
                    MassStartVitesseCompetition massStart => await HandleAsync(new SaveVitesseMassStartRacesCommand(command.EventId, massStart.Id, massStart.StartList.ToArray())),
                    _ => 0
                };
            }

            // The total adds up the counts returned by each step, including rows deleted or
            // updated.
            return count;
        }

        #endregion
    }
}
