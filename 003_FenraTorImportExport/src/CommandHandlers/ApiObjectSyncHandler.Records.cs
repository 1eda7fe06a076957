using FenraTor.API.Model;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Commands;
using FenraTor.Infrastructure.Interfaces;
using System;
using System.Data.Entity;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DbSet = System.Data.Entity.DbSet;

namespace FenraTor.ImportExport.CommandHandlers
{
    /// <summary>
    /// The handler for the <see cref="SaveApiEventCommand"/> and <see cref="SaveApiCompetitorListCommand"/> commands
    /// </summary>
    public partial class ApiObjectSyncHandler
            : IAppAsyncCommandHandler<SaveApiEventCommand>,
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
        #region Public methods
        /// <summary>
        /// Saves individual records and their laps from the service, adding only records not
        /// already stored, and returns the number of entries written.
        /// </summary>
        public async Task<int> HandleAsync(SaveApiRecordListCommand command)
        {
            using var context = _db.GetDbContext();
            // Loads every track into this context so that the track found for each record is one
            // this context already tracks.
            await context.Set<Track>().LoadAsync();

            foreach (var apiRecord in command.Records)
            {
                // A record without a track stays without one; a track id that has no matching row
                // stops the whole import before anything is saved.
                var track = apiRecord.Track.HasValue 
                    ? await context.Set<Track>().FirstOrDefaultAsync(x => x.ApiId == apiRecord.Track) 
                    : null;
                if (apiRecord.Track.HasValue && track is null) 
                    throw new InvalidOperationException($"Track <id: {apiRecord.Track}> not found in database!");
                // Skaters must already be synced; the lookup uses the service id, while the error
                // message shows the IOC code.
                var skater = await context.Set<Skater>().FirstOrDefaultAsync(x => x.ApiId == apiRecord.Skater.Id);
                if (skater is null)
                    throw new InvalidOperationException($"Skater <IsuID: {apiRecord.Skater.IocCode}> not found in database. Maybe sync competitors first.");

                var trackId = track?.TrackId;
                var distance = new Distance(apiRecord.FenraTorDistanceId);
                // A record counts as already stored when skater, track, record type, distance,
                // date and time all match; a null track id matches only stored records that also
                // have no track.
                var contains = await context.Set<IndividualRecord>().AnyAsync(x =>
                    x.SkaterId == skater.PersonId && x.TrackId == trackId &&
                    x.RecordTypeDbValue == apiRecord.Type 
                    && x.Distance.DistanceId == distance.DistanceId 
                    && x.Date == apiRecord.Date
                    && x.Time == apiRecord.Time
                    );

                // An existing record is left as it is, so its laps are not added again.
                if (!contains)
                {
                    var record = new IndividualRecord()
                    {
                        Skater = skater,
                        Date = apiRecord.Date,
                        Distance = new Distance(apiRecord.FenraTorDistanceId),
                        Track = track,
                        RecordType = GetRecordType(apiRecord.Type),
                        Time = apiRecord.Time
                    };
                    context.Set<IndividualRecord>().Add(record);

                    foreach (var apiLap in apiRecord.Laps)
                    {
                        var lap = new RecordLap
                        {
                            Number = apiLap.Number,
                            PassageTime = apiLap.PassageTime,
                            Time = apiLap.Time
                        };
                        record.Laps.Add(lap);
                    }
                }
            }

            // Everything from this call is written in one save, so an exception thrown earlier in
            // the loop leaves the database unchanged.
            return await context.SaveChangesAsync();
        }

#if OTHER_API_VERSION // another version's handler: reads members the commands/entities lack
        /// <summary>
        /// Saves team records, then one individual record for each team member, inside one
        /// transaction so that a failure leaves no partial import.
        /// </summary>
        public async Task<int> HandleAsync(SaveApiTeamRecordListCommand command)
        {
            var dbContext = _db.GetDbContext();
            var dbTransaction = dbContext.Database.BeginTransaction();
            
            try
            {
                // Loads team records, tracks and skaters once, so the lookups in the loop run in
                // memory and do not query per record.
                var teamRecords = await dbContext.Set<TeamRecord>().ToListAsync();
                var tracks = await dbContext.Set<Track>().ToListAsync();
                var skaters = await dbContext.Set<Skater>().ToListAsync();

                foreach (var apiRecord in command.Records)
                {
                    TeamRecord teamRecord = null;

                    var track = apiRecord.Track.HasValue
                        ? tracks.Find(x => x.ApiId == apiRecord.Track)
                        : null;
                    // A team record must have a track; it fails here both when the id is missing
                    // and when it is unknown.
                    if (track is null)
                        throw new InvalidOperationException($"Track <id: {apiRecord.Track}> not found in database!");

                    // Removes all whitespace and lowercases the name, e.g. "Team NED A" becomes
                    // "teamneda".
                    var comparableName = Regex.Replace(apiRecord.Team.Name, @"\s+", "").ToLowerInvariant();
                    // The track is compared by reference, which works because the team records and
                    // tracks were loaded by the same context.
                    var existingRecord = teamRecords.Find(x => x.Name == comparableName &&
                                                               x.Date == apiRecord.Date &&
                                                               x.Track == track &&
                                                               x.Distance.DistanceId == (int)apiRecord.Distance
                                                               && x.Date == apiRecord.Date
                                                               && x.Time == apiRecord.Time);
                    // An existing team record is reused so that new member records are linked to
                    // it and the team record is not duplicated.
                    if (existingRecord != null)
                    {
                        teamRecord = existingRecord;
                    }
                    else
                    {
                        var record = new TeamRecord();

                        record.Date = apiRecord.Date;
                        record.Distance = new Distance(apiRecord.Distance);
                        record.Track = track;
                        record.RecordType = GetRecordType(apiRecord.Type);
                        record.Time = apiRecord.Time;
                        record.IsTeamMember = true;
                        record.Name = apiRecord.Team.Name;

                        dbContext.Set<TeamRecord>().Add(record);

                        foreach (var apiLap in apiRecord.Laps)
                        {
                            var lap = new RecordLap
                            {
                                Number = apiLap.Number,
                                PassageTime = apiLap.PassageTime,
                                Time = apiLap.Time
                            };

                            record.Laps.Add(lap);
                        }

                        // The new team record has no key until it is saved; linking member records
                        // to it through the navigation property lets Entity Framework fill in the
                        // key on save.
                        teamRecord = record;
                    }

                    foreach (var apiSkater in apiRecord.Team.Skaters)
                    {
                        var skater = skaters.Find(x => x.ApiId == apiSkater.Id);
                        if (skater is null)
                            throw new InvalidOperationException(
                                $"Skater <IsuID: {apiSkater.IocCode}> not found in database. Maybe sync competitors first.");

                        var trackId = track.TrackId;
                        var distance = new Distance(apiRecord.Distance);
                        // The same match rule as for individual imports, checked against the
                        // database for each member.
                        var contains = await dbContext.Set<IndividualRecord>().AnyAsync(x =>
                            x.SkaterId == skater.PersonId && x.TrackId == trackId &&
                            x.RecordTypeDbValue == apiRecord.Type && x.Distance.DistanceId == distance.DistanceId &&
                            x.Date == apiRecord.Date 
                            && x.Time == apiRecord.Time);

                        if (!contains)
                        {
                            var record = new IndividualRecord
                            {
                                Skater = skater,
                                Date = apiRecord.Date,
                                Distance = new Distance(apiRecord.Distance),
                                Track = track,
                                RecordType = GetRecordType(apiRecord.Type),
                                Time = apiRecord.Time,
                                TeamRecord = teamRecord
                            };

                            dbContext.Set<IndividualRecord>().Add(record);
                        }
                    }
                }

                // Member records and team records are saved together, so a member record is never
                // stored without its team record.
                var commit = await dbContext.SaveChangesAsync();

                // Committed only after a successful save; any exception before this point reaches
                // one of the handlers below.
                dbTransaction.Commit();

                return commit;
            }
            catch (ApiException e)
            {
                // Rolls back and rethrows with the original stack trace, so the caller still sees
                // the failure.
                dbTransaction.Rollback();

                throw;
            }
            catch (Exception e)
            {
                dbTransaction.Rollback();

                throw;
            }
        }
#endif

        #endregion
    }
}
