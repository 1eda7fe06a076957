#pragma warning disable CS1591
#nullable disable
using System.Data.Entity;
using FenraTor.API.Model;
using FenraTor.API.Model.Abstract;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Commands;
using FenraTor.Infrastructure.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Country = FenraTor.DAL.Entities.Country;
using Track = FenraTor.DAL.Entities.Track;

namespace FenraTor.ImportExport.CommandHandlers
{
    /// <summary>
    /// Handles API object synchronization commands.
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
        /// <summary>
        /// Saves API team records.
        /// </summary>
        /// <param name="command">Command.</param>
        public async Task<int> HandleAsync(SaveApiTeamRecordListCommand command)
        {
            // An empty batch returns before a context or transaction is opened, so nothing is read
            // or written.
            if (command.Records.Length == 0) return 0;

            using var context = this._db.GetDbContext();
            // Serializable isolation keeps the duplicate check below consistent with the insert,
            // so two concurrent imports of the same dates cannot both add a record. The
            // transaction may be null when the context exposes no Database, and then the save runs
            // without one.
            using var transaction = context.Database?.BeginTransaction(System.Data.IsolationLevel.Serializable);

            // Existing records are loaded only for the dates present in the batch, which keeps the
            // duplicate check to one query instead of one per record.
            var dates = command.Records
                .Select(record => record.Date)
                .Distinct()
                .ToArray();
            var records = await context.Set<TeamRecord>()
                .Include(record => record.Track)
                .Include(record => record.Members.Select(member => member.Skater))
                .Where(record => dates.Contains(record.Date))
                .ToListAsync();
            var trackIds = command.Records
                .Where(record => record.Track != null)
                .Select(record => record.Track.Id)
                .Distinct()
                .ToArray();
            var tracks = await context.Set<Track>()
                .Where(track => track.ApiId.HasValue && trackIds.Contains(track.ApiId.Value))
                .ToListAsync();
            var skaterIds = command.Records
                .SelectMany(record => record.Members)
                .Select(member => member.Id)
                .Distinct()
                .ToArray();
            var skaters = await context.Set<Skater>()
                .Where(skater => skater.ApiId.HasValue && skaterIds.Contains(skater.ApiId.Value))
                .ToListAsync();
            foreach (var apiRecord in command.Records)
            {
                // The service spells lap distances with an extra underscore, so "TP_8_LAPS"
                // becomes the local "TP_8LAPS". Any other or missing distance aborts the whole
                // batch before anything is saved.
                var distanceId = apiRecord.Distance?.Identifier switch
                {
                    "TP_8_LAPS" => "TP_8LAPS",
                    "TP_6_LAPS" => "TP_6LAPS",
                    "TS_3_LAPS" => "TS_3LAPS",
                    "TR_7_LAPS" => "TR_7LAPS",
                    _ => throw new InvalidOperationException($"Unknown distance for API team record {apiRecord.Id}.")
                };
                // "F" maps to Categories.Women and "X" to the mixed category. An unknown gender aborts
                // the batch like an unknown distance.
                var category = apiRecord.Gender switch
                {
                    "M" => Categories.Men,
                    "F" => Categories.Women,
                    "X" => Categories.Mixed,
                    _ => throw new InvalidOperationException($"Unknown category for API team record {apiRecord.Id}.")
                };
                var recordType = this.GetRecordType(apiRecord.Type);
                // National records take the record's own country when one is given. Otherwise the
                // team country is used, and an empty string stands in for none so the comparison
                // below can treat a missing country as equal to a stored null.
                var country = recordType == RecordTypes.National && !string.IsNullOrWhiteSpace(apiRecord.Country)
                    ? apiRecord.Country
                    : apiRecord.TeamCountry ?? "";
                var trackId = apiRecord.Track?.Id;
                // Member ids are sorted so that the same team listed in a different order still
                // counts as a duplicate.
                var memberIds = apiRecord.Members
                    .Select(member => (int?)member.Id)
                    .OrderBy(id => id)
                    .ToArray();
                // A record is skipped only when every field matches, including the team name and
                // country ignoring case and the same set of members. Because new records are
                // appended to this list, a repeat within the same batch is skipped too.
                if (records.Any(
                    record => record.RecordType == recordType
                        && record.Category == category
                        && record.Distance.DistanceId == distanceId
                        && record.Date == apiRecord.Date
                        && record.Time == apiRecord.Time
                        && record.Track?.ApiId == trackId
                        && string.Equals(record.Name, apiRecord.TeamName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(record.Country?.Code ?? "", country, StringComparison.OrdinalIgnoreCase)
                        && record.Members.Select(member => member.Skater?.ApiId).OrderBy(id => id).SequenceEqual(memberIds)))
                {
                    continue;
                }
                
                var track = null as Track;
                if (apiRecord.Track != null)
                {
                    // The tracks list grows as tracks are created, so a second record on a new
                    // track reuses the first instance instead of adding the track twice.
                    track = tracks.FirstOrDefault(item => item.ApiId == trackId);
                    if (track == null)
                    {
                        track = CreateTrack(apiRecord.Track);
                        context.Set<Track>().Add(track);
                        tracks.Add(track);
                    }
                }

                var distance = new Distance(distanceId);
                var record = new TeamRecord()
                {
                    Name = apiRecord.TeamName,
                    Country = new Country(country),
                    Track = track,
                    Category = category,
                    Distance = distance,
                    RecordType = recordType,
                    Time = apiRecord.Time,
                    Date = apiRecord.Date,
                    Members = new List<TeamRecordMember>(),
                    Laps = GetWholeTeamRecordLaps(apiRecord.Laps, distance.Laps)
                };
                foreach (var member in apiRecord.Members)
                {
                    // Skaters created for earlier records are cached in this list as well, so a
                    // skater in several teams is synced only once per batch.
                    var skater = skaters.FirstOrDefault(item => item.ApiId == member.Id);
                    if (skater == null)
                    {
                        skater = await this.SyncSkater(context.Set<Skater>(), member);
                        skaters.Add(skater);
                    }

                    // Number follows the order the service lists members, starting at 1, not the
                    // sorted order used for the duplicate check.
                    record.Members.Add(new TeamRecordMember()
                    {
                        Skater = skater,
                        Number = record.Members.Count + 1
                    });
                }
                context.Set<TeamRecord>().Add(record);
                records.Add(record);
            }
            // All inserts are saved in one call, and the transaction is committed only after it
            // succeeds. An exception disposes the transaction, which leaves nothing written.
            var count = await context.SaveChangesAsync();
            transaction?.Commit();

            return count;
        }

#if OTHER_API_VERSION // another version's handler: reads members the commands/entities lack
        /// <summary>
        /// Saves API individual results.
        /// </summary>
        /// <param name="competitionId">Competition on which to save individual results.</param>
        /// <param name="clock">Clock result instance.</param>
        /// <param name="results">API individual results.</param>
        /// <param name="context">Database context.</param>
        private async Task<int> SaveApiIndividualResults(int competitionId, Clock clock, IApiResult[] results, IDbContext context)
        {
            // Existing lap rows are matched only for this competition and for the lap count of the
            // first result, so every result is assumed to have as many laps as results[0]. An
            // empty results array fails here.
            var lapResults = await context.Set<LapResult>()
                .Where(result => result.Count == results[0].Laps.Count && result.Competition.Id == competitionId)
                .ToListAsync();
            // All results are synced concurrently on the same context, and their lap rows are
            // written only after every sync has finished.
            var resultTasks = results
                .Select(async result => (ClockResult)await this.SyncResult(competitionId, result, results, context))
                .ToList();

            await Task.WhenAll(resultTasks);
            foreach (ClockResult result in resultTasks.Select(task => task.Result))
            {
                // Cell is 1-based and indexes back into the results array, so results must be
                // ordered by cell.
                var apiResult = results[result.Cell - 1];
                foreach (var lap in apiResult.Laps)
                {
                    // A lap counts as finished when it has a time or is marked DNF. A DNS lap with
                    // no pulses leaves no pulse or lap row at all.
                    var finished = lap.Time != default || lap.Status == "DNF";
                    if (lap.Status == "DNS" && lap.Pulses.Count == 0)
                    {
                        continue;
                    }

                    var pulse = new Pulse(lap.Number == 1)
                    {
                        Clock = clock,
                        Timestamp = finished ? lap.Time : default!,
                        Cell = result.Cell,
                        TotalCellHits = finished ? lap.Number : 0
                    };
                    context.Set<Pulse>().Add(pulse);

                    var niceLap = new Lap(lap.Number == 1)
                    {
                        Timestamp = finished ? lap.Time : default!,
                        Clock = clock,
                        Cell = result.Cell,
                        Pulse = pulse,
                        TotalCellHits = finished ? lap.Number : 0,
                        Notification = string.Join(", ", lap.Pulses.Select(p => $"{p.Name}, {p.Type}, {p.SignalStrength}, {p.Odr}, {p.DetectedPulse}")) + "; Splits: " + string.Join(", ", lap.Splits)
                    };
                    context.Set<Lap>().Add(niceLap);

                    if (finished)
                    {
                        // An existing row for the same result and lap is updated instead of
                        // duplicated. It is added only when it is new, which is shown by its
                        // default Id.
                        var lapResult = lapResults.FirstOrDefault(
                            item => item.Result.Id == result.Id
                                && item.Lap == lap.Number) ?? new LapResult();
                        lapResult.Result = result;
                        lapResult.Lap = lap.Number;
                        lapResult.Count = results[0].Laps.Count;
                        lapResult.Competition = result.Competition;
                        lapResult.Laptime = lap.Time;
                        if (lapResult.Id == default)
                        {
                            context.Set<LapResult>().Add(lapResult);
                        }

                        foreach (var split in lap.Splits)
                        {
                            // IndexOf returns the first match, so two equal split times share an
                            // index. Each later split's factor is the previous split divided by
                            // this one. For example, splits of 10 and 20 give factors of 1 and
                            // 0.5.
                            var index = lap.Splits.IndexOf(split);
                            var factor = index == 0 ? 1 : lap.Splits[index - 1] / split;
                            var splitResult = lapResults.FirstOrDefault(
                                item => item.Result.Id == result.Id
                                    && item.Lap == lap.Number
                                    && item.Split == index + 1) ?? new LapResult();
                            splitResult.Result = result;
                            splitResult.Lap = lap.Number;
                            splitResult.Split = index + 1;
                            splitResult.DistanceFactor = factor;
                            splitResult.Count = results[0].Laps.Count;
                            splitResult.Competition = result.Competition;
                            splitResult.Laptime = split;
                            if (splitResult.Id == default)
                            {
                                context.Set<LapResult>().Add(splitResult);
                            }
                        }
                    }
                }

                // Pulses the clock could not assign to a cell are stored together with the
                // results.
                foreach (var pulse in result.Clock.UnknownPulses)
                {
                    context.Set<Pulse>().Add(pulse);
                }
            }

            return await context.SaveChangesAsync();
        }
#endif
    }
}
