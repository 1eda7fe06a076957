using System.Data.Entity;
using FenraTor.ImportExport.Commands;
using System.Linq;
using System.Threading.Tasks;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using System;
using FenraTor.ImportExport.Models;
using FenraTor.DAL.Abstract;

namespace FenraTor.ImportExport.CommandHandlers
{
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
		public async Task<int> HandleAsync(SaveMsStartListCommand command)
		{
			using (var db = _db.GetDbContext())
			{
				var competition = await db.Set<Competition>()
				   .FirstOrDefaultAsync(x => x.ScheduleNumber == command.ScheduleNumber &&
					   x.Event.IsuId == command.IsuId);
				if (competition == null)
				{
					throw new ArgumentException($"Could not find competition: <event: {command.IsuId}," +
						$"  scheduleNumber: {command.ScheduleNumber}>. You may need to download/create competition");
				}

				var competitors = await db.Set<Competitor>()
					.Where(x => x.Event.IsuId == command.IsuId).ToListAsync();

				foreach(var startListItem in command.StartList)
				{
					// Every CNR is checked before any change, so one unknown skater rejects the
					// whole list and leaves the stored entries untouched.
					if(competitors.All(x => x.CNR != startListItem.Cnr))
					{
						throw new ArgumentException($"Could not find competitor: <event:{command.IsuId}," +
							$" cnr: {startListItem.Cnr}. You may need to download/create the competitor");
					}
				}

				// Any entry with a non-null Status counts as recorded results. The whole start
				// list is refused then, so results are never removed or renumbered.
				if(await db.Set<MassStartResult>().AnyAsync(x => x.CompetitionId == competition.CompetitionId
						 && x.Status != null))
				{
					throw new ArgumentException($"Cannot download startlist <event: {command.IsuId}," +
						$" scheduleNumber: {command.ScheduleNumber}>. The competition already contain active results");

				}

				// This query is deferred and gets translated into the IN filters of both queries
				// below.
				var competitingCnrs = command.StartList.Select(x => x.Cnr);
				var updatedEntries = await db.Set<MassStartResult>().Where(x => x.CompetitionId == competition.CompetitionId
						 && !competitingCnrs.Contains(x.Competitor.CNR)).ToListAsync();
				// Entries for skaters missing from the new list are removed. An empty list removes
				// every entry of the competition. The removal only takes effect at
				// SaveChangesAsync.
				db.Set<MassStartResult>().RemoveRange(updatedEntries);

				var exsitingEntries = (await db.Set<MassStartResult>().Where(x => x.CompetitionId == competition.CompetitionId
						 && competitingCnrs.Contains(x.Competitor.CNR)).ToListAsync());
				foreach(var result in exsitingEntries)
				{
					// If a CNR appears twice in the list, only the first item's numbers are used.
					var updateInfo = command.StartList.First(x => x.Cnr == result.Competitor.CNR);
					result.CapNumber = updateInfo.CapNumber;
					result.StartNumber = updateInfo.StartNumber;
				}

				// Only CNRs without a stored entry get a new one. A duplicated new CNR is added
				// twice.
				foreach (var entry in command.StartList.Where(x => !exsitingEntries.Any(y => y.Competitor.CNR == x.Cnr)))
				{
					// This cannot fail, because the check above confirmed every CNR exists.
					var competitor = competitors.First(x => x.CNR == entry.Cnr);
					var result = new MassStartResult()
					{
						CompetitionId = competition.CompetitionId,
						StartNumber = entry.StartNumber,
						CapNumber = entry.CapNumber,
						Competitor = competitor
					};

					db.Set<MassStartResult>().Add(result);
				}

				// Removals, updates and additions are written together in one save.
				return await db.SaveChangesAsync();
			}
		}

#if OTHER_API_VERSION // another version's handler: reads members the commands/entities lack
		public async Task<int> HandleAsync(SaveApiMassStartResultsCommand command)
		{
			using (var db = _db.GetDbContext())
			{
				var competition = await db.Set<Competition>()
				   .FirstOrDefaultAsync(x => x.ScheduleNumber == command.ScheduleNumber &&
					   x.Event.IsuId == command.IsuId);
				if (competition == null)
				{
					throw new ArgumentException($"Could not find competition: <event: {command.IsuId}," +
						$"  scheduleNumber: {command.ScheduleNumber}>. You may need to download/create competition");
				}

				var competitors = await db.Set<Competitor>().Where(x => x.Event.IsuId == command.IsuId).ToListAsync();
				// An event with no competitors is rejected, even before the clock is looked up.
				if (competitors.Count == 0)
				{
					throw new ArgumentException($"Could not find competitors: <event: {command.IsuId}>." +
						$" You may need to download/create competitors");
				}

				var clock = await db.Set<Clock>().FirstOrDefaultAsync(x => x.StartTime == command.AbsoluteStartTime);
				// The clock is found by exact start time. Every result in this command is tied to
				// that one clock.
				if (clock?.StartTime == null)
				{
					throw new ArgumentException($"Could not find start time: <event: {command.IsuId}," +
						$"  comp_no: {command.ScheduleNumber}, start_time : {command.AbsoluteStartTime}." +
						$" You may need to download/create clock");
				}

				var results = await db.Set<MassStartResult>()
					.Where(x => x.CompetitionId == competition.CompetitionId).ToListAsync();
				foreach (var item in command.Results)
				{
					// Entries are matched by both start number and cap number, not by CNR. First
					// throws if no stored entry has that pair, and nothing is saved then.
					var result = results.First(x => x.StartNumber == item.StartNumber && x.CapNumber == item.CapNumber);
					result.Clock = clock;

					// Items with this status only set PlaceSecondary. Their main place, status,
					// laps and times keep their stored values.
					if(item.CompetitorStatus == FenraTor.DAL.Abstract.ResultStatus.Status)
					{
						result.PlaceSecondary = item.Place;
						continue;
					}

					result.PlaceMain = item.Place;
					result.Status = item.CompetitorStatus;
					result.Laps = item.Laps;
					result.LapTime = item.LapTime;
					result.LastLapTime = item.LastLapTime;
					result.TotalTime = item.TotalTime;
				}

				return await db.SaveChangesAsync();
			}
		}
#endif
	}
}
