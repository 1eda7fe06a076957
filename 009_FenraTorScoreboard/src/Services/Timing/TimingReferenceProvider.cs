/*
 * Loads a timing reference, either the current leader's finished result or a world, national or
 * track record, and projects the split matching the skater's completed lap into a snapshot for
 * display. LoadAsync admits one caller at a time through a semaphore and keeps a single cached
 * entry keyed by the request with its lap zeroed, so later laps of the same request reuse the
 * loaded source and only Project runs again. Cached record sources are served for as long as the
 * key matches. Cached leader sources are re-checked after LeaderRefreshInterval by querying a
 * small revision of the top result, and the full result is reloaded only when that revision
 * differs. Missing data becomes a SourceData carrying a resource key, which Project turns into
 * localized text.
 */
using System.Data.Entity;
using System.Resources;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Scoreboard.Models;
using FenraTor.Scoreboard.Resources.I18N;
using FenraTor.Scoreboard.ViewModels.Scoreboard;
namespace FenraTor.Scoreboard.Services.Timing;

internal sealed class TimingReferenceProvider : ITimingReferenceProvider
{
    /// <summary>
    /// Each load that misses the cache creates its own context and disposes it before returning.
    /// </summary>
    private readonly Func<IDbContext> _createContext;
    private readonly TimeProvider _time;
    /// <summary>
    /// Single cache slot, read and replaced only while _loadGate is held.
    /// </summary>
    private TimingReferenceProvider.CacheEntry? _cache;
    /// <summary>
    /// One permit, so the cache check, the database load and the cache replacement of one call
    /// never interleave with another call.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    /// <summary>
    /// The comparison below is strict: an entry checked at time t is served from cache at t+14s and
    /// re-checked from t+15s.
    /// </summary>
    internal static readonly TimeSpan LeaderRefreshInterval = TimeSpan.FromSeconds(15);
    internal TimingReferenceProvider(Func<IDbContext> createContext, TimeProvider? timeProvider=null)
    {
        this._createContext = createContext;
        this._time = timeProvider ?? TimeProvider.System;
    }
    /// <summary>
    /// Falls back to the key itself when the resource has no entry for it.
    /// </summary>
    internal static string Text(string key) => new ResourceManager(typeof(Strings)).GetString(key) ?? key;
    public async Task<TimingReferenceSnapshot> LoadAsync(TimingReferenceRequest request, CancellationToken token)
    {
        await _loadGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Zeroing the lap lets requests that differ only in CompletedLap compare equal, so one
            // cache entry serves every lap.
            var requestKey = request with { CompletedLap = 0m };
            var entry = _cache?.Key == requestKey ? _cache : null;
            var usageTime = _time.GetUtcNow();
            // Non-leader entries are reused whenever the key matches; leader entries only until
            // the refresh interval elapses.
            if (entry != null && (request.Kind != TimingReferenceKind.Leader || usageTime - entry.CheckedAt < LeaderRefreshInterval))
                return TimingReferenceProvider.Project(entry, request);
            using var context = _createContext();
            Competition? competition = null;
            // A cached distance is reused on leader refreshes, so the competition is queried only
            // when no distance is known yet.
            var distance = entry?.Distance;
            if (distance == null)
            {
                competition = await context.Set<Competition>().FirstOrDefaultAsync(x => x.CompetitionId == request.CompetitionId, token).ConfigureAwait(false);
                distance = competition?.Distance == null ? null : new Distance(competition.Distance.DistanceId);
            }
            LeaderRevision? revision = null;
            // A null target marks the source unavailable without querying results or records.
            var target = TimingReferenceSelection.Target(distance, request.CompletedLap);
            TimingReferenceProvider.SourceData source;
            if (target == null)
                source = SourceData.Unavailable(nameof(Strings.TimingReferenceUnavailable));
            else if (request.Kind == TimingReferenceKind.Leader)
            {
                // Fingerprint of the leader: lowest positive rank, then fastest time, then lowest
                // id among finished results with a positive time. Lap count and latest lap
                // modification are included so lap edits also change the revision.
                var leaderQuery = context.Set<Result>()
                    .Where(x => x.CompetitionId == request.CompetitionId && x.Status == ResultStatus.Finished && x.Rank > 0 && x.Time.HasValue && x.Time > 0)
                    .OrderBy(x => x.Rank)
                    .ThenBy(x => x.Time)
                    .ThenBy(x => x.ResultId)
                    .Select(x => new LeaderRevision {
                        ResultId = x.ResultId,
                        Modified = x.Modified,
                        Time = x.Time,
                        LapCount = x.Laps.Count,
                        LastLapModified = x.Laps.Max(y => (DateTime?)y.Modified)
                    });
                revision = await leaderQuery.FirstOrDefaultAsync(token).ConfigureAwait(false);
                // Record equality compares all five revision fields. A null revision also equals a
                // cached null one, so a cached no-leader source is reused as well.
                source = entry != null && entry.Revision == revision ? entry.Source : await TimingReferenceProvider.LoadLeaderAsync(context, revision, token).ConfigureAwait(false);
            }
            else
                source = await TimingReferenceProvider.LoadRecordAsync(context, competition!, request, token).ConfigureAwait(false);
            // Checked before storing, so a cancelled load leaves the previous cache entry in
            // place.
            token.ThrowIfCancellationRequested();
            // Storing usageTime restarts the leader refresh interval even when the source was
            // reused.
            var cacheEntry = new CacheEntry(requestKey, distance, source, revision, usageTime);
            _cache = cacheEntry;
            return TimingReferenceProvider.Project(cacheEntry, request);
        }
        finally { _loadGate.Release(); }
    }
    /// <summary>
    /// Recomputes the target for the request's real lap against the cached distance, so one cached
    /// source yields the right split for each lap.
    /// </summary>
    private static TimingReferenceSnapshot Project(CacheEntry entry, TimingReferenceRequest request)
    {
        var source = entry.Source;
        var target = TimingReferenceSelection.Target(entry.Distance, request.CompletedLap);
        var label = entry.Distance == null ? "" : TimingReferenceSelection.Label(entry.Distance, target);
        var split = source.Splits.FirstOrDefault(x => x.Number == target);
        // Zero or negative split times count as missing.
        var referenceTime = split is { Time: > 0m } ? split.Time : null as decimal?;
        var passageTime = split is { PassageTime: > 0m } ? split.PassageTime : null as decimal?;
        // A source-level unavailable key wins; otherwise a missing reference or passage time gives
        // the no-split message, and an empty string means the reference is usable.
        var unavailable = !string.IsNullOrEmpty(source.UnavailableKey) ? TimingReferenceProvider.Text(source.UnavailableKey)
            : referenceTime == null || passageTime == null ? TimingReferenceProvider.Text(nameof(Strings.TimingNoReferenceSplit)) : "";
        return new TimingReferenceSnapshot(request.Kind, source.Name, source.Country, source.FinishTime, target, label, referenceTime, passageTime, unavailable);
    }

    private sealed record ReferenceSplit(decimal Number, decimal Time, decimal PassageTime);
    private sealed record SourceData(string Name, string Country, decimal? FinishTime, ReferenceSplit[] Splits, string UnavailableKey)
    {
        /// <summary>
        /// Carries only a resource key; Project resolves it to text, and the empty splits make any
        /// lookup miss.
        /// </summary>
        internal static SourceData Unavailable(string key) => new("", "", null, [], key);
    }
    /// <summary>
    /// A record so that the cache comparison in LoadAsync uses value equality.
    /// </summary>
    private sealed record LeaderRevision
    {
        public int ResultId { get; init; }
        public DateTime Modified { get; init; }
        public decimal? Time { get; init; }
        public int LapCount { get; init; }
        public DateTime? LastLapModified { get; init; }
    }
    /// <summary>
    /// CheckedAt matters only for leader entries, where it drives the refresh check.
    /// </summary>
    private sealed record CacheEntry(TimingReferenceRequest Key, Distance? Distance, SourceData Source, LeaderRevision? Revision, DateTimeOffset CheckedAt);
    private static async Task<SourceData> LoadLeaderAsync(IDbContext context, LeaderRevision? revision, CancellationToken token)
    {
        // A null revision means the revision query found no finished result with a positive rank
        // and time.
        if (revision == null)
            return SourceData.Unavailable(nameof(Strings.TimingNoLeader));
        var result = await context.Set<Result>().Include(x => x.Laps).Include(x => x.Competitor).FirstOrDefaultAsync(x => x.ResultId == revision.ResultId, token).ConfigureAwait(false);
        if (result == null)
            return SourceData.Unavailable(nameof(Strings.TimingNoLeader));
        // Loads the competitor's details into the same context so that ResultListItem can read
        // them from the already loaded result; other competitor types skip this step.
        switch (result.Competitor)
        {
            case IndividualCompetitor individual:
                await context.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x => x.CompetitorId == individual.CompetitorId).LoadAsync(token).ConfigureAwait(false);
                break;
            case TeamCompetitor team:
                await context.Set<TeamCompetitor>().Where(x => x.CompetitorId == team.CompetitorId).LoadAsync(token).ConfigureAwait(false);
                break;
        }
        var item = new ResultListItem(result, false);
        return new SourceData(item.ShortName, item.LocationCode, result.Time, result.Laps.Select(x => new ReferenceSplit(x.Number, x.Time, x.PassageTime)).ToArray(), "");
    }
    private static async Task<SourceData> LoadRecordAsync(IDbContext context, Competition competition, TimingReferenceRequest request, CancellationToken token)
    {
        // National records need a country code and track records need a track id; both are checked
        // before any query.
        if (request.Kind == TimingReferenceKind.NationalRecord && string.IsNullOrEmpty(request.NationalCountryCode))
            return SourceData.Unavailable(nameof(Strings.TimingNoVenueCountry));
        if (request.Kind == TimingReferenceKind.TrackRecord && request.TrackId == null)
            return SourceData.Unavailable(nameof(Strings.TimingNoVenueTrack));
        var distance = competition.Distance;
        // Any kind other than world or national record maps to "TR".
        var recordType = request.Kind == TimingReferenceKind.WorldRecord ? "WR" : request.Kind == TimingReferenceKind.NationalRecord ? "NR" : "TR";
        var category = competition.CategoryDbValue;
        // Start of the following day, so records set at any time on the effective date are
        // included.
        var before = request.EffectiveDate.Date.AddDays(1);
        // Individual records are matched by the skater's gender against the competition category;
        // team records match the category directly.
        if (distance.DistanceType == DistanceType.IndividualDistance)
        {
            var individualQuery = context.Set<IndividualRecord>().Include(x => x.Laps).Include(x => x.Skater)
                .Where(x => x.RecordTypeDbValue == recordType && x.Distance.DistanceId == distance.DistanceId && x.Skater.GenderDbValue == category && x.Date < before);
            if (request.Kind == TimingReferenceKind.NationalRecord) individualQuery = individualQuery.Where(x => x.Skater.Country.Code == request.NationalCountryCode);
            if (request.Kind == TimingReferenceKind.TrackRecord) individualQuery = individualQuery.Where(x => x.TrackId == request.TrackId);
            // Newest record by date wins, with the higher record id breaking ties on the same
            // date.
            var record = await individualQuery.OrderByDescending(x => x.Date).ThenByDescending(x => x.RecordId).FirstOrDefaultAsync(token);
            // The skater's short name is upper-cased and trimmed, and the country code is empty
            // when the skater has no country.
            return record == null ? SourceData.Unavailable(nameof(Strings.TimingNoRecord)) : new SourceData(record.Skater.ShortName.ToUpper().Trim(), record.Skater.Country?.Code ?? "", record.Time, record.Laps.Select(x => new ReferenceSplit(x.Number, x.Time, x.PassageTime)).ToArray(), "");
        }
        // Team records keep their stored name and have no skater to include.
        var teamQuery = context.Set<TeamRecord>().Include(x => x.Laps).Where(x => x.RecordTypeDbValue == recordType && x.Distance.DistanceId == distance.DistanceId && x.CategoryDbValue == category && x.Date < before);
        if (request.Kind == TimingReferenceKind.NationalRecord) teamQuery = teamQuery.Where(x => x.Country.Code == request.NationalCountryCode);
        if (request.Kind == TimingReferenceKind.TrackRecord) teamQuery = teamQuery.Where(x => x.TrackId == request.TrackId);
        var teamRecord = await teamQuery.OrderByDescending(x => x.Date).ThenByDescending(x => x.RecordId).FirstOrDefaultAsync(token);
        return teamRecord == null ? SourceData.Unavailable(nameof(Strings.TimingNoRecord)) : new SourceData(teamRecord.Name, teamRecord.Country?.Code ?? "", teamRecord.Time, teamRecord.Laps.Select(x => new ReferenceSplit(x.Number, x.Time, x.PassageTime)).ToArray(), "");
    }
}
