using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using FenraTor.API.Model;
using FenraTor.API.Model.Abstract;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Commands;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.CommandHandlers
{
    /// <summary>
    /// Command handler to synchronise data fetched using API with database.
    /// First it creates entity using fetched data than saves this entity to the database.
    /// This handles synchronising json-deserialised object containing old data with database.
    /// </summary>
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
#if OTHER_API_VERSION // another version's handler: reads members the commands/entities lack
        /// <summary>
        /// Handles synchronising data fetched using API with database for team records.
        /// </summary>
        /// <returns> Number of rows affected by this operation. </returns>
        public async Task<int> HandleAsync(SaveApiTeamRecordListCommand command)
        {
            using var context = _db.GetDbContext();
            var repo = context.Set<RecordTeam>();
            var distanceRepo = context.Set<Distance>();

            // Every team record is attached to this single distance: the outdoor team sprint with
            // LapLength 100000. FirstAsync throws if no such distance exists, and that happens
            // before any record is processed. Its LapCount bounds the laps kept per record.
            var distance = await distanceRepo
                .FirstAsync(x => x.Discipline.DisciplineType == DisciplineType.TeamSprint &&
                                 x.LapLength == 100000 &&
                                 !x.IsIndoor);

            foreach (var apiTeamRecord in command.TeamRecords)
            {
                // Records already stored by ApiId are skipped and never updated. Each check is a
                // separate database query, so a duplicate ApiId within one command is not detected
                // until SaveChanges, because added entities are not yet visible to AnyAsync.
                var exists = await repo.AnyAsync(x => x.ApiId == apiTeamRecord.Id);
                if (exists) continue;

                var record = new RecordTeam
                {
                    ApiId = apiTeamRecord.Id,
                    Ageclass = apiTeamRecord.AgeClass,
                    Category = apiTeamRecord.Category,
                    Rank = (int)apiTeamRecord.Rank,
                    RecordTag = DbEnum.GetDbValue(GetRecordType(apiTeamRecord.RecordType)),
                    TotalTime = (decimal)apiTeamRecord.Result,
                    Actual = apiTeamRecord.Actual,
                    IsWholeTeam = apiTeamRecord.IsWholeTeam,
                    Place = apiTeamRecord.Place,
                    Nation = apiTeamRecord.Nation,
                    Laps = GetWholeTeamRecordLaps(apiTeamRecord.Laps, distance.LapCount),
                    CountryResult = new Country(apiTeamRecord.CountryResult),
                    Date = apiTeamRecord.Date,
                    DistanceId = distance.DistanceId
                };

                for (var i = 0; i < apiTeamRecord.Teammembers.Length; i++)
                {
                    var apiTeamMember = apiTeamRecord.Teammembers[i];
                    var recordMember = new RecordSkater();
                    recordMember.FirstName = apiTeamMember.FirstName;
                    recordMember.LastName = apiTeamMember.LastName;
                    record.RecordSkaters.Add(recordMember);
                }

                repo.Add(record);
            }

            return await context.SaveChangesAsync();
        }
#endif

        /// <summary>
        /// Builds the lap list for a whole-team record from the source laps. Only whole lap numbers
        /// from 1 to lapCount are kept. Source laps are sorted by number first, so each kept lap
        /// can refer to the lap kept just before it.
        /// </summary>
        private static List<RecordLap> GetWholeTeamRecordLaps(IEnumerable<ApiTeamLap> sourceLaps, int lapCount)
        {
            var laps = sourceLaps
                .OrderBy(lap => lap.Number)
                .ToArray();

            // Exactly twice lapCount laps, numbered 1, 2, 3… with no gaps, means the source gives
            // two entries per lap. Each number is then halved. For example, with lapCount 3 and
            // source numbers 1 to 6, the halved values are 0.5, 1, 1.5, 2, 2.5 and 3. Only 1, 2
            // and 3 survive the whole-number filter, so only even source numbers are stored.
            var hasLegIndicator = laps.Length == lapCount * 2 &&
                                  laps.Select((lap, index) => lap.Number == index + 1).All(inOrder => inOrder);

            // Fractional lap numbers such as 1.5 mark the same split-leg layout even when the
            // count is not exactly doubled. In that case lap times are rebuilt from passage times
            // instead of taken as given.
            var alreadyUsesTeamRecordLegSummary =
                hasLegIndicator || laps.Any(lap => lap.Number != decimal.Truncate(lap.Number));

            var recordLaps = new List<RecordLap>();
            foreach (var lap in laps)
            {
                // Without the leg layout, the number is kept as is, and any fractional number is
                // dropped by the range check below.
                var lapNumber = hasLegIndicator ? lap.Number / 2m : lap.Number;
                // This drops numbers below 1, numbers above the distance lap count, and non-whole
                // numbers. An empty or fully filtered source gives an empty list, not an error.
                if (lapNumber < 1m || lapNumber > lapCount || lapNumber != decimal.Truncate(lapNumber))
                {
                    continue;
                }

                var lapTime = lap.Time;
                if (alreadyUsesTeamRecordLegSummary)
                {
                    var previousLap = recordLaps.LastOrDefault();
                    // A lap time is only rebuilt when the stored lap is 1, or when it directly
                    // follows the previously stored lap. If a lap was skipped, the source Time is
                    // kept, because a passage difference across the gap would span more than one
                    // lap.
                    var isFollowingTeamLeg = lapNumber == 1m ||
                                              (previousLap?.Number) == lapNumber - 1m;
                    if (isFollowingTeamLeg)
                    {
                        // Example: passage times 10.0, 20.5 and 31.0 give lap times 10.0, 10.5 and
                        // 10.5. For lap 1 there is no previous lap, so the passage time itself is
                        // the lap time.
                        lapTime = lap.PassageTime - (previousLap?.PassageTime ?? 0m);
                    }
                }

                recordLaps.Add(new RecordLap
                {
                    Number = (int)lapNumber,
                    Time = lapTime,
                    PassageTime = lap.PassageTime
                });
            }

            return recordLaps;
        }

        /// <summary>
        /// Handles synchronising data fetched using API with database for skater.
        /// </summary>
        /// <returns> Number of rows affected by this operation. </returns>
        public async Task<int> HandleAsync(SaveApiSkaterCommand command)
        {
            using var context = _db.GetDbContext();
            await SyncSkater(context.Set<Skater>(), command.Skater);
            return await context.SaveChangesAsync();
        }

        /// <summary>
        /// Handles synchronising data fetched using API with database for track.
        /// </summary>
        /// <returns> Number of rows affected by this operation. </returns>
        public async Task<int> HandleAsync(SaveApiTrackCommand command)
        {
            using var context = _db.GetDbContext();

            var repo = context.Set<Track>();
            var dbTrack = await repo.FirstOrDefaultAsync(x => x.ApiId == command.ApiTrack.Id);

            // An existing track is left unchanged, so only new tracks are written.
            if (dbTrack == null)
            {
                dbTrack = CreateTrack(command.ApiTrack);
                repo.Add(dbTrack);
            }

            return await context.SaveChangesAsync();
        }

        private static Track CreateTrack(ApiTrack apiTrack)
        {
            return new Track
            {
                ApiId = apiTrack.Id,
                Altitude = apiTrack.Altitude,
                Country = new Country(apiTrack.Country),
                IsOutdoor = apiTrack.IsOutdoor,
                Name = apiTrack.Name,
                Place = apiTrack.City
            };
        }

#if OTHER_API_VERSION // another version's handler: reads members the commands/entities lack
        /// <summary>
        /// Handles synchronising data fetched using API with database for team start list.
        /// </summary>
        /// <returns> Number of rows affected by this operation. </returns>
        public async Task<int> HandleAsync(SaveTeamStartListCommand command)
        {
            using var context = _db.GetDbContext();
            var competition = await context.Set<Competition>().FirstOrDefaultAsync(x =>
                x.Event.IsuId == command.IsuId && x.ScheduleNumber == command.ScheduleNumber);

            if (competition == null)
            {
                throw new ArgumentException(
                    $"Could not find competition: <event: {command.IsuId},  scheduleNumber: {command.ScheduleNumber}>. You may need to download/create competition");
            }

            foreach (var apiStartListEntry in command.StartListEntries)
            {
                var skater = await SyncSkater(context.Set<Skater>(), apiStartListEntry.Skater);

                // Competitors are matched by ISU card alone. A new competitor's countries are set
                // only when it is created, and never updated later.
                var dbCompetitor = await context.Set<TeamCompetitor>().FirstOrDefaultAsync(x => x.ISUCard == apiStartListEntry.IsuCardNumber);

                if (dbCompetitor is null)
                {
                    dbCompetitor = new TeamCompetitor
                    {
                        ISUCard = apiStartListEntry.IsuCardNumber,
                        CountryRepresented = new Country(apiStartListEntry.CountryRepresented),
                        CountryAffiliated = new Country(apiStartListEntry.CountryAffiliated),
                        CompetitorType = CompetitorTypes.Invidual,
                        Skater = skater
                    };

                    context.Set<TeamCompetitor>().Add(dbCompetitor);
                }

                // If this skater already appears as a team member of the current competition, the
                // entry is skipped. That also skips creating its result and team
                // membership. The competitor added above is still saved.
                if (context.Set<Competition>().Any(
                        x => x.CompetitionId == competition.CompetitionId &&
                             x.TeamMembers.Any(m => m.TeamCompetitor.Skater.ApiId == apiStartListEntry.Skater.Id)))
                    continue;

                var dbResult = await context.Set<TeamResult>().FirstOrDefaultAsync(x =>
                    x.Competitor.ISUCard == apiStartListEntry.IsuCardNumber && x.Competition.Event.IsuId ==
                    command.IsuId && x.Competition.ScheduleNumber == command.ScheduleNumber);

                if (dbResult is null)
                {
                    dbResult = new TeamResult
                    {
                        Competition = competition,
                        Competitor = dbCompetitor
                    };

                    context.Set<TeamResult>().Add(dbResult);
                }

                // Lane and position are cast straight to the enums, with no range check.
                competition.TeamMembers.Add(new TeamMember
                {
                    TeamCompetitor = dbCompetitor,
                    InitialLane = (StartLanes)apiStartListEntry.Lane,
                    InitialPosition = (StartPositions)apiStartListEntry.Position
                });
            }

            return await context.SaveChangesAsync();
        }
#endif

#if OTHER_API_VERSION // another version's handler: reads members the commands/entities lack
        /// <summary>
        /// Handles synchronising data fetched using API with database for individual results.
        /// </summary>
        /// <returns> Number of rows affected by this operation. </returns>
        public async Task<int> HandleAsync(SaveApiIndividualResultsCommand command)
        {
            using var context = _db.GetDbContext();
            var competition = await context.Set<Competition>()
                .FirstOrDefaultAsync(x => x.Event.IsuId == command.IsuId && x.ScheduleNumber == command.ScheduleNumber);

            if (competition is null)
            {
                throw new ArgumentException("Trying to save individual results for a competition that does not exist.");
            }

            foreach (var apiIndividualResult in command.Results)
            {
                var dbResult = competition.Results.FirstOrDefault(x => x.Competitor.ISUCard == apiIndividualResult.IsuCard);
                if (!(dbResult is null))
                {
                    dbResult.Rank = apiIndividualResult.Rank;

                    // Laps already stored for this result are assumed to be the first ones in
                    // source order. Only the remaining laps are appended. For example, with 3
                    // stored summaries and 5 source laps, laps 4 and 5 are added. Existing
                    // summaries are never updated.
                    var missingLaps = apiIndividualResult.Laps.Skip(competition.IndividualResultSummaries.Count(x => x.Result == dbResult));
                    foreach (var apiResultLap in missingLaps)
                    {
                        var resultSummary = GetNewIndividualResultSummary(
                            (IndividualTimingTypes)Enum.Parse(typeof(IndividualTimingTypes), apiResultLap.TimingType),
                            apiResultLap.Time,
                            apiResultLap.PassageTime,
                            dbResult,
                            apiResultLap.Number);

                        competition.IndividualResultSummaries.Add(resultSummary);
                    }
                }
                else
                {
                    // A new result gets no lap summaries in this pass. They are added on a later
                    // call, once the result exists. The competitor is looked up by ISU card, and
                    // no result is added if none is stored.
                    var competitor = context.Set<IndividualCompetitor>().FirstOrDefault(x =>
                        x.ISUCard == apiIndividualResult.IsuCard);
                    if (competitor is null) continue;
                    competition.Results.Add(new CompetitorResult
                    {
                        Competition = competition,
                        CompetitorType = CompetitorTypes.Invidual,
                        Rank = apiIndividualResult.Rank,
                        Competitor = competitor
                    });
                }

            }

            // Both clock updates run once, after the results above are saved, and each sends the
            // full result arrays. First throws if the competition lacks a reference or
            // medal clock, or a technical clock.
            var affected = await context.SaveChangesAsync();
            if (command.Results.Any())
            {
                var resultClocks = competition.Clocks;

                affected += await UpdateClockResult(context, competition.CompetitionId, resultClocks.First(x =>
                        x.ClockTypeEnum == ClockTypes.ReferenceLaps || x.ClockTypeEnum == ClockTypes.MedalLaps),
                        command.Results);

                affected += await UpdateClockResult(context, competition.CompetitionId, resultClocks.First(x => x.ClockTypeEnum == ClockTypes.Technical),
                    command.TechnicalResults);
            }

            return affected + await context.SaveChangesAsync();
        }

        /// <summary>
        /// Penalty details come from the result's source penalties, matched on the lap number.
        /// First throws if no penalty matches that lap.
        /// </summary>
        IndividualResultSummary GetNewIndividualResultSummary(IndividualTimingTypes type, decimal time, decimal passageTime, CompetitorResult result, int number)
        {
            switch (type)
            {
                case IndividualTimingTypes.Lap:
                    return new IndividualLapTime
                    {
                        Number = number,
                        Time = time,
                        Result = result
                    };
                case IndividualTimingTypes.PassageTime:
                    return new IndividualPassageTime
                    {
                        Number = number,
                        Passageime = passageTime,
                        Result = result
                    };
                case IndividualTimingTypes.Penalty:
                    return new IndividualPenalty
                    {
                        Reason = ((ApiPenalty[])result.ApiResult.Penalties).First(x => x.GetLap() == number).Reason,
                        Summary = ((ApiPenalty[])result.ApiResult.Penalties).First(x => x.GetLap() == number).Comment,
                        TakenLap = number,
                        Type = ((ApiPenalty[])result.ApiResult.Penalties).First(x => x.GetLap() == number).Type,
                        Result = result
                    };
            }

            // This is reached for any timing type the switch does not handle.
            throw new InvalidCastException("Invalid TimingType specified");
        }
#endif

        /// <summary>
        /// Inserts or updates one clock result per source result. The match uses the clock,
        /// competitor number and competition. It saves straight away, so the rows added here exist before the
        /// caller's final SaveChanges.
        /// </summary>
        private async Task<int> UpdateClockResult(IDbContext context, int competitionId, Clock clock, IApiResult[] results)
        {
            foreach (var apiResult in results)
            {
                var resultSummary = await context.Set<ClockResult>().FirstOrDefaultAsync(x =>
                    x.ClockId == clock.ClockId && x.Result.Competitor.CNR == apiResult.Cnr &&
                    x.Result.CompetitionId == competitionId);
                if (resultSummary is null)
                {
                    resultSummary = new ClockResult
                    {
                        Clock = clock,
                        Result = context.Set<Result>().FirstOrDefault(x =>
                            x.Competitor.CNR == apiResult.Cnr && x.CompetitionId == competitionId)
                    };
                    context.Set<ClockResult>().Add(resultSummary);
                }
                resultSummary.Time = apiResult.Time;
                resultSummary.Rank = apiResult.Rank;
            }

            return await context.SaveChangesAsync();
        }

        /// <summary>
        /// Creates the skater when its ApiId is unknown. It then always overwrites the personal
        /// fields from the source. The new skater is only added to the set, and nothing is saved
        /// here.
        /// </summary>
        private async Task<Skater> SyncSkater(DbSet<Skater> repo, ApiSkater apiSkater)
        {
            var skater = await repo.FirstOrDefaultAsync(x => x.ApiId == apiSkater.Id);

            if (skater == null)
            {
                skater = new Skater
                {
                    ApiId = apiSkater.Id
                };
                repo.Add(skater);
            }

            // ISUID is filled from the source IOC code field.
            skater.ISUID = apiSkater.IocCode;
            skater.BirthDate = apiSkater.DateOfBirth;
            skater.Country = new Country(apiSkater.Country);
            skater.FirstName = apiSkater.FirstName;
            skater.LastName = apiSkater.LastName;
            // Any gender value other than "M", including null, is stored as female.
            skater.Gender = apiSkater.Gender == "M" ? Genders.Male : Genders.Female;

            return skater;
        }

        private RecordTypes GetRecordType(string recordType)
        {
            // The tag is matched regardless of case. A null tag throws a NullReferenceException
            // from ToUpper before the switch is reached.
            return recordType.ToUpper() switch
            {
                "PB" => RecordTypes.Personal,
                "TR" => RecordTypes.Track,
                "NR" => RecordTypes.National,
                "ER" => RecordTypes.European,
                "WR" => RecordTypes.World,
                "OR" => RecordTypes.Olympic,
                "SB" => RecordTypes.Season,
                _ => throw new ArgumentOutOfRangeException(recordType)
            };
        }

        /// <summary>
        /// Handles synchronising data fetched using API with database for conditions.
        /// </summary>
        /// <returns> Number of rows affected by this operation. </returns>
        public async Task<int> HandleAsync(SaveApiConditionsCommand command)
        {
            using var context = _db.GetDbContext();
            var competition = await context.Set<Competition>().FirstOrDefaultAsync(x =>
                x.Event.IsuId == command.IsuId && x.ScheduleNumber == command.ScheduleNumber);

            if (competition == null)
            {
                throw new ArgumentException($"Could not find competition: <event: {command.IsuId},  scheduleNumber: {command.ScheduleNumber}>. You may need to download/create competition");
            }

            var dbConditions = await context.Set<Condition>().Where(x => x.CompetitionId == competition.CompetitionId).ToListAsync();

            // Remove all conditions that are not present in new results.
            // It prevents deleted conditions to be persistent in the database as client don't want to delete all records manualy.
            var toRemove = dbConditions.Where(x => command.Conditions.All(y => y.TimeStamp.ToLocalTime() != x.TimeStamp));
            // The query stays lazy until RemoveRange enumerates it. It reads the list loaded
            // above, so rows added in the loop below are not affected.
            context.Set<Condition>().RemoveRange(toRemove);

            foreach (var apiConditition in command.Conditions)
            {
                // This searches the preloaded list, so a condition removed above is never matched.
                // Every removed row had a timestamp missing from the incoming set anyway.
                var dbCondition = dbConditions.FirstOrDefault(x => x.TimeStamp == apiConditition.TimeStamp.ToLocalTime());
                if (dbCondition == null)
                {
                    dbCondition = new Condition
                    {
                        CompetitionId = competition.CompetitionId,
                        TimeStamp = apiConditition.TimeStamp.ToLocalTime()
                    };
                    context.Set<Condition>().Add(dbCondition);
                }

                dbCondition.Humidity = apiConditition.Humidity;
                dbCondition.AirTemperature = apiConditition.AirTemperature;
                dbCondition.IceTemperature = apiConditition.IceTemperature;
                // Occasion is parsed by the entity. Whatever ParseOccasion does with unknown text
                // applies here.
                dbCondition.Occasion = dbCondition.ParseOccasion(apiConditition.Occasion);
            }

            return await context.SaveChangesAsync();
        }

#if OTHER_API_VERSION // another version's handler: reads members the commands/entities lack
        /// <summary>
        /// Handles synchronising data fetched using API with database for masstart start list.
        /// </summary>
        /// <returns> Number of rows affected by this operation. </returns>
        public async Task<int> HandleAsync(SaveMsStartListCommand command)
        {
            using var context = _db.GetDbContext();
            var competition = await context.Set<Competition>()
                .FirstOrDefaultAsync(x => x.ScheduleNumber == command.ScheduleNumber && x.Event.IsuId == command.IsuId);

            if (competition is null)
            {
                throw new ArgumentException($"Could not find competition: <event: {command.IsuId},  scheduleNumber: {command.ScheduleNumber}>. You may need to download/create competition");
            }

            if (competition.Distance.DistanceType != DistanceType.MassStart)
            {
                throw new InvalidOperationException("Trying to save mass start start list for non mass start competition.");
            }

            foreach (var apiStartListEntry in command.StartListEntries)
            {
                var skater = await SyncSkater(context.Set<Skater>(), apiStartListEntry.Skater);

                // The existing competitor is found through the participant's source skater Id. The
                // cast gives null for a participant that is not an individual competitor, and a
                // new one is then created.
                var dbCompetitor = competition.Participants.FirstOrDefault(x => x.ApiSkater.Id == apiStartListEntry.Skater.Id) as IndividualCompetitor;
                if (dbCompetitor is null)
                {
                    dbCompetitor = new IndividualCompetitor
                    {
                        CNR = apiStartListEntry.Cnr,
                        BibNumber = apiStartListEntry.Bib,
                        CompetitorType = CompetitorTypes.Invidual,
                        Skater = skater,
                        CountryAffiliated = new Country(apiStartListEntry.CountryAffiliated),
                        CountryRepresented = new Country(apiStartListEntry.CountryRepresented),
                    };
                }

                var dbResult = competition.Results.FirstOrDefault(x => x.Competitor == dbCompetitor);
                if (dbResult is null)
                {
                    dbResult = new CompetitorResult
                    {
                        Competition = competition,
                        Competitor = dbCompetitor,
                        CompetitorType = CompetitorTypes.Invidual
                    };
                }

                // These are added even when they were found already. Adding an item that is
                // already in the collection relies on how the collection handles duplicates.
                competition.Participants.Add(dbCompetitor);
                competition.Results.Add(dbResult);

                // At most one start per competition is created for a competitor. Start time and
                // value are not updated for an existing start.
                if (dbCompetitor.Starts.All(x => x.Competition != competition))
                {
                    var newInd = new IndividualStart
                    {
                        Competition = competition,
                        StartTime = apiStartListEntry.StartTime,
                        StartValue = apiStartListEntry.StartValue
                    };
                    dbCompetitor.Starts.Add(newInd);
                }
            }

            return await context.SaveChangesAsync();
        }

        /// <summary>
        /// Handles synchronising data fetched using API with database for Mass Start results.
        /// </summary>
        /// <returns> Number of rows affected by this operation. </returns>
        public async Task<int> HandleAsync(SaveApiMassStartResultsCommand command)
        {
            using var context = _db.GetDbContext();
            var competition = await context.Set<Competition>()
                .FirstOrDefaultAsync(x => x.Event.IsuId == command.IsuId && x.ScheduleNumber == command.ScheduleNumber);
            if (competition is null)
            {
                throw new ArgumentException("Trying to save individual results for a competition that does not exist.");
            }

            foreach (var apiResult in command.Results)
            {
                var dbResult = competition.Results.FirstOrDefault(x => x.Competitor.ISUCard == apiResult.IsuCard);
                if (dbResult is null)
                {
                    var competitor = context.Set<IndividualCompetitor>().FirstOrDefault(x =>
                        x.ISUCard == apiResult.IsuCard);
                    if (competitor is null) continue;
                    dbResult = new CompetitorResult
                    {
                        Competition = competition,
                        CompetitorType = CompetitorTypes.Invidual,
                        Rank = apiResult.Rank,
                        Competitor = competitor
                    };
                }
                else
                {
                    dbResult.Rank = apiResult.Rank;
                }

                // The competitor's Total summary is updated if one exists, so a repeated sync adds
                // no second one.
                var summaryCompetitor = context.Set<IndividualCompetitor>().FirstOrDefault(x => x.ISUCard == apiResult.IsuCard);
                var newSummary = competition.Summaries.FirstOrDefault(x => x.Type == SummaryTypes.Total && x.Competitor == summaryCompetitor);
                if (newSummary is null)
                {
                    newSummary = new CompetitorSummary
                    {
                        Competition = competition,
                        Competitor = summaryCompetitor,
                        Type = SummaryTypes.Total
                    };
                    competition.Summaries.Add(newSummary);
                }

                newSummary.Lap = apiResult.LapsComplete;
                newSummary.Time = apiResult.TotalTime;
                competition.Results.Add(dbResult);
            }

            return await context.SaveChangesAsync();
        }
#endif

        /// <summary>
        /// Handles synchronising data fetched using API with database for finish photo list.
        /// </summary>
        /// <returns> Number of rows affected by this operation. </returns>
        public async Task<int> HandleAsync(SaveFinishPhotoListCommand command)
        {
            using var context = _db.GetDbContext();
            var competition = await context.Set<Competition>().FirstOrDefaultAsync(x => x.ScheduleNumber == command.ScheduleNumber && x.Event.IsuId == command.IsuId);

            if (competition is null)
            {
                throw new ArgumentException($"Could not find competition: <event: {command.IsuId},  scheduleNumber: {command.ScheduleNumber}>. You may need to download/create competition");
            }

            // Team-like distances share one photo handler. Each handler casts the results to its
            // own result type, so a result of another type throws InvalidCastException.
            switch (competition.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                    return await SaveIndividualFinishPhotoList(context, competition, command);
                case DistanceType.MassStart:
                    return await SaveMassStartFinishPhotoList(context, competition, command);
                case DistanceType.TeamPursuit:
                case DistanceType.TeamSprint:
                case DistanceType.TeamRelay:
                    return await SaveTeamFinishPhotoList(context, competition, command);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private async Task<int> SaveTeamFinishPhotoList(IDbContext context, Competition competition, SaveFinishPhotoListCommand command)
        {
            var photoFinishClock = DbEnum.GetDbValue(ClockTypes.Photofinish);

            // Only results that have a photo URL are processed. A result without a stored
            // photo-finish clock result is skipped, and no clock row is created.
            var apiResults = command.Results.Where(x => !string.IsNullOrEmpty(x.FinishPhoto)).Cast<ApiTeamResult>().ToArray();
            var dbResults = await context.Set<ClockResult>()
                .Where(x => x.Result.CompetitionId == competition.CompetitionId && x.Clock.ClockTypeDbValue == photoFinishClock)
                .ToListAsync();

            foreach (var apiResult in apiResults)
            {
                var dbResult = dbResults.FirstOrDefault(x => x.Result.Competitor.CNR == apiResult.Cnr);
                if (dbResult is null)
                {
                    continue;
                }

                // An existing photo is replaced on every run, and each image is downloaded again,
                // one at a time.
                dbResult.Photo = new FinishPhoto
                {
                    ClockResult = dbResult,
                    Photo = await FetchImageAsync(apiResult.FinishPhoto),
                };
            }

            return await context.SaveChangesAsync();
        }
        private async Task<int> SaveMassStartFinishPhotoList(IDbContext context, Competition competition, SaveFinishPhotoListCommand command)
        {
            var photoFinishClock = DbEnum.GetDbValue(ClockTypes.Photofinish);

            var apiResults = command.Results.Where(x => !string.IsNullOrEmpty(x.FinishPhoto)).Cast<ApiMassStartResult>().ToArray();
            var dbResults = await context.Set<ClockResult>()
                .Where(x => x.Result.CompetitionId == competition.CompetitionId && x.Clock.ClockTypeDbValue == photoFinishClock)
                .ToListAsync();

            foreach (var apiResult in apiResults)
            {
                var dbResult = dbResults.FirstOrDefault(x => x.Result.Competitor.CNR == apiResult.Cnr);
                if (dbResult is null)
                {
                    continue;
                }

                dbResult.Photo = new FinishPhoto
                {
                    ClockResult = dbResult,
                    Photo = await FetchImageAsync(apiResult.FinishPhoto),
                };
            }

            return await context.SaveChangesAsync();
        }

        private async Task<int> SaveIndividualFinishPhotoList(IDbContext context, Competition competition, SaveFinishPhotoListCommand command)
        {
            var photoFinishClock = DbEnum.GetDbValue(ClockTypes.Photofinish);

            var apiResults = command.Results.Where(x => !string.IsNullOrEmpty(x.FinishPhoto)).Cast<ApiIndividualResult>().ToArray();
            var dbResults = await context.Set<ClockResult>()
                .Where(x => x.Result.CompetitionId == competition.CompetitionId && x.Clock.ClockTypeDbValue == photoFinishClock)
                .ToListAsync();

            foreach (var apiResult in apiResults)
            {
                var dbResult = dbResults.FirstOrDefault(x => x.Result.Competitor.CNR == apiResult.Cnr);
                if (dbResult is null)
                {
                    continue;
                }

                dbResult.Photo = new FinishPhoto
                {
                    ClockResult = dbResult,
                    Photo = await FetchImageAsync(apiResult.FinishPhoto),
                };
            }

            return await context.SaveChangesAsync();
        }

        private async Task<byte[]> FetchImageAsync(string imageUrl)
        {
            // Each call creates its own client. A failed download throws, and the whole photo
            // batch is left unsaved.
            using var client = new HttpClient();
            return await client.GetByteArrayAsync(imageUrl);
        }
    }
}
