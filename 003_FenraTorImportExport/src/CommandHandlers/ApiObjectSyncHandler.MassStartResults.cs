using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using FenraTor.API.Model;
using FenraTor.API.Model.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.ImportExport.Commands;

namespace FenraTor.ImportExport.CommandHandlers
{
	public partial class ApiObjectSyncHandler:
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
		/// Mass-start import: adds, updates or deletes results and laps for one competition so they
		/// match the command.
		/// </summary>
		public async Task<int> HandleAsync(SaveApiMassStartResultsCommand command)
		{
			var updated = 0;
			using var db = _db.GetDbContext();

			var competition = await db.Set<Competition>().FirstOrDefaultAsync(x =>
				x.ScheduleNumber == command.ScheduleNumber && x.Event.IsuId == command.IsuId);
			if (competition is null)
			{
				throw new ArgumentException($"Could not find competition: <event: {command.IsuId},  scheduleNumber: {command.ScheduleNumber}>. You may need to download/create competition");
			}

			var competitors = await db.Set<Competitor>().Where(x => x.Event.IsuId == command.IsuId).ToListAsync();

			foreach (var result in command.Results)
			{
				// Every CNR is checked before any change is made, so an unknown competitor aborts
				// the whole import with nothing saved.
				if (competitors.All(x => x.CNR != result.Cnr))
				{
					throw new ArgumentException($"Could not find competitor: <event:{command.IsuId}, cnr: {result.Cnr}. You may need to download/create the competitor");
				}
			}

			// All imported results share one clock, found by name and created on first use so
			// repeated imports do not add more clocks.
			var clock = await db.Set<Clock>().FirstOrDefaultAsync(x => x.Name == "API-IMPORT-CLOCK");
			if (clock is null)
			{
				clock = new Clock
				{
					Name = "API-IMPORT-CLOCK",
					ClockType = ClockTypes.Manual,
					Priority = 1
				};
				db.Set<Clock>().Add(clock);
			}

			var cnrs = command.Results.Select(x => x.Cnr).ToList();
			var entities = await db.Set<MassStartResult>()
								  .Include(x => x.Competitor)
								  .Include(x => x.ClockResults)
								  .Include(x => x.Laps)
								  .Where(x => x.CompetitionId == competition.CompetitionId)
								  .ToListAsync();
			// Stored results whose competitor CNR is absent from the import are deleted, so after
			// saving the competition holds exactly the imported competitors.
			var toRemove = entities.Where(x => !cnrs.Contains(x.Competitor.CNR)).ToList();
			db.Set<MassStartResult>().RemoveRange(toRemove);

			for (var index = 0; index < command.Results.Length; index++)
			{
				var apiResult = command.Results[index];
				var result = entities.FirstOrDefault(x => x.Competitor.CNR == apiResult.Cnr);
				if (result is null)
				{
					result = new MassStartResult
					{
						Competition = competition,
						Competitor = competitors.FirstOrDefault(x => x.CNR == apiResult.Cnr)
					};

					db.Set<MassStartResult>().Add(result);
				}

				// A missing cap number is stored as 0.
				result.CapNumber = apiResult.CapNumber ?? default(int);
				// The start number comes from the position in the import rather than from the
				// service: the third result always gets start number 3.
				result.StartNumber = index + 1;
				result.Rank = apiResult.Rank;
				result.Status = (ResultStatus?)apiResult.Status;
				result.Time = apiResult.Time;

				// Laps are matched by number after casting to decimal; stored laps whose number is
				// not in the imported list are deleted.
				var lapsToRemove = result.Laps.Where(x => apiResult.Laps.All(y => (decimal)y.Number != x.Number)).ToList();
				db.Set<Lap>().RemoveRange(lapsToRemove);

				foreach (var apiLap in apiResult.Laps)
				{
					var lap = result.Laps.FirstOrDefault(x => x.Number == (decimal)apiLap.Number);
					if (lap is null)
					{
						lap = new Lap {Number = (decimal)apiLap.Number, Result = result};
						db.Set<Lap>().Add(lap);
					}

					lap.PassageTime = apiLap.PassageTime;
					lap.Time = apiLap.Time;
				}
			}

			// The results and the new clock are saved first, so the clock results written next can
			// refer to stored keys. The return value adds up the rows changed by both saves.
			updated += await db.SaveChangesAsync();
			updated += await UpdateClockResult(db, competition.CompetitionId, clock, command.Results);

			return updated;
		}

#if OTHER_API_VERSION // another version's handler: reads members the commands/entities lack
		/// <summary>
		/// Record import for one track; an unknown track returns 0 and changes nothing.
		/// </summary>
		public async Task<int> Handle(SaveApiRecordListCommand command)
		{
			var updated = 0;
			using var db = _db.GetDbContext();
			{
				var track = await db.Set<Track>().FirstOrDefaultAsync(x => x.Event.IsuId == command.IsuId && x.TrackNumber == command.TrackNumber);

				if (track is null)
				{
					return 0;
				}

				var cnrs = command.Records.Select(x => x.Cnr).ToList();
				var entities =
					await db
					  .Set<OfficialRecord>()
					  .Include(x => x.Skater)
					  .Where(x => x.Track.TrackId == track.TrackId)
					  .ToListAsync();
				// Records for skaters missing from the import are deleted, matched by skater CNR.
				var toRemove = entities.Where(x => !cnrs.Contains(x.Skater.CNR)).ToList();
				db.Set<OfficialRecord>().RemoveRange(toRemove);

				foreach (var apiRecord in command.Records)
				{
					// Skaters are searched across the whole database, not per event. A missing
					// skater throws before anything is saved, even if removals were already
					// queued.
					var skater = await db.Set<Skater>().FirstOrDefaultAsync(x => x.CNR == apiRecord.Cnr);
					if (skater is null)
					{
						throw new ArgumentException($"Could not find skater: <event: {command.IsuId}, cnr: {apiRecord.Cnr}. You may need to download/create skater first.");
					}

					var entity = entities.FirstOrDefault(x => x.Skater.CNR == apiRecord.Cnr);

					if (entity == null)
					{
						entity = new OfficialRecord
						{
							Skater = skater,
							Track = track
						};
						db.Set<OfficialRecord>().Add(entity);
					}

					entity.Time = apiRecord.Time;
					entity.Status = apiRecord.Status;
					entity.Holder = apiRecord.Holder;
					entity.Location = apiRecord.Location;
					entity.EffectiveDate = apiRecord.EffectiveDate;
					entity.SanctionNumber = apiRecord.SanctionNumber;
				}

				updated += await db.SaveChangesAsync();
			}

			return updated;
		}
#endif
	}
}
