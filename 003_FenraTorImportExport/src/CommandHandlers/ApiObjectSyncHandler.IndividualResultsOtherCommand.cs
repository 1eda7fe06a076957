/*
 * Saves one clock's results for a competition from API results. For each result it finds the
 * competitor's Result by CNR, then creates or updates that clock's ClockResult and makes it the
 * result's used clock result. Stored laps that are missing from the API result are removed. Each
 * API lap gets a Pulse, found by exact passage time or else created, and a ClockLap, which is
 * linked to the result's own Lap with the same number. Everything is saved in one call at the end.
 */
using FenraTor.API.Model;
using FenraTor.API.Model.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Commands;
using FenraTor.Infrastructure.Interfaces;
using System;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Clock = FenraTor.DAL.Entities.Clock;

namespace FenraTor.ImportExport.CommandHandlers
{
	public partial class ApiObjectSyncHandler :
		IAppAsyncCommandHandler<SaveApiIndividualResultsCommand>
	{
		public async Task<int> Handle(SaveApiIndividualResultsCommand command)
		{
			IApiResult[] results = command.Results;
			int competitionId = command.CompetitionId;
			Clock clock = command.Clock;

			// Loads this clock's pulses for the competition into the context before any result is
			// processed.
			await context.Set<Pulse>().Where(x => x.CompetitionId == competitionId && x.ClockId == clock.ClockId).LoadAsync();

			for (int i = 0; i < results.Length; i++)
			{
				var apiResult = results[i];
				// FirstAsync throws when no result in this competition has the competitor's CNR.
				// One unknown competitor then ends the whole command, and nothing is saved because
				// saving happens only after the loop.
				Result result = await context.Set<Result>().FirstAsync(x =>
					x.Competitor.CNR == apiResult.Cnr &&
					x.CompetitionId == competitionId);
				// ClockLaps is included because the removal step and the lap lookup by number
				// below both work on this loaded collection.
				var clockResult = await context.Set<ClockResult>().Include(x => x.ClockLaps).FirstOrDefaultAsync(x => x.ResultId == result.ResultId && x.ClockId == clock.ClockId);
				if (clockResult == null)
				{
					clockResult = new ClockResult()
					{
						ResultId = result.ResultId,
						ClockId = clock.ClockId,
					};
					context.Set<ClockResult>().Add(clockResult);
				}

				clockResult.Rank = apiResult.Rank;
				clockResult.Status = (ResultStatus?)apiResult.Status;
				clockResult.Time = apiResult.Time;
				result.UsedClockResult = clockResult;

				ClockLap[] toRemove = Array.Empty<ClockLap>();

				// A stored lap is removed when none of the API laps has its number, so stored laps
				// 1, 2, 3 against API laps 1, 2 removes lap 3. Any other result type leaves the
				// array empty and removes nothing.
				if (apiResult is ApiTeamResult teamResult)
				{
					toRemove = clockResult.ClockLaps.Where(x => teamResult.Laps.All(y => y.Number != x.Number)).ToArray();
				}
				else if (apiResult is ApiIndividualResult individualResult)
				{
					toRemove = clockResult.ClockLaps.Where(x => individualResult.Laps.All(y => y.Number != x.Number)).ToArray();
				}
				else if (apiResult is ApiMassStartResult massStartResult)
				{
					toRemove = clockResult.ClockLaps.Where(x => massStartResult.Laps.All(y => y.Number != x.Number)).ToArray();
				}

				if (toRemove.Any())
				{
					context.Set<ClockLap>().RemoveRange(toRemove);
				}

				foreach (var apiLap in apiResult.GetLaps().ToList())
				{
					// The match needs the exact raw time, so a lap whose passage time changed gets
					// a new pulse instead of updating the old one.
					Pulse pulse = await context.Set<Pulse>().FirstOrDefaultAsync(x =>
						x.CompetitionId == result.CompetitionId &&
						x.CompetitorId == result.CompetitorId &&
						x.ClockId == clock.ClockId &&
						x.RawTime == apiLap.PassageTime);
					if (pulse == null)
					{
						pulse = new Pulse
						{
							Type = PulseTypes.SingleModeLap,
							ClockId = clock.ClockId,
							CompetitorId = result.CompetitorId,
							CompetitionId = result.CompetitionId,
							RawTime = apiLap.PassageTime,
						};
						context.Set<Pulse>().Add(pulse);
					}

					pulse.RaceNumber = result.StartNumber;
					// RawData holds the passage time as invariant-culture text, so the format does
					// not depend on the machine's culture.
					pulse.RawData = apiLap.PassageTime.ToString(CultureInfo.InvariantCulture);

					ClockLap lap = null;
					if (apiLap is ApiIndividualLap individualLap)
					{
						lap = clockResult.ClockLaps.FirstOrDefault(x => x.Number == individualLap.Number);
						if (lap == null)
						{
							lap = new ClockLap()
							{
								Number = individualLap.Number,
								ClockResult = clockResult
							};
							context.Set<ClockLap>().Add(lap);
						}
					}
					else if (apiLap is ApiTeamLap teamLap)
					{
#pragma warning disable CS8603 // Возможно, возврат ссылки, допускающей значение NULL.
						lap = clockResult.ClockLaps.FirstOrDefault(x => x.Number == teamLap.Number);
#pragma warning restore CS8603 // Возможно, возврат ссылки, допускающей значение NULL.
						if (lap == null)
						{
							lap = new ClockLap()
							{
								Number = teamLap.Number,
								ClockResult = clockResult
							};
							context.Set<ClockLap>().Add(lap);
						}
					}
					else throw new ArgumentOutOfRangeException(nameof(apiLap));
#pragma warning disable CS8602 // Разыменование вероятной пустой ссылки.
					lap.Time = apiLap.Time;
#pragma warning restore CS8602 // Разыменование вероятной пустой ссылки.
					lap.PassageTime = apiLap.PassageTime;
					lap.Pulse = pulse;
					// The result's own lap with this number takes the clock lap; a result without that
					// lap is left unlinked.
					var nLap = await context.Set<Lap>().FirstOrDefaultAsync(x => x.ResultId == result.ResultId && x.Number == lap.Number);
					if (nLap != null) nLap.ClockLap = lap;
				}
			}

			// The count returned is the number of entries SaveChangesAsync wrote.
			var changes = await context.SaveChangesAsync();
			return changes;
		}
	}
}
