/*
 * Saves a batch of individual results for one competition, looked up by event ISU id and schedule
 * number. It first checks that the competition exists and that every result's CNR matches a
 * competitor of that event, and throws ArgumentException if not. It then reconciles the stored
 * results and their laps with the incoming ones: it removes, updates or creates each result and
 * lap. After saving, UpdateClockResult writes the timing data against a shared import clock on the
 * same context, and the row counts of both saves are added together.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using FenraTor.API.Model.Abstract;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.ImportExport.Commands;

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
        public async Task<int> HandleAsync(SaveApiIndividualResultsCommand command)
        {
            var affectedRows = 0;
            // One context serves both saves, so UpdateClockResult must run inside this using
            // block, before the context is disposed.
            using (var db = _db.GetDbContext())
            {
                var competition = await db.Set<Competition>()
                    .FirstOrDefaultAsync(x => x.ScheduleNumber == command.ScheduleNumber && x.Event.IsuId == command.IsuId);

                if (competition == null)
                {
                    throw new ArgumentException(
                        $"Could not find competition: <event: {command.IsuId},  scheduleNumber: {command.ScheduleNumber}>. You may need to download/create competition");
                }

                // The competitors are loaded once and reused, first for the CNR check and then to
                // attach newly created results. Because every check runs before any change, an
                // unknown CNR aborts the call with nothing modified.
                var competitors = await db.Set<Competitor>().Where(x => x.Event.IsuId == command.IsuId).ToListAsync();

                foreach (var result in command.Results)
                {
                    if (competitors.All(x => x.CNR != result.Cnr))
                    {
                        throw new ArgumentException(
                            $"Could not find competitor: <event:{command.IsuId}, cnr: {result.Cnr}. You may need to download/create the competitor");
                    }
                }

                // The clock is found by its fixed name, or created and added if missing. The first
                // SaveChangesAsync inserts a new clock, so it exists before UpdateClockResult uses
                // it.
                var clock = await db.Set<Clock>().FirstOrDefaultAsync(x => x.Name == "API-IMPORT-CLOCK");
                if (clock == null)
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
                // Competitor, ClockResults and Laps are loaded eagerly because the matching below
                // reads Competitor.CNR and walks Laps on these entities.
                var currentResults = await db.Set<IndividualResult>()
                    .Include(x => x.Competitor)
                    .Include(x => x.ClockResults)
                    .Include(x => x.Laps)
                    .Where(x => x.CompetitionId == competition.CompetitionId)
                    .ToListAsync();

                // The command replaces the competition's result set. For example, if the stored
                // CNRs are A, B and C and the command sends A and C, B's result is removed. An
                // empty Results list removes every stored result.
                var removed = currentResults.Where(x => !cnrs.Contains(x.Competitor.CNR)).ToList();
                db.Set<IndividualResult>().RemoveRange(removed);

                foreach (var apiResult in command.Results)
                {
                    var result = currentResults.FirstOrDefault(x => x.Competitor.CNR == apiResult.Cnr);

                    if (result == null)
                    {
                        result = new IndividualResult
                        {
                            Competition = competition,
                            Competitor = competitors.FirstOrDefault(x => x.CNR == apiResult.Cnr)
                        };

                        db.Set<IndividualResult>().Add(result);
                    }

                    // Armband is a plain cast from the API integer. A null API status stays null,
                    // and any other status is cast to the DAL enum.
                    result.Armband = (Armbands) apiResult.ArmbandToInt;
                    result.StartNumber = apiResult.StartNumber;
                    result.Rank = apiResult.Rank;
                    result.Status = apiResult.Status == null ? null :
                        (FenraTor.DAL.Abstract.ResultStatus?) apiResult.Status;
                    result.Time = apiResult.Time;


                    // Stored laps whose number is missing from this result's API laps are deleted.
                    // The API lap number is cast to decimal for the comparison.
                    var currentLaps = result.Laps.Where(x => apiResult.Laps.All(y => (decimal) y.Number != x.Number))
                        .ToList();
                    db.Set<Lap>().RemoveRange(currentLaps);

                    foreach (var apiLap in apiResult.Laps)
                    {
                        // Laps are matched by number, so an existing lap is updated in place
                        // instead of being replaced.
                        var lap = result.Laps.FirstOrDefault(x => x.Number == apiLap.Number);
                        if (lap == null)
                        {
                            lap = new Lap()
                            {
                                Number = apiLap.Number,
                                Result = result
                            };
                            db.Set<Lap>().Add(lap);
                        }

                        lap.PassageTime = apiLap.PassageTime;
                        lap.Time = apiLap.Time;
                    }
                }

                // The first save persists the result, lap and clock changes, and only then are the
                // clock results written.
                affectedRows += await db.SaveChangesAsync();
                affectedRows += await UpdateClockResult(db, competition.CompetitionId, clock, command.Results);
            }

            return affectedRows;
        }
    }
}
