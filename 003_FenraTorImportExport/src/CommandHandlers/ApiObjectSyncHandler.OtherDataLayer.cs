/*
 * Writes each incoming API payload to a backup file, maps it onto entities tracked by the shared
 * _dbContext, and saves through SaveChangesAndLogAsync, which receives a list of entities to log.
 * If anything throws, the error is logged, the backup file is renamed with the returned error
 * number as a prefix, and the exception is rethrown, so the failing payload stays on disk next to
 * its log entry. Most handlers first resolve the competition with GetOrAddCompetition and then
 * reconcile stored rows by CNR, ApiId or composite keys: missing rows are added, changed fields
 * are copied and rows absent from the payload are removed. Because every handler works on the same
 * context instance, entities added earlier in a call can be found through Local before anything is
 * saved.
 */
using System.Data.Entity;
using System.Linq.Expressions;
using FenraTor.API;
using FenraTor.API.Model;
using FenraTor.API.Model.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Context.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Domain.Extensions;
using FenraTor.ImportExport.Commands;
using FenraTor.ImportExport.Models;
using FenraTor.ImportExport.Storage;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Commands;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Logging;
using FenraTor.Infrastructure.Models;
using FenraTor.Infrastructure.Services.Endpoints;


namespace FenraTor.ImportExport.CommandHandlers;

