/*
 * Builds one read-only snapshot of a single competition from the database: its event, track,
 * officials, distance and category, its start and end times, averaged weather readings and the
 * current world and track record times. LoadAsync opens one Entity Framework context, disposes it
 * when done, and runs three queries in order: the competition, its condition readings, then the
 * matching records. If the first query finds nothing, the method returns null before the other two
 * run. Condition and record rows are loaded into memory and then sorted and picked there.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.Infrastructure.CompetitionInformation;

public sealed class CompetitionInformationLoader : ICompetitionInformationLoader
{
    /// <summary>
    /// Each LoadAsync call takes its own context from this factory and disposes it at the end.
    /// </summary>
    private readonly IDbContextFactory _factory;

    public CompetitionInformationLoader(IDbContextFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    public async Task<CompetitionInformationSnapshot?> LoadAsync(int eventId, int competitionId)
    {
        using var dbContext = _factory.GetDbContext();

        // Projects only the needed columns and flattens the event, track and country chain.
        // SingleOrDefaultAsync gives null when nothing matches and throws if the pair matches more
        // than one row. A missing starter or referee yields null names.
        var competition = await dbContext.Set<Competition>()
            .Where(c => c.EventId == eventId && c.CompetitionId == competitionId)
            .Select(c => new
            {
                c.EventId,
                c.CompetitionId,
                CompetitionName = c.Name,
                EventName = c.Event.Name,
                c.Event.TrackId,
                TrackName = c.Event.Track.Name,
                TrackPlace = c.Event.Track.Place,
                CountryCode = c.Event.Track.Country.Code,
                c.Event.Track.IsOutdoor,
                StarterFirstName = c.Starter == null ? null : c.Starter.FirstName,
                StarterLastName = c.Starter == null ? null : c.Starter.LastName,
                RefereeFirstName = c.Referee == null ? null : c.Referee.FirstName,
                RefereeLastName = c.Referee == null ? null : c.Referee.LastName,
                c.Distance.DistanceId,
                c.CategoryDbValue,
                c.ScheduleTime
            })
            .SingleOrDefaultAsync()
            .ConfigureAwait(false);

        if (competition == null)
            return null;

        // Readings are filtered by competition id alone, and every occasion is loaded so the
        // averages below cover all of them.
        var conditionRows = await dbContext.Set<Condition>()
            .Where(c => c.CompetitionId == competitionId)
            .Select(c => new
            {
                c.ConditionId,
                c.OccasionDbValue,
                c.TimeStamp,
                c.AirTemperature,
                c.IceTemperature,
                c.Humidity
            })
            .ToListAsync()
            .ConfigureAwait(false);

        // Among "start" readings this takes the one with the earliest timestamp, with ties going
        // to the lower ConditionId, or null when there are none.
        var latestStart = conditionRows
            .Where(c => c.OccasionDbValue == "start")
            .OrderBy(c => c.TimeStamp)
            .ThenBy(c => c.ConditionId)
            .FirstOrDefault();

        // Among "end" readings this takes the newest. For two readings with the same timestamp and
        // ids 7 and 9, it picks 9.
        var latestEnd = conditionRows
            .Where(c => c.OccasionDbValue == "end")
            .OrderByDescending(c => c.TimeStamp)
            .ThenByDescending(c => c.ConditionId)
            .FirstOrDefault();

        var distanceType = new Distance(competition.DistanceId).DistanceType;
        // A stored "M" maps to men and "F" to women; any other value, null included, maps to
        // mixed.
        var category = competition.CategoryDbValue == "M"
            ? Categories.Men
            : competition.CategoryDbValue == "F"
                ? Categories.Women
                : Categories.Mixed;

        decimal? wrTime = null;
        decimal? trTime = null;

        // Every distance of this version is raced over a set distance, so records always apply.
        {
            // Matches world records for this distance from any track, but track records only when
            // they were set on this competition's track.
            var recordQuery = dbContext.Set<Record>()
                .Where(r => r.Distance.DistanceId == competition.DistanceId &&
                            (r.RecordTypeDbValue == "WR" ||
                             (r.RecordTypeDbValue == "TR" && r.TrackId == (int?)competition.TrackId)));

            // The named RecordRow type, unlike an anonymous type, lets both branches assign the
            // same query variable.
            IQueryable<RecordRow> recordRows;
            // An individual record is matched through its skater's gender code, while a team
            // record carries its own category code. Either way the code must equal the
            // competition's stored code exactly.
            if (distanceType == DistanceType.IndividualDistance)
            {
                recordRows = recordQuery.OfType<IndividualRecord>()
                    .Where(r => r.Skater.GenderDbValue == competition.CategoryDbValue)
                    .Select(r => new RecordRow
                    {
                        Id = r.RecordId,
                        Type = r.RecordTypeDbValue,
                        Date = r.Date,
                        Time = r.Time
                    });
            }
            else
            {
                recordRows = recordQuery.OfType<TeamRecord>()
                    .Where(r => r.CategoryDbValue == competition.CategoryDbValue)
                    .Select(r => new RecordRow
                    {
                        Id = r.RecordId,
                        Type = r.RecordTypeDbValue,
                        Date = r.Date,
                        Time = r.Time
                    });
            }

            var recordRowsList = await recordRows.ToListAsync().ConfigureAwait(false);

            // Picks the newest world record by date, with ties going to the higher id. The
            // decimal? cast makes FirstOrDefault return null rather than zero when there is none.
            wrTime = recordRowsList
                .Where(r => r.Type == "WR")
                .OrderByDescending(r => r.Date)
                .ThenByDescending(r => r.Id)
                .Select(r => (decimal?)r.Time)
                .FirstOrDefault();

            trTime = recordRowsList
                .Where(r => r.Type == "TR")
                .OrderByDescending(r => r.Date)
                .ThenByDescending(r => r.Id)
                .Select(r => (decimal?)r.Time)
                .FirstOrDefault();
        }

        // The start time falls back to the scheduled time when there is no start reading, and the
        // next flag marks that fallback. The end time stays null when there is no end reading.
        return new CompetitionInformationSnapshot(
            competition.EventId,
            competition.CompetitionId,
            competition.EventName,
            competition.CompetitionName,
            competition.TrackId,
            competition.TrackName,
            competition.CountryCode,
            competition.IsOutdoor,
            FullName(competition.StarterFirstName, competition.StarterLastName),
            FullName(competition.RefereeFirstName, competition.RefereeLastName),
            competition.DistanceId,
            distanceType,
            category,
            latestStart?.TimeStamp ?? competition.ScheduleTime,
            latestEnd?.TimeStamp,
            latestStart == null,
            conditionRows.Average(c => c.AirTemperature),
            conditionRows.Average(c => c.IceTemperature),
            conditionRows.Average(c => c.Humidity),
            wrTime,
            trTime)
        {
            TrackPlace = competition.TrackPlace
        };
    }

    /// <summary>
    /// Joins the parts with a space and trims the result: "Ana" and null give "Ana", and two nulls
    /// give an empty string, which is returned as null.
    /// </summary>
    private static string? FullName(string? firstName, string? lastName)
    {
        var value = $"{firstName} {lastName}".Trim();
        return value.Length == 0 ? null : value;
    }

    private sealed class RecordRow
    {
        public int Id { get; set; }
        public string? Type { get; set; }
        public DateTime Date { get; set; }
        public decimal Time { get; set; }
    }
}
