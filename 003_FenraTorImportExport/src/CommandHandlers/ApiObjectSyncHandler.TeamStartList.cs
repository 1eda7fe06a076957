/*
 * Brings a competition's team results into line with an incoming start list. It first checks that
 * the competition exists, that each start-list Cnr belongs to a team competitor of the event, and
 * that no result of the competition has a status yet; any failure throws before anything changes.
 * It then removes results missing from the list, copies armband and start number onto results that
 * remain, adds results for new entries, and saves everything with one call.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Commands;
using FenraTor.ImportExport.Models;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Services;

namespace FenraTor.ImportExport.CommandHandlers;

public partial class ApiObjectSyncHandler : 
  IAppAsyncCommandHandler<SaveApiEventCommand>,
  IAppAsyncCommandHandler<SaveApiCompetitorListCommand>,
  IAppAsyncCommandHandler<SaveStartListCommand>,
  IAppAsyncCommandHandler<SaveTeamStartListCommand>,
  IAppAsyncCommandHandler<SaveApiOfficialsCommand>,
  IAppAsyncCommandHandler<SaveApiCompetitionCommand>,
  IAppAsyncCommandHandler<SaveApiTrackCommand>,
  IAppAsyncCommandHandler<SaveApiSkaterCommand>,
  IAppAsyncCommandHandler<SaveApiRecordListCommand>,
  IAppAsyncCommandHandler<SaveApiTeamRecordListCommand>,
  IAppAsyncCommandHandler<SaveApiTeamListCommand>,
  IAppAsyncCommandHandler<SaveApiIndividualResultsCommand>,
  IAppAsyncCommandHandler<SaveApiConditionsCommand>,
  IAppAsyncCommandHandler<SaveMsStartListCommand>,
  IAppAsyncCommandHandler<SaveApiMassStartResultsCommand>,
  IAppAsyncCommandHandler<SaveFinishPhotoListCommand>
{
    /// <summary>
    /// Returns the count that SaveChangesAsync reports for the deletions, updates and inserts.
    /// </summary>
    public async Task<int> HandleAsync(SaveTeamStartListCommand command)
    {
        using var context = _db.GetDbContext();
        var competition = await context.Set<Competition>().FirstOrDefaultAsync(x => x.ScheduleNumber == command.ScheduleNumber && x.Event.IsuId == command.IsuId);
        if (competition is null)
        {
            throw new ArgumentException($"Could not find competition: <event: {command.IsuId},  scheduleNumber: {command.ScheduleNumber}>. You may need to download/create competition");
        }

        // All team competitors of the event are loaded once and reused, both to check the list and
        // to attach to new results.
        var added = await context.Set<TeamCompetitor>().Where(x => x.Event.IsuId == command.IsuId).ToListAsync();
        foreach (var ms in command.StartList)
        {
            if (!added.Any(x => x.CNR == ms.Cnr))
            {
                throw new ArgumentException($"Could not find team competitor: <event:{command.IsuId}, cnr: {ms.Cnr}. You may need to download/create the competitor");
            }
        }

        // A single result with a non-null Status blocks the whole start list.
        if (await context.Set<TeamResult>().AnyAsync(x => x.CompetitionId == competition.CompetitionId && x.Status != null))
        {
            throw new ArgumentException($"Cannot download startlist <event: {command.IsuId}, scheduleNumber: {command.ScheduleNumber}>. The competition already contain active results");
        }

        var competitingCnrs = command.StartList.Select(x => x.Cnr);

        // For example, with existing results for Cnrs A, B and C and a start list of A, C and D,
        // the result for B is removed here.
        var deleted = await context.Set<TeamResult>().Where(x => x.CompetitionId == competition.CompetitionId && !competitingCnrs.Contains(x.Competitor.CNR)).ToListAsync();
        context.Set<TeamResult>().RemoveRange(deleted);

        // Continuing the example, A and C are updated from their start-list entries.
        var updatedEntries = await context.Set<TeamResult>().Where(x => x.CompetitionId == competition.CompetitionId && competitingCnrs.Contains(x.Competitor.CNR)).ToListAsync();
        foreach (var result in updatedEntries)
        {
            // If the start list repeats a Cnr, the first entry for it wins.
            var streamEntry = command.StartList.First(x => x.Cnr == result.Competitor.CNR);
            result.Armband = streamEntry.Armband;
            result.StartNumber = streamEntry.StartNumber;
        }

        // Only D remains here, because the check runs against updatedEntries in memory.
        foreach (var entry in command.StartList.Where(x => !updatedEntries.Any(r => r.Competitor.CNR == x.Cnr)))
        {
            // This cannot fail, since every Cnr was checked against this list above.
            var competitor = added.First(x => x.CNR == entry.Cnr);
            var result = new TeamResult
            {
                CompetitionId = competition.CompetitionId,
                StartNumber = entry.StartNumber,
                Armband = entry.Armband,
                Competitor = competitor,
            };
            context.Set<TeamResult>().Add(result);
        }

        return await context.SaveChangesAsync();
    }
}