public partial class ApiObjectSyncHandler : IAppAsyncCommandHandler<SaveApiEventCommand>,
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
    /// Finds the competition by API id and loads every skater and every team into lists.
    /// SaveApiEventDataToLocalContext does the mapping and returns the entities to log, and the
    /// save count of that list is the handler's result.
    /// </summary>
    public async Task<int> Handle(SaveApiEventCommand command)
    {
        // The backup name comes from the payload's affected entity, affected id and broadcasting
        // type. The payload is written before any database work, so it exists even when mapping
        // fails.
        var backupFileName = FilePath.GetBackupFileName(command.Event.AffectedEntity, command.Event.AffectedId, command.Event.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.Event);
        try
        {
            // Local alias of the shared context field. Every query and add below goes through this
            // one instance, so its change tracker holds everything added in this call.
            var dbContext = _dbContext;
            // The competition is found through DbExtensions.FindCompetitionByApiIdAsync rather
            // than GetOrAddCompetition, which the other competition handlers in this class use.
            var competition = await DbExtensions.FindCompetitionByApiIdAsync(dbContext, command.Event.CompetitionId);
            // Competitors are filtered by runtime type: x is Skater keeps skaters, and the team
            // query below also casts to Team so that its list is typed.
            var skaters = await dbContext.Competitors.Where(x => x is Skater).ToListAsync();
            var teams = await dbContext.Competitors.Where(x => x is Team).Cast<Team>().ToListAsync();
            var crudList = await SaveApiEventDataToLocalContext(dbContext, command.Event, competition, skaters, teams);
            return await dbContext.SaveChangesAndLogAsync(crudList);
        }
        catch (Exception ex)
        {
            // LogError returns an error number. The backup file is renamed to that number, an
            // underscore and the old name, for example 42_<name>, and throw then rethrows the same
            // exception with its stack trace.
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }
    
    /// <summary>
    /// Fetches or creates the competition, then SaveCompetitorsDataToLocalContext maps the list and
    /// returns a tuple. Only its second element, the entities to log, is used here.
    /// </summary>
    public async Task<int> Handle(SaveApiCompetitorListCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.CompetitorList.AffectedEntity, command.CompetitorList.AffectedId, command.CompetitorList.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.CompetitorList);
        try
        {
            var dbContext = _dbContext;
            var competition = await GetOrAddCompetition(dbContext, command.CompetitorList.CompetitionId);
            var (_, crudList) = await SaveCompetitorsDataToLocalContext(dbContext, command.CompetitorList, competition);
            var result = await dbContext.SaveChangesAndLogAsync(crudList);
            return result;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }

    /// <summary>
    /// Reconciles a start list into individual results. A payload CNR that is not yet in the
    /// competition gets a Skater when the CNR is unknown, plus a new IndividualResult. A stored
    /// individual result whose CNR is missing from the payload is removed. The remaining results
    /// get Position and Rank copied over.
    /// </summary>
    public async Task<int> Handle(SaveStartListCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.List.AffectedEntity, command.List.AffectedId, command.List.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.List);
        try
        {
            var dbContext = _dbContext;
            var competition = await GetOrAddCompetition(dbContext, command.List.CompetitionId);
            var updatedEntries = new List<IndividualResult>();
            // Snapshot of the CNRs of all results of the competition, of any result type, taken
            // before new results are added. It decides which payload entries count as newcomers.
            var competitingCnrs = competition.Results.Select(r => r.Competitor.CNR).ToList();
            foreach (var entry in command.List.Competitors.Where(x => competitingCnrs.All(y => y != x.Cnr)))
            {
                // add new skaters for this competition
                if (dbContext.Competitors.FirstOrDefault(x => x.CNR == entry.Cnr) == null)
                {
                    // Gender maps Genders.Male to "M" and every other value to "F".
                    dbContext.Skaters.Add(new Skater()
                    {
                        CNR = entry.Cnr,
                        LastName = entry.Name,
                        FirstName = entry.FirstName,
                        Gender = entry.Gender == Genders.Male ? "M" : "F",
                    });
                }
                // add competitor for this competition if not already included
                if (competition.Results.All(x => x.Competitor.CNR != entry.Cnr))
                {
                    // Competitor is resolved from Local, the tracked entities, which include a
                    // Skater added just above, so no save is needed before the link is set. Only
                    // Rank is taken from the entry here. Position is left at its default.
                    var newResult = new IndividualResult()
                    {
                        Competition = competition,
                        Competitor = dbContext.Competitors.Local.FirstOrDefault(x => x.CNR == entry.Cnr),
                        Cnr = entry.Cnr,
                        Rank = entry.Rank,
                    };
                
                    // The new result is tracked as added and also kept in updatedEntries, which
                    // feeds the logging list.
                    _dbContext.Add(newResult); 
                    updatedEntries.Add(newResult);
                }
            }

            // Only IndividualResult rows are considered, so results of other types on the same
            // competition are neither removed nor updated by this handler.
            foreach (var result in competition.Results.OfType<IndividualResult>())
            {
                // remove competitors that are not in provide list
                if (command.List.Competitors.All(x => x.Cnr != result.Competitor.CNR))
                {
                    // The row is marked for deletion and kept for logging. continue skips the copy
                    // step because the row has no counterpart in the payload.
                    _dbContext.Remove(result); 
                    updatedEntries.Add(result);
                    continue;
                }
                // A payload entry with this CNR exists, because otherwise the branch above would
                // have continued. If the payload lists a CNR twice, the first entry wins.
                var startListItem = command.List.Competitors.First(x => x.Cnr == result.Competitor.CNR);
                // Positions of 10 or more are never copied. A payload position of 12 leaves the
                // stored Position unchanged, while 3 replaces it when it differs.
                if (startListItem.Position < 10)
                {
                    if (startListItem.Position != result.Position)
                    {
                        result.Position = startListItem.Position;
                    }
                }
                
                if (startListItem.Rank != result.Rank)
                {
                    result.Rank = startListItem.Rank;
                }
            }
            // Only entries whose ApiId is null go into the list handed to SaveChangesAndLogAsync.
            // New results created above never set ApiId, so they are included. Rank and Position
            // edits to existing rows are not in this list. The return value is whatever that call
            // returns.
            var crudList = updatedEntries.Where(x => x.ApiId == null).Cast<IEntity>().ToList();
            var changes = await dbContext.SaveChangesAndLogAsync(crudList);
            return changes;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }
    /// <summary>
    /// Team version of the start list reconciliation, with the same steps as the individual start
    /// list. Unknown CNRs become Team competitors, results are TeamResult rows, and only TeamResult
    /// rows are removed or updated.
    /// </summary>
    public async Task<int> Handle(SaveTeamStartListCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.List.AffectedEntity, command.List.AffectedId, command.List.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.List);
        try
        {
            var dbContext = _dbContext;
            var competition = await GetOrAddCompetition(dbContext, command.List.CompetitionId);
            var updatedEntries = new List<TeamResult>();
            var competitingCnrs = competition.Results.Select(r => r.Competitor.CNR).ToList();
            foreach (var entry in command.List.Competitors.Where(x => competitingCnrs.All(y => y != x.Cnr)))
            {
                // add new skaters for this competition
                if (dbContext.Competitors.FirstOrDefault(x => x.CNR == entry.Cnr) == null)
                {
                    // An unknown CNR becomes a Team here, filled from the entry's name fields,
                    // with Gender "M" for Genders.Male and "F" for anything else.
                    dbContext.Teams.Add(new Team()
                    {
                        CNR = entry.Cnr,
                        LastName = entry.Name,
                        FirstName = entry.FirstName,
                        Gender = entry.Gender == Genders.Male ? "M" : "F",
                    });
                }
                // add competitor for this competition if not already included
                if (competition.Results.All(x => x.Competitor.CNR != entry.Cnr))
                {
                    var newResult = new TeamResult()
                    {
                        Competition = competition,
                        Competitor = dbContext.Competitors.Local.FirstOrDefault(x => x.CNR == entry.Cnr),
                        Cnr = entry.Cnr,
                        Rank = entry.Rank,
                    };
                
                    _dbContext.Add(newResult); 
                    updatedEntries.Add(newResult);
                }
            }

            foreach (var result in competition.Results.OfType<TeamResult>())
            {
                // remove competitors that are not in provide list
                if (command.List.Competitors.All(x => x.Cnr != result.Competitor.CNR))
                {
                    _dbContext.Remove(result); 
                    updatedEntries.Add(result);
                    continue;
                }
                var startListItem = command.List.Competitors.First(x => x.Cnr == result.Competitor.CNR);
                // Same rule as the individual start list: only positions below 10 replace the
                // stored Position, and Rank is copied whenever it differs.
                if (startListItem.Position < 10)
                {
                    if (startListItem.Position != result.Position)
                    {
                        result.Position = startListItem.Position;
                    }
                }
                
                if (startListItem.Rank != result.Rank)
                {
                    result.Rank = startListItem.Rank;
                }
            }
            var crudList = updatedEntries.Where(x => x.ApiId == null).Cast<IEntity>().ToList();
            var changes = await dbContext.SaveChangesAndLogAsync(crudList);
            return changes;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }
    /// <summary>
    /// Replaces officials group by group. For each group in the payload, the stored OfficialsSets
    /// with the same competition ApiId and group name are marked for removal. Each official is then
    /// either matched to a tracked set by competition, group, function, performance, dance name,
    /// discipline and skater, or added as a new set. Matched and new sets all go into the logging
    /// list.
    /// </summary>
    public async Task<int> Handle(SaveApiOfficialsCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.Officials.AffectedEntity, command.Officials.AffectedId, command.Officials.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.Officials);
        try
        {
            var dbContext = _dbContext;
            var competition = await GetOrAddCompetition(dbContext, command.Officials.CompetitionId);
            var updatedEntries = new List<OfficialsSet>();
            foreach (var group in command.Officials.Groups)
            {
                // The removal query runs once per group, before any official of that group is
                // handled. A group present in the payload is therefore rebuilt, while groups not
                // in the payload are left alone.
                dbContext.RemoveRange(dbContext.OfficialsSets.Where(x => x.CompetitionApiId == competition.ApiId && x.Group == group.GroupName).ToList());
                foreach (var official in group.Officials)
                {
                    // skaterApiId is taken from a set already gathered in this call whose ApiId
                    // equals the group's ResultId. When that set carries an IndividualResult, its
                    // competitor's ApiId is used. Otherwise the value is null.
                    var skaterApiId = (updatedEntries.FirstOrDefault(y => y.ApiId == group.ResultId)?.Result as IndividualResult)?.Competitor.ApiId;
                    // The match runs over Local only, so it sees sets tracked by the context,
                    // including sets added earlier in this loop. A repeated official with
                    // identical keys reuses the first set instead of adding another.
                    var existing = dbContext.OfficialsSets.Local.FirstOrDefault(x =>
                        x.CompetitionApiId == competition.ApiId
                        && x.Group == group.GroupName
                        && x.OfficialFunction == (Functions)official.Function
                        && x.Performance == official.Performance
                        && x.DanceName == official.DanceName
                        && x.Discipline == group.Discipline!.InternationalDiscipline
                        && x.SkaterApiId == skaterApiId);
                    if (existing != null)
                    {
                        updatedEntries.Add(existing);
                        continue;
                    }
                    // New sets take ApiId from the group's ResultId, so all officials of one group
                    // share that ApiId. OfficialFunction is a direct cast of the numeric Function.
                    // A null group Discipline throws here and ends in the catch block.
                    var officialsSet = new OfficialsSet()
                    {
                        ApiId = group.ResultId,
                        CompetitionApiId = command.Officials.CompetitionId,
                        Group = group.GroupName,
                        OfficialFunction = (Functions)official.Function,
                        Performance = official.Performance,
                        DanceName = official.DanceName,
                        Discipline = group.Discipline!.InternationalDiscipline, 
                        Name = official.Name, 
                        FirstName = official.FirstName, 
                        ClubName = official.ClubName,
                        Email = official.Email,
                        SkaterApiId = skaterApiId,
                    };
                
                    dbContext.Add(officialsSet); 
                    updatedEntries.Add(officialsSet);
                }
            }
            // Both reused and newly added sets are handed over for logging, but the removed ones
            // are not.
            var result = await dbContext.SaveChangesAndLogAsync(updatedEntries.Cast<IEntity>().ToList());
            return result;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }
    public async Task<int> Handle(SaveApiCompetitionCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.Competition.AffectedEntity, command.Competition.AffectedId, command.Competition.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.Competition);
        try
        {
            var dbContext = _dbContext;
            var competition = await GetOrAddCompetition(dbContext, command.Competition.Competition.Id);
            // SyncFrom copies the nested competition onto the entity and returns the related
            // entities it changed. The competition itself is appended so that it is logged as
            // well.
            var crudList = await competition.SyncFrom(dbContext, command.Competition.Competition);
            crudList.Add(competition);
            var result = await dbContext.SaveChangesAndLogAsync(crudList);
            return result;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }
    
    public async Task<int> Handle(SaveApiTrackCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.Track.AffectedEntity, command.Track.AffectedId, command.Track.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.Track);
        try
        {
            var dbContext = _dbContext;
            // The track is looked up by ApiId. A missing track is added with only its ApiId and an
            // AltitudeCorrectionFactor of 0, and SyncFrom fills the rest.
            var track = dbContext.Tracks.FirstOrDefault(x => x.ApiId == command.Track.TrackId);
            if (track == null)
            {
                track = dbContext.Add(new Track() { ApiId = command.Track.TrackId, AltitudeCorrectionFactor = 0M }).Entity;
            }
            var crudList = await track.SyncFrom(dbContext, command.Track);
            crudList.Add(track);
            var result = await dbContext.SaveChangesAndLogAsync(crudList);
            return result;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }

    public async Task<int> Handle(SaveApiSkaterCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.Skater.AffectedEntity, command.Skater.AffectedId, command.Skater.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.Skater);
        try
        {
            var dbContext = _dbContext;
            // The lookup runs over all Competitors, not only skaters, so a competitor of another
            // type with this ApiId is synced instead of a Skater being created. An unknown id adds
            // an empty Skater for SyncFrom to fill.
            var skater = dbContext.Competitors.FirstOrDefault(x => x.ApiId == command.Skater.Skater.Id);
            if (skater == null)
            {
                skater = dbContext.Add(new Skater()).Entity;
            }
            var crudList = await skater.SyncFrom(dbContext, command.Skater.Skater);
            crudList.Add(skater);
            var result = await dbContext.SaveChangesAndLogAsync(crudList);
            return result;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }     
    }

    /// <summary>
    /// Stores individual records. API records whose cache key matches a stored record are skipped.
    /// The rest are classified by type and category, tied to a stored distance and skater, and
    /// either update a matching record or become a new IndividualRecord. A record whose skater or
    /// distance cannot be found is dropped without logging.
    /// </summary>
    public async Task<int> Handle(SaveApiRecordListCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.List.AffectedEntity, command.List.AffectedId, command.List.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.List);
        try
        {
            var dbContext = _dbContext;
            // The payload's dates, track ids and member ids narrow the database query for existing
            // records. Records without a track contribute no track id.
            var dates = command.List.Records.Select(x => x.Date).ToArray();
            var trackIds = command.List.Records.Where(x => x.Track != null).Select(x => x.Track!.Id).ToArray();
            var skaterIds = command.List.Records.SelectMany(x => x.Members).Select(x => (int?)x.Id).ToArray();
            // Intersect keeps the entries of the Local snapshot taken here that also occur in the
            // filtered query's results. The query requires a track, so stored records without a
            // track never count as existing.
            var existingRecords = dbContext.IndividualRecords.Local.ToList().Intersect(dbContext.IndividualRecords
                .Include(IndividualRecord.IncludesProperty)
                .Where(x => dates.Contains(x.Date) && (x.Track != null && trackIds.Contains(x.Track.ApiId)) && skaterIds.Contains(x.Skater.ApiId)));
            var newRecords = new List<IndividualRecord>();
            // ExceptBy drops every API record whose CacheKey equals any key from the sequence that
            // GetCacheKeys yields for an existing record.
            foreach (var apiRecord in command.List.Records.ExceptBy(existingRecords.SelectMany(x => x.GetCacheKeys()), x => x.CacheKey))
            {
                // The record type follows the runtime type of the first entry in AverageOfRecords.
                // The gap, five, multi and team sprint record types map to their group. Anything
                // else, including a null first entry from an empty list, counts as Individual.
                var recordType = apiRecord.Records.AverageOfRecords.FirstOrDefault() switch
                {
                    ApiGap100mRecord => (int)RecordTypes.Gap,
                    ApiOneGap1000mRecord => (int)RecordTypes.Gap,
                    ApiOneGap1500mRecord => (int)RecordTypes.Gap,
                    ApiOneGap3000mRecord => (int)RecordTypes.Gap,
                    ApiTwoGap1500mRecord => (int)RecordTypes.Gap,
                    ApiTwoGap3000mRecord => (int)RecordTypes.Gap,
                    ApiThreeGap1500mRecord => (int)RecordTypes.Gap,
                    ApiFourGap1500mRecord => (int)RecordTypes.Gap,
                    ApiFive500mRecord => (int)RecordTypes.Five,
                    ApiAllround500m1500m5000m10000mRecord => (int)RecordTypes.Multi,
                    ApiMultiOneSprint500m1000m1500m5000mRecord => (int)RecordTypes.Multi,
                    ApiMultiTwoSprint3000m1500m5000mRecord => (int)RecordTypes.Multi,
                    ApiTeamSprint3Laps250mRecord => (int)RecordTypes.TeamSprint,
                    _ => (int)RecordTypes.Individual,
                };
                // When the first record's Discipline is "Junior" (case-insensitive), the category
                // becomes Youth | Junior. Otherwise it is 0. A missing first record also gives 0.
                var categories = apiRecord.Records.AverageOfRecords.FirstOrDefault()?.Discipline.Equals("Junior", StringComparison.OrdinalIgnoreCase) ?? false ? Categories.Youth | Categories.Junior : 0;
                // The distance id is the API distance followed by "m", plus "juv" for junior
                // records. So 500 gives "500m", or "500mjuv" when categories is Youth | Junior. If
                // no matching row exists, the record is skipped below.
                var distance = dbContext.Distances.FirstOrDefault(x => x.DistanceId == $"{apiRecord.Records.Distance}m{(categories == (Categories.Youth | Categories.Junior) ? "juv" : "")}");
                // The skater is the one whose ApiId equals the Id of the first listed member.
                var skater = dbContext.Competitors.OfType<Skater>().FirstOrDefault(x => x.ApiId == apiRecord.Members.FirstOrDefault()!.Id);
                if (skater != null && distance != null)
                {
                    // Country codes are compared trimmed and upper-cased, and a null second
                    // argument is treated as "". So " nor" and "NOR" are equal. The first argument
                    // is trimmed directly and must not be null.
                    bool CountryCodeCompare(string a, string b)
                    {
                        return a.Trim().ToUpper().CompareTo(b?.Trim().ToUpper() ?? "") == 0;
                    }
                    // An existing record matches on type, category, skater, track ApiId, distance
                    // id, date, time and country. On the country side, the record's own country
                    // code is used, then the skater's, then "". When nothing matches, a new
                    // IndividualRecord is added to the set and filled by the assignments below.
                    var individualRecord = dbContext.IndividualRecords.Local.ToList().Intersect(dbContext.IndividualRecords)
                        .FirstOrDefault(x => x.RecordType == (RecordTypes)recordType
                            && x.Category == categories
                            && x.Skater == skater
                            && x.Track?.ApiId == apiRecord.Records.Track?.Id
                            && Equals(x.Distance.DistanceId, distance.DistanceId)
                            && Equals(x.Date, apiRecord.Records.Date)
                            && Equals(x.Time, apiRecord.Records.Time)
                            && CountryCodeCompare(x.Country?.Code ?? skater.Country?.Code ?? "", apiRecord.Records.Country))
                        ?? dbContext.IndividualRecords.Add(new IndividualRecord())!;
                    individualRecord.RecordType = (RecordTypes)recordType;
                    individualRecord.Category = categories;
                    individualRecord.Skater = skater;
                    // Without an API track, the stored Track is left as it was, so an updated
                    // record keeps its track.
                    if (apiRecord.Records.Track != null)
                    {
                        individualRecord.Track = dbContext.Tracks.FirstOrDefault(x => x.ApiId == apiRecord.Records.Track.Id);
                    }
                    individualRecord.Distance = distance;
                    individualRecord.Date = apiRecord.Records.Date;
                    individualRecord.Time = apiRecord.Records.Time;
                    // If the API country equals the skater's country code, the skater's Country
                    // object is reused. Otherwise all countries are loaded and scanned in memory,
                    // because the local comparison function cannot be translated into a database
                    // query. No match gives null.
                    individualRecord.Country = CountryCodeCompare(apiRecord.Records.Country, skater.Country?.Code)
                        ? skater.Country
                        : dbContext.Countries.AsEnumerable().FirstOrDefault(x => CountryCodeCompare(x.Code, apiRecord.Records.Country));

                    // A record matched more than once in the same payload appears only once in the
                    // logging list.
                    if (!newRecords.Contains(individualRecord))
                    {
                        newRecords.Add(individualRecord);
                    }
                }
            }

            return await dbContext.SaveChangesAndLogAsync(newRecords.Cast<IEntity>().ToList());
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }

    /// <summary>
    /// Stores team records. A payload record whose cache key (date, track id, distance text, member
    /// ids and team name) already belongs to a stored team record is skipped. The rest are matched
    /// against stored team pursuit records or added, and their member slots are filled from stored
    /// skaters.
    /// </summary>
    public async Task<int> Handle(SaveApiTeamRecordListCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.List.AffectedEntity, command.List.AffectedId, command.List.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.List);
        try
        {
            var dbContext = _dbContext;
            // Unlike the individual handler, this query is not filtered, so every team record is
            // loaded with its includes before being intersected with the Local snapshot.
            var existingRecords = dbContext.TeamRecords.Local.ToList().Intersect(dbContext.TeamRecords
                .Include(TeamRecord.IncludesProperty));
            var newRecords = new List<TeamRecord>();
            var cacheKeysArray = existingRecords.SelectMany(x => x.GetCacheKeys()).ToArray();
            // A key is built for each API record and looked up in cacheKeysArray with Contains.
            // Whether a record is skipped depends on RecordCacheKey equality, including the
            // TeamName set through the initializer.
            foreach (var apiRecord in command.List.Records.Where(record => !cacheKeysArray.Contains(new RecordCacheKey(
                record.Date,
                record.Track?.Id,
                record.Records.Distance.ToString(),
                record.Members.Select(x => (int?)x.Id))
            {
                TeamName = record.TeamName
            })))
            {
                // Every record in this handler gets the TeamPursuit type. Category is read from
                // Records.Category, and "Junior" in any casing gives Youth | Junior.
                var recordType = (int)RecordTypes.TeamPursuit;
                var categories = apiRecord.Records.Category.Equals("Junior", StringComparison.OrdinalIgnoreCase) ? Categories.Youth | Categories.Junior : 0;
                // The distance id is built the same way as in the individual handler. If no stored
                // row matches, the record is skipped.
                var distance = dbContext.Distances.FirstOrDefault(x => x.DistanceId == $"{apiRecord.Records.Distance}m{(categories == (Categories.Youth | Categories.Junior) ? "juv" : "")}");
                if (distance != null)
                {
                    bool CountryCodeCompare(string a, string b)
                    {
                        return a.Trim().ToUpper().CompareTo(b?.Trim().ToUpper() ?? "") == 0;
                    }
                    var skaterIds = apiRecord.Members.Select(x => (int?)x.Id);
                    // In addition to the individual record fields, a match needs the team name
                    // (case-insensitive) and the same member ApiIds. Stored member ids are sorted
                    // ascending and compared element by element with skaterIds in payload order.
                    // The country is compared against the record's own code only.
                    var record = dbContext.TeamRecords.Local.ToList().Intersect(dbContext.TeamRecords)
                        .FirstOrDefault(x => x.RecordType == (RecordTypes)recordType
                            && x.Category == categories
                            && x.Track?.ApiId == apiRecord.Track?.Id
                            && Equals(x.Distance.DistanceId, distance.DistanceId)
                            && Equals(x.Date, apiRecord.Date)
                            && Equals(x.Time, apiRecord.Records.Time)
                            && CountryCodeCompare(x.Country?.Code ?? "", apiRecord.Records.Country)
                            && string.Equals(x.Name, apiRecord.TeamName, StringComparison.OrdinalIgnoreCase)
                            && System.Linq.Enumerable.SequenceEqual(x.Members.Select(x => x.Skater?.ApiId).OrderBy(id => id), skaterIds)) ?? dbContext.TeamRecords.Add(new TeamRecord());
                    record.RecordType = (RecordTypes)recordType;
                    record.Category = categories;
                    record.Name = apiRecord.TeamName;
                    if (apiRecord.Track != null)
                    {
                        record.Track = dbContext.Tracks.FirstOrDefault(x => x.ApiId == apiRecord.Track.Id);
                    }
                    record.Distance = distance;
                    record.Date = apiRecord.Date;
                    record.Time = apiRecord.Records.Time;
                    // The country is searched in memory across all countries. If no code matches,
                    // the result is null.
                    record.Country = dbContext.Countries.AsEnumerable().FirstOrDefault(x => CountryCodeCompare(x.Code, apiRecord.Records.Country))!;
                    // Enumerable.Join runs in memory over the Skaters set and yields each stored
                    // skater whose ApiId is in the payload, in the order Skaters is enumerated.
                    // Pair i fills member slot i: a slot is appended when the list is too short,
                    // the skater is set, and Order becomes i + 1, so the third pair gets Order 3.
                    // Slots beyond the joined count keep their old values.
                    System.Linq.Enumerable.Join(
                        dbContext.Skaters,
                        skaterIds.OrderBy(x => x),
                        s => s.ApiId,
                        id => id,
                        (skater, id) => skater
                    ).ForEach((skater, i) =>
                    {
                        if (record.Members.Count <= i)
                        {
                            record.Members.Add(new TeamRecordMember());
                        }

                        record.Members[i].Skater = skater;
                        record.Members[i].Order = (byte)(i + 1);
                    });

                    if (!newRecords.Contains(record))
                    {
                        newRecords.Add(record);
                    }
                }
            }

            return await dbContext.SaveChangesAndLogAsync(newRecords.Cast<IEntity>().ToList());
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }
    /// <summary>
    /// Syncs a team's membership. The team is found by ApiId or added with an empty LastName.
    /// Members are matched by skater ApiId, missing ones are added, and members absent from the
    /// payload are removed. Two saves follow: first the team, then the officials results carried by
    /// the payload members.
    /// </summary>
    public async Task<int> Handle(SaveApiTeamListCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.List.AffectedEntity, command.List.AffectedId, command.List.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.List);
        try
        {
            var dbContext = _dbContext;
            var team = await dbContext.Teams.FirstOrDefaultAsync(x => x.ApiId == command.List.TeamApiId)
                       ?? dbContext.Add(new Team { ApiId = command.List.TeamApiId, LastName = "" }).Entity;
            foreach (var apiMember in command.List.Members)
            {
                var member = team.Members.FirstOrDefault(x => x.Skater.ApiId == apiMember.Id);
                if (member == null)
                {
                    team.Members.Add(member = new TeamCompetitor());
                }
                // FirstAsync throws when no stored skater has this ApiId, which sends the whole
                // call to the catch block. Members that already existed also get their Skater
                // reassigned.
                member.Skater = await dbContext.Skaters.FirstAsync(x => x.ApiId == apiMember.Id);
            }
            // remove members not in API list
            foreach (var member in team.Members.Where(x => command.List.Members.All(y => x.Skater.ApiId != y.Id)).ToList())
            {
                team.Members.Remove(member);
            }
            // The result is 1 plus the second save's count when the team save succeeds, or 0 plus
            // that count when the team save throws. The team save's own count is not used, and its
            // exception is swallowed without logging.
            var result = 1;
            try
            {
                await dbContext.SaveChangesAndLogAsync([team]);
            }
            catch
            {
                result = 0;
            }
            // The values of every payload member's OfficialsApiResults, cast to IEntity, form the
            // second logging list.
            result += await dbContext.SaveChangesAndLogAsync(command.List.Members.SelectMany(x => x.OfficialsApiResults.Values).Cast<IEntity>().ToList());
            return result;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }
    
    /// <summary>
    /// Syncs individual results. First, stored individual results whose CNR is not in the payload
    /// are removed. Each payload result then gets a Skater if its CNR is unknown, a new or updated
    /// IndividualResult, laps matched by number, and clock data through SyncClock.
    /// </summary>
    public async Task<int> Handle(SaveApiIndividualResultsCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.List.AffectedEntity, command.List.AffectedId, command.List.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.List);
        try
        {
            var dbContext = _dbContext;
            var competition = await GetOrAddCompetition(dbContext, command.List.CompetitionId);
            var updatedEntries = new List<IndividualResult>();
            // Payload CNRs decide the removals. Payload CNRs 101 and 102 remove a stored
            // individual result for CNR 103.
            var cnrs = command.List.Results.Select(x => x.Cnr).ToList();
            foreach (var result in competition.Results.OfType<IndividualResult>().Where(x => cnrs.All(y => y != x.Competitor.CNR)))
            {
                dbContext.Remove(result);
                updatedEntries.Add(result);
            }
            foreach (var apiResult in command.List.Results)
            {
                // add new skaters for this competition
                if (dbContext.Competitors.FirstOrDefault(x => x.CNR == apiResult.Cnr) == null)
                {
                    dbContext.Skaters.Add(new Skater()
                    {
                        CNR = apiResult.Cnr,
                        LastName = apiResult.Name,
                        FirstName = apiResult.FirstName,
                        Gender = apiResult.Gender == Genders.Male ? "M" : "F",
                    });
                }
                
                // add competitor for this competition if not already included
                var result = competition.Results.OfType<IndividualResult>().FirstOrDefault(x => x.Competitor.CNR == apiResult.Cnr);
                if (result == null)
                {
                    // New results take their fields from the payload, with a null Position
                    // becoming 0. Condition maps status codes, so "dnf" gives 300 and an unlisted
                    // code or null gives 0. Warnings are joined with ";", so ["late","lane"]
                    // becomes "late;lane", while a null or empty list stores null.
                    result = new IndividualResult()
                    {
                        Competition = competition,
                        Competitor = dbContext.Competitors.Local.FirstOrDefault(x => x.CNR == apiResult.Cnr),
                        Cnr = apiResult.Cnr,
                        Rank = apiResult.Rank,
                        ApiId = apiResult.Id,
                        Position = apiResult.Position ?? 0,
                        ClassificationData = apiResult.ClassificationData,
                        ClassificationPosition = apiResult.ClassificationPosition,
                        Condition = apiResult.QualificationStatus switch
                        {
                            "q" => 1,
                            "qs" => 2,
                            "qf" => 3,
                            "d" => 8,
                            "ns" => 100,
                            "nf" => 101,
                            "dns" => 200,
                            "dnf" => 300,
                            "dq" => 400,
                            _ => 0
                        },
                        Time = apiResult.Time?.TotalTime,
                        TimePenalties = apiResult.Time?.PenaltyTime,
                        Laps = [],
                        Warnings = apiResult.Warnings?.Any() == true ? string.Join(";", apiResult.Warnings) : null!,
                    };
                
                    _dbContext.Add(result); 
                    updatedEntries.Add(result);
                }
                else
                { 
                    // update result
                    if (result.Rank != apiResult.Rank) result.Rank = apiResult.Rank;
                    // Position is nullable in the payload. A null value compares unequal to any
                    // stored value, so it is written as 0 on every pass.
                    if (result.Position != apiResult.Position) result.Position = apiResult.Position ?? 0;
                    if (result.ClassificationData != apiResult.ClassificationData) result.ClassificationData = apiResult.ClassificationData;
                    if (result.ClassificationPosition != apiResult.ClassificationPosition) result.ClassificationPosition = apiResult.ClassificationPosition;
                    // The status code is mapped twice with the same table, once to compare and
                    // once to assign, so both switches must change together.
                    if (result.Condition != (apiResult.QualificationStatus switch
                        {
                            "q" => 1,
                            "qs" => 2,
                            "qf" => 3,
                            "d" => 8,
                            "ns" => 100,
                            "nf" => 101,
                            "dns" => 200,
                            "dnf" => 300,
                            "dq" => 400,
                            _ => 0
                        })
                        ) result.Condition = apiResult.QualificationStatus switch
                        {
                            "q" => 1,
                            "qs" => 2,
                            "qf" => 3,
                            "d" => 8,
                            "ns" => 100,
                            "nf" => 101,
                            "dns" => 200,
                            "dnf" => 300,
                            "dq" => 400,
                            _ => 0
                        };
                    // Time and TimePenalties come from the payload's Time object, and a null Time
                    // clears both.
                    if (result.Time != apiResult.Time?.TotalTime) result.Time = apiResult.Time?.TotalTime;
                    if (result.TimePenalties != apiResult.Time?.PenaltyTime) result.TimePenalties = apiResult.Time?.PenaltyTime;
                    if (result.ApiId != apiResult.Id) result.ApiId = apiResult.Id;
                    // Warnings are reassigned on every update, unlike the guarded fields above,
                    // and every updated result is added to updatedEntries.
                    result.Warnings = apiResult.Warnings?.Any() == true ? string.Join(";", apiResult.Warnings) : null!;
                    updatedEntries.Add(result);
                }
                foreach (var apiLap in apiResult.Laps)
                {
                    // Laps are matched by Number, with the API number cast to decimal for the
                    // comparison. An unmatched number adds a new Lap to the context and to the
                    // result, and the result is flagged as updated once.
                    var lap = result.Laps.FirstOrDefault(x => x.Number == (decimal)apiLap.Number);
                    if (lap == null)
                    {
                        lap = dbContext.Add(new Lap()).Entity;
                        result.Laps.Add(lap);
                        if (!updatedEntries.Contains(result))
                        {
                            updatedEntries.Add(result);
                        }
                    }
                    // update lap
                    if (lap.Number != apiLap.Number) lap.Number = apiLap.Number;
                    if (lap.Time != apiLap.Time) lap.Time = apiLap.Time;
                    // SyncClock runs for each lap with the lap's Phases, and once more per result
                    // below with result.Phases. Both calls pass the result's Clocks and the
                    // payload competition id.
                    SyncClock(apiResult, command.List.CompetitionId, result.Clocks, lap.Phases, dbContext);
                }
                // remove laps no longer in API data 
                foreach (var lap in result.Laps.Where(x => apiResult.Laps.All(y => (decimal)y.Number != x.Number)))
                {
                    dbContext.Remove(lap);
                    if (!updatedEntries.Contains(result))
                    {
                        updatedEntries.Add(result);
                    }
                }
                
                SyncClock(apiResult, command.List.CompetitionId, result.Clocks, result.Phases, dbContext);
            }
            // An entry reaches the logging list only when the competition has no ApiId or has the
            // payload's id, and the result's ApiId is null. Results created or updated with a
            // non-null payload Id therefore stay out of the list.
            var crudList = updatedEntries.Where(x => (competition.ApiId == null || competition.ApiId == command.List.CompetitionId)
                                                     && x.ApiId == null).Cast<IEntity>().ToList();
            var changes = await dbContext.SaveChangesAndLogAsync(crudList);
            return changes;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }

    /// <summary>
    /// Replaces a competition's measurement rows with rows built from the payload. Each condition
    /// gives a main row, plus optional rows for start, distance and inner/outer values. The rows
    /// are numbered from a base that depends on whether the stored rows were below 1000.
    /// </summary>
    public async Task<int> Handle(SaveApiConditionsCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.Conditions.AffectedEntity, command.Conditions.AffectedId, command.Conditions.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.Conditions);
        try
        {
            var dbContext = _dbContext;
            var crudList = new List<IEntity>();
            // The stored rows decide endingnr. No stored rows gives 1000, stored rows all below
            // 1000 give 0, and any row of 1000 or more gives 1000.
            var existing = dbContext.MeasurementData.Where(x => x.CompetitionApiId == command.Conditions.CompetitionId).ToList();
            var endingnr = existing.Count == 0 ? 1000 :
                existing.All(x => x.MeasurementNr < 1000) ? 0 : 1000;
            dbContext.MeasurementData.RemoveRange(dbContext.MeasurementData.Where(x => x.CompetitionApiId == command.Conditions.CompetitionId).ToList());
            // index starts at 8000 - endingnr, so the main row number index + endingnr is 8000
            // plus the count of extra rows written so far. Extra rows add 1000 only when endingnr
            // is 0. With endingnr 0 the first START row is 9000 + START, and with endingnr 1000 it
            // is 7000 + START. After that one extra row, the next main row is 8001 in both cases.
            var index = 10000 - 2000 - endingnr;
            foreach (var condition in command.Conditions.Conditions)
            {
                crudList.Add(dbContext.Add(new MeasurementData()
                {
                    Time = condition.Time,
                    Ice = condition.Snap,
                    Air = condition.Air,
                    Humidity = condition.Humidity,
                    Wind = condition.Wind,
                    MeasurementNr = index + endingnr,
                    CompetitionApiId = command.Conditions.CompetitionId,
                }).Entity);
                // A start row stores the start value in Wind and the start wind in Air, with the
                // other fields at 0. It is written when either value is non-zero.
                if (condition.Start != 0 || condition.StartWind != 0)
                {
                    crudList.Add(dbContext.Add(new MeasurementData()
                    {
                        Time = 0M,
                        Ice = 0M,
                        Air = condition.StartWind,
                        Humidity = 0M,
                        Wind = condition.Start,
                        MeasurementNr = (index++) + (endingnr == 0 ? 1000 : 0) + Conditions.START,
                        CompetitionApiId = command.Conditions.CompetitionId,
                    }).Entity);
                }
                // A distance row is written only for a non-zero Distance, and DistanceWind goes
                // into Air even when it is zero.
                if (condition.Distance != 0)
                {
                    crudList.Add(dbContext.Add(new MeasurementData()
                    {
                        Time = 0M,
                        Ice = 0M,
                        Air = condition.DistanceWind,
                        Humidity = 0M,
                        Wind = condition.Distance,
                        MeasurementNr = (index++) + (endingnr == 0 ? 1000 : 0) + Conditions.DISTANCE,
                        CompetitionApiId = command.Conditions.CompetitionId,
                    }).Entity);
                }
                // Inner and outer values produce two rows under the INNER offset, with consecutive
                // index values. The first holds InnerWind in Air, and the second holds Inner in
                // Time and Outer in Ice.
                if (condition.Inner != 0 || condition.Outer != 0 || condition.InnerWind != 0)
                {
                    crudList.Add(dbContext.Add(new MeasurementData()
                    {
                        Time = 0M,
                        Ice = 0M,
                        Air = condition.InnerWind,
                        Humidity = 0M,
                        Wind = 0M,
                        MeasurementNr = (index++) + (endingnr == 0 ? 1000 : 0) + Conditions.INNER,
                        CompetitionApiId = command.Conditions.CompetitionId,
                    }).Entity);
                    crudList.Add(dbContext.Add(new MeasurementData()
                    {
                        Time = condition.Inner,
                        Ice = condition.Outer,
                        Air = 0M,
                        Humidity = 0M,
                        Wind = 0M,
                        MeasurementNr = (index++) + (endingnr == 0 ? 1000 : 0) + Conditions.INNER,
                        CompetitionApiId = command.Conditions.CompetitionId,
                    }).Entity);
                }
            }
            var result = await dbContext.SaveChangesAndLogAsync(crudList);
            return result;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }

    /// <summary>
    /// Mass start version of the start list reconciliation. Unknown CNRs become Skater competitors,
    /// new rows are MassStartResult, and only MassStartResult rows are removed or updated.
    /// </summary>
    public async Task<int> Handle(SaveMsStartListCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.List.AffectedEntity, command.List.AffectedId, command.List.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.List);
        try
        {
            var dbContext = _dbContext;
            var competition = await GetOrAddCompetition(dbContext, command.List.CompetitionId);
            var updatedEntries = new List<MassStartResult>();
            var competitingCnrs = competition.Results.Select(r => r.Competitor.CNR).ToList();
            foreach (var entry in command.List.Competitors.Where(x => competitingCnrs.All(y => y != x.Cnr)))
            {
                // add new skaters for this competition
                if (dbContext.Competitors.FirstOrDefault(x => x.CNR == entry.Cnr) == null)
                {
                    dbContext.Skaters.Add(new Skater()
                    {
                        CNR = entry.Cnr,
                        LastName = entry.Name,
                        FirstName = entry.FirstName,
                        Gender = entry.Gender == Genders.Male ? "M" : "F",
                    });
                }
                // add competitor for this competition if not already included
                if (competition.Results.All(x => x.Competitor.CNR != entry.Cnr))
                {
                    var newResult = new MassStartResult()
                    {
                        Competition = competition,
                        Competitor = dbContext.Competitors.Local.FirstOrDefault(x => x.CNR == entry.Cnr),
                        Cnr = entry.Cnr,
                        Rank = entry.Rank,
                    };
                
                    _dbContext.Add(newResult); 
                    updatedEntries.Add(newResult);
                }
            }

            foreach (var result in competition.Results.OfType<MassStartResult>())
            {
                // remove competitors that are not in provide list
                if (command.List.Competitors.All(x => x.Cnr != result.Competitor.CNR))
                {
                    _dbContext.Remove(result); 
                    updatedEntries.Add(result);
                    continue;
                }
                var startListItem = command.List.Competitors.First(x => x.Cnr == result.Competitor.CNR);
                // As in the other start lists, only positions below 10 replace the stored
                // Position.
                if (startListItem.Position < 10)
                {
                    if (startListItem.Position != result.Position)
                    {
                        result.Position = startListItem.Position;
                    }
                }
                
                if (startListItem.Rank != result.Rank)
                {
                    result.Rank = startListItem.Rank;
                }
            }
            var crudList = updatedEntries.Where(x => x.ApiId == null).Cast<IEntity>().ToList();
            var changes = await dbContext.SaveChangesAndLogAsync(crudList);
            return changes;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }

    /// <summary>
    /// Same flow as the individual results handler, but without time, time penalties or
    /// classification fields. Laps are MassStartLap rows carrying individual and total ranks and
    /// points.
    /// </summary>
    public async Task<int> Handle(SaveApiMassStartResultsCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.List.AffectedEntity, command.List.AffectedId, command.List.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.List);
        try
        {
            var dbContext = _dbContext;
            var competition = await GetOrAddCompetition(dbContext, command.List.CompetitionId);
            var updatedEntries = new List<MassStartResult>();
            var cnrs = command.List.Results.Select(x => x.Cnr).ToList();
            foreach (var result in competition.Results.OfType<MassStartResult>().Where(x => cnrs.All(y => y != x.Competitor.CNR)))
            {
                dbContext.Remove(result);
                updatedEntries.Add(result);
            }
            foreach (var apiResult in command.List.Results)
            {
                // add new skaters for this competition
                if (dbContext.Competitors.FirstOrDefault(x => x.CNR == apiResult.Cnr) == null)
                {
                    dbContext.Skaters.Add(new Skater()
                    {
                        CNR = apiResult.Cnr,
                        LastName = apiResult.Name,
                        FirstName = apiResult.FirstName,
                        Gender = apiResult.Gender == Genders.Male ? "M" : "F",
                    });
                }
                
                // add competitor for this competition if not already included
                var result = competition.Results.OfType<MassStartResult>().FirstOrDefault(x => x.Competitor.CNR == apiResult.Cnr);
                if (result == null)
                {
                    result = new MassStartResult()
                    {
                        Competition = competition,
                        Competitor = dbContext.Competitors.Local.FirstOrDefault(x => x.CNR == apiResult.Cnr),
                        Cnr = apiResult.Cnr,
                        Rank = apiResult.Rank,
                        ApiId = apiResult.Id,
                        Position = apiResult.Position ?? 0,
                        Condition = apiResult.QualificationStatus switch
                        {
                            "q" => 1,
                            "qs" => 2,
                            "qf" => 3,
                            "d" => 8,
                            "ns" => 100,
                            "nf" => 101,
                            "dns" => 200,
                            "dnf" => 300,
                            "dq" => 400,
                            _ => 0
                        },
                        Laps = [],
                        Warnings = apiResult.Warnings?.Any() == true ? string.Join(";", apiResult.Warnings) : null!,
                    };
                
                    _dbContext.Add(result); 
                    updatedEntries.Add(result);
                }
                else
                { 
                    // update result
                    if (result.Rank != apiResult.Rank) result.Rank = apiResult.Rank;
                    if (result.Position != apiResult.Position) result.Position = apiResult.Position ?? 0;
                    if (result.Condition != (apiResult.QualificationStatus switch
                    {
                        "q" => 1,
                        "qs" => 2,
                        "qf" => 3,
                        "d" => 8,
                        "ns" => 100,
                        "nf" => 101,
                        "dns" => 200,
                        "dnf" => 300,
                        "dq" => 400,
                        _ => 0
                    })
                       ) result.Condition = apiResult.QualificationStatus switch
                    {
                        "q" => 1,
                        "qs" => 2,
                        "qf" => 3,
                        "d" => 8,
                        "ns" => 100,
                        "nf" => 101,
                        "dns" => 200,
                        "dnf" => 300,
                        "dq" => 400,
                        _ => 0
                    };
                    result.Warnings = apiResult.Warnings?.Any() == true ? string.Join(";", apiResult.Warnings) : null!;
                    if (result.ApiId != apiResult.Id) result.ApiId = apiResult.Id;
                    updatedEntries.Add(result);
                }
                foreach (var apiLap in apiResult.Laps)
                {
                    // A stored lap with this number that is not a MassStartLap yields null here,
                    // so a new MassStartLap is added alongside it.
                    var individualLap = result.Laps.FirstOrDefault(x => x.Number == (decimal)apiLap.Number) as MassStartLap;
                    if (individualLap == null)
                    {
                        individualLap = dbContext.Add(new MassStartLap()).Entity;
                        result.Laps.Add(individualLap);
                        
                        if (!updatedEntries.Contains(result))
                        {
                            updatedEntries.Add(result);
                        }
                    }
                    // update lap
                    if (individualLap.Number != apiLap.Number) individualLap.Number = apiLap.Number;
                    if (individualLap.IndividualRank != apiLap.IndividualRank) individualLap.IndividualRank = apiLap.IndividualRank;
                    if (individualLap.TotalRank != apiLap.TotalRank) individualLap.TotalRank = apiLap.TotalRank;
                    if (individualLap.Points != apiLap.Points) individualLap.Points = apiLap.Points;
                    if (individualLap.TotalPoints != apiLap.TotalPoints) individualLap.TotalPoints = apiLap.TotalPoints;
                    SyncClock(apiResult, command.List.CompetitionId, result.Clocks, individualLap.Phases, dbContext);
                }
                // remove laps no longer in API data 
                foreach (var lap in result.Laps.Where(x => apiResult.Laps.All(y => (decimal)y.Number != x.Number)))
                {
                    dbContext.Remove(lap);
                    if (!updatedEntries.Contains(result))
                    {
                        updatedEntries.Add(result);
                    }
                }
                
                // SyncClock also runs per lap above with the lap's Phases. This call covers the
                // result's own Phases.
                SyncClock(apiResult, command.List.CompetitionId, result.Clocks, result.Phases, dbContext);
            }
            // Same logging filter as the individual results: competition without an ApiId or with
            // the payload's id, and result without an ApiId.
            var crudList = updatedEntries.Where(x => (competition.ApiId == null || competition.ApiId == command.List.CompetitionId)
                                                     && x.ApiId == null).Cast<IEntity>().ToList();
            var changes = await dbContext.SaveChangesAndLogAsync(crudList);
            return changes;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }

    /// <summary>
    /// Stores finish photos. The first photo in the payload triggers removal of all stored photos
    /// of the competition. Each photo is then linked to the individual result with the same group
    /// and lane and given millisecond times and a timing type. It either updates a tracked photo
    /// for that result and lane or is added. An empty payload leaves the stored photos untouched.
    /// </summary>
    public async Task<int> Handle(SaveFinishPhotoListCommand command)
    {
        var backupFileName = FilePath.GetBackupFileName(command.List.AffectedEntity, command.List.AffectedId, command.List.BroadcastingType);
        await FileManager.Instance.SaveFileAsync(backupFileName, command.List);
        try
        {
            var dbContext = _dbContext;
            var hasPhotos = false;
            var crudList = new List<IEntity>();
            foreach (var photo in command.List.Photos)
            {
                // The start list entry is matched by competition ApiId, group name and lane code.
                // No match leaves startList null, which zeroes both times and sets the TimingType
                // to None.
                var startList = dbContext.IndividualResults.FirstOrDefault(x => x.Competition.ApiId == command.List.CompetitionId
                    && x.Group == photo.GroupName && x.Lane == photo.Lane);
                // Lane codes "i", "b" and "o" map to Left, Middle/Both and Right, and any other
                // code gives "Other".
                var laneName = photo.Lane switch
                {
                    "i" => "Left",
                    "b" => "Middle/Both", 
                    "o" => "Right",
                    _ => "Other"
                };
                // hasPhotos makes the removal run only once, and only when at least one photo
                // arrives.
                if (!hasPhotos)
                {
                    var storedPhotos = await dbContext.FinishPhotos.Where(x => x.CompetitionApiId == command.List.CompetitionId).ToListAsync();
                    dbContext.RemoveRange(storedPhotos);
                    hasPhotos = true;
                }
                // A tracked photo is reused when it belongs to the same result and has the same
                // lane name, compared case-insensitively. Without a start list entry nothing is
                // matched.
                var existing = startList != null ? dbContext.FinishPhotos.Local.FirstOrDefault(x => x.IndividualResult?.Id == startList.Id
                                                                                              && x.LaneName.Equals(laneName, StringComparison.OrdinalIgnoreCase)) : null;
                // Times are seconds cut to three decimals by SetDecimalDigits and multiplied by
                // 1000, so 37.5 becomes 37500. They are 0 when the result has no ApiId or the
                // photo time is null. TimingType is None without an ApiId, ManualOnly without a
                // record time, ManualControledFinish without a clock time, and Electronical when
                // both times exist.
                var newPhoto = new FinishPhoto
                {
                    IndividualResult = startList,
                    RecordTime = String.IsNullOrEmpty(startList?.ApiId) ? 0 : (int)(GD.Toolkit.Number.NumberFormatter.SetDecimalDigits((decimal)(photo.RecordTimeInSecs ?? 0), 3) * 1000),
                    ClockTime = String.IsNullOrEmpty(startList?.ApiId) ? 0 : (int)(GD.Toolkit.Number.NumberFormatter.SetDecimalDigits((decimal)(photo.ClockTimeInSecs ?? 0), 3) * 1000),
                    TimingType = (string.IsNullOrEmpty(startList?.ApiId) ? FinishTimingType.None : (photo.RecordTimeInSecs == null ? FinishTimingType.ManualOnly : photo.ClockTimeInSecs == null ? FinishTimingType.ManualControledFinish : FinishTimingType.Electronical)).ToString(),
                    LaneName = laneName,
                    ImagePath = photo.PhotoUrl,
                    Note = photo.Note,
                    Tag = photo.Tag,
                    Disciplin = Discipline.Sprint,
                    CompetitionApiId = command.List.CompetitionId
                };
                // A reused photo only gets its times, timing type, result link and tag refreshed.
                // Its image path, note and lane keep their values, and it is not added to
                // crudList.
                if (existing != null)
                {
                    existing.RecordTime = newPhoto.RecordTime;
                    existing.ClockTime = newPhoto.ClockTime;
                    existing.TimingType = newPhoto.TimingType;
                    existing.IndividualResult = newPhoto.IndividualResult;
                    existing.Tag = newPhoto.Tag;
                }
                else
                {
                    crudList.Add(dbContext.Add(newPhoto).Entity);
                }
            }
            // Only newly added photos are handed over for logging.
            var result = await dbContext.SaveChangesAndLogAsync(crudList);
            return result;
        }
        catch (Exception ex)
        {
            var errorNr = Logger.LogError(ex, ex.Message);
            await FileManager.Instance.MoveFileAsync(backupFileName, $"{errorNr}_{backupFileName}");
            throw;
        }
    }
}
