using Newtonsoft.Json.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Commands;
using FenraTor.ImportExport.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace FenraTor.ImportExport.CommandHandlers {
    public partial class ApiObjectSyncHandler :
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiEventCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiCompetitorListCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveStartListCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveTeamStartListCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiOfficialsCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiCompetitionCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiTrackCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiSkaterCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiRecordListCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiTeamRecordListCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiTeamListCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiIndividualResultsCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiConditionsCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveMsStartListCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveApiMassStartResultsCommand>,
        Infrastructure.Interfaces.IAppAsyncCommandHandler<SaveFinishPhotoListCommand> {
        /// <summary>
        /// Syncs one individual start list into its competition: entries whose CNR is no longer
        /// listed are deleted, listed entries get the new start number and armband, and unmatched
        /// CNRs are added. Nothing is written until every check below has passed.
        /// </summary>
        public async Task<int> HandleAsync(SaveStartListCommand command) {
            using (IDbContext db = this._db.GetDbContext()) {
                Competition? competition = await db.Set<Competition>().FirstOrDefaultAsync(x => x.ScheduleNumber == command.ScheduleNumber && x.Event.IsuId == command.IsuId);
                if (competition == null) {
                    throw new ArgumentException($"Could not find competition: <event: {command.IsuId},  scheduleNumber: {command.ScheduleNumber}>. You may need to download/create competition");
                }

                List<Competitor> competitorList = await db.Set<Competitor>().Where(x => x.Event.IsuId == command.IsuId).ToListAsync();
                foreach (var startListItem in command.StartList) {
                    // Every CNR must belong to a competitor already stored for this event, so the
                    // later First lookup for new entries cannot fail.
                    if (competitorList.All(x => x.CNR != startListItem.Cnr)) {
                        throw new ArgumentException($"Could not find competitor: <event:{command.IsuId}, cnr: {startListItem.Cnr}. You may need to download/create the competitor");
                    }
                }

                // Any result with a non-null Status counts as a recorded result. Once one exists,
                // the whole start list is refused rather than partly applied.
                if (await db.Set<IndividualResult>().AnyAsync(x => x.CompetitionId == competition.CompetitionId && x.Status != null)) {
                    throw new ArgumentException($"Cannot download startlist <event: {command.IsuId}, scheduleNumber: {command.ScheduleNumber}>. The competition already contain active results");
                }

                var competitingCnrs = command.StartList.Select(x => x.Cnr);
                // An empty start list matches every stored entry here, so all entries of the
                // competition are removed.
                var individualResults = await db.Set<IndividualResult>().Where(x => x.CompetitionId == competition.CompetitionId && !competitingCnrs.Contains(x.Competitor.CNR)).ToListAsync();
                db.Set<IndividualResult>().RemoveRange(individualResults);
                var updatedEntries = await db.Set<IndividualResult>().Where(x => x.CompetitionId == competition.CompetitionId && competitingCnrs.Contains(x.Competitor.CNR)).ToListAsync();

                foreach (var result in updatedEntries) {
                    // If the start list repeats a CNR, only the first occurrence supplies the
                    // armband and start number.
                    var startListEntry = command.StartList.First(x => x.Cnr == result.Competitor.CNR);
                    result.Armband = startListEntry.Armband;
                    result.StartNumber = startListEntry.StartNumber;
                }
                // Only CNRs without an existing entry get a new row. Any CNR repeated in the start
                // list gets one row per occurrence.
                foreach (var entry in command.StartList.Where(x => updatedEntries.All(y => y.Competitor.CNR != x.Cnr))) {
                    var competitor = competitorList.First(x => x.CNR == entry.Cnr);
                    var newEntry = new IndividualResult {
                        CompetitionId = competition.CompetitionId,
                        StartNumber = entry.StartNumber,
                        Armband = entry.Armband,

                        Competitor = competitor,
                    };
                    db.Set<IndividualResult>().Add(newEntry);
                }
                // Removals, updates and additions are saved in one call and the count of affected
                // rows is returned.
                return await db.SaveChangesAsync();
            }
        }
#if OTHER_API_VERSION // another version's handler: reads members the commands/entities lack
        /// <summary>
        /// Team version of the start list sync. Here, a team missing from the stored results gets a
        /// new Team with all its members as well as a TeamResult.
        /// </summary>
        public async Task<int> HandleAsync(SaveTeamStartListCommand command) {
            using (IDbContext db = this._db.GetDbContext()) {
                Competition? competition = await db.Set<Competition>().FirstOrDefaultAsync(x => x.ScheduleNumber == command.ScheduleNumber && x.Event.IsuId == command.IsuId);
                if (competition == null) {
                    throw new ArgumentException($"Could not find competition: <event: {command.IsuId},  scheduleNumber: {command.ScheduleNumber}>. You may need to download/create competition");
                }

                List<TeamCompetitor> competitorList = await db.Set<TeamCompetitor>().Where(x => x.Team.Event.IsuId == command.IsuId).ToListAsync();
                foreach (var startListItem in command.TeamStartList) {
                    foreach (var teamMember in startListItem.TeamMembers) {
                        // The message shows the team's Cnr, not the ISU number of the member that
                        // was not found.
                        if (competitorList.All(x => x.Skater.ISUBiography.ISUNumber != teamMember.IsuNumber)) {
                            throw new ArgumentException($"Could not find competitor: <event:{command.IsuId}, cnr: {startListItem.Cnr}. You may need to download/create the competitor");
                        }
                    }
                    // Teams must list exactly 16 members. This check runs after the member lookup,
                    // so an unknown member is reported before a wrong count.
                    if (startListItem.TeamMembers.Length != 16) {
                        throw new ArgumentException ($"Invalid team members");
                    }
                }

                // Same rule as for individual results: a TeamResult with a non-null Status blocks
                // the whole download.
                if (await db.Set<TeamResult>().AnyAsync(x => x.CompetitionId == competition.CompetitionId && x.Status != null)) {
                    throw new ArgumentException($"Cannot download startlist <event: {command.IsuId}, scheduleNumber: {command.ScheduleNumber}>. The competition already contain active results");
                }

                var competingIsuNumbers = command.TeamStartList.Select(x => x.Cnr);
                // Stored results are matched by their own CNR here, but new teams below are chosen
                // by Team.ISUNumber. These only line up when both hold the team's Cnr, as rows
                // created by this method do.
                var teamResults = await db.Set<TeamResult>().Where(x => x.CompetitionId == competition.CompetitionId && !competingIsuNumbers.Contains(x.CNR)).ToListAsync();
                db.Set<TeamResult>().RemoveRange(teamResults);
                var updatedEntries = await db.Set<TeamResult>().Where(x => x.CompetitionId == competition.CompetitionId && competingIsuNumbers.Contains(x.CNR)).ToListAsync();

                foreach (var result in updatedEntries) {
                    var startListEntry = command.TeamStartList.First(x => x.Cnr == result.CNR);
                    result.Armband = startListEntry.Armband;
                    result.StartNumber = startListEntry.StartNumber;
                }

                // An entry counts as existing only when its Team's ISUNumber equals the listed
                // Cnr; every other listed team gets a new Team.
                foreach (var team in command.TeamStartList.Where(x => updatedEntries.All(y => y.Team.ISUNumber != x.Cnr))) {
                    Team newTeam = new() {
                        EventId = competition.EventId,
                        Ranking = team.RankingBeforeCompetition??0,
                        Event = competition.Event,
                        Name = team.Name,
                        ISUNumber = team.Cnr,
                        ISUMembershipId = 1,
                        Status = null,
                        
                    };
                    foreach (var member in team.TeamMembers) {
                        // First cannot throw here because the loop above already confirmed that
                        // every member's ISU number exists among this event's team competitors.
                        var competitor = competitorList.First(x => x.Skater.ISUBiography.ISUNumber == member.IsuNumber);
                        TeamMember teamMember = new() {
                            Team = newTeam,
                            DisciplineId = competitor.DisciplineId,
                            Discipline = competitor.Discipline,
                            IsMainMember = member.IsMainMember == "1",
                            Role = member.Role,
                            Skater = competitor.Skater,
                            SkaterId = competitor.SkaterId,
                            TeamMemberId = default,
                            ExternalTeamMemberId = null,
                            Gender = member.Gender,
                            SkaterName = $"{member.LastName}, {member.FirstName}",
                            StatusString = "Checked",
                            TeamId = newTeam.TeamsId
                        };
                        newTeam.Teammembers.Add(teamMember);
                    }
                    

                    TeamResult result = new() {
                        CompetitionId = competition.CompetitionId,
                        CNR = team.Cnr,
                        Armband = team.Armband,
                        StartNumber = team.StartNumber,
                        Team = newTeam,
                        TeamName = team.Name
                    };
                    db.Set<TeamResult>().Add(result);
                }
                return await db.SaveChangesAsync();
            }
        }
#endif
    }
}
