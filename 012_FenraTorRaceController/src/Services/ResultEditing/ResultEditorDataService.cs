/*
 * Reads competitions, results, clocks and clock laps for a result editor, and each method opens
 * its own context from the injected factory and disposes it before returning. LoadAsync runs the
 * full evidence loader and projection calculator inside a serializable transaction, so the
 * snapshot it returns carries issues. LoadOverviewAsync builds a lighter snapshot from direct
 * queries, with no issues and no clock results. LoadClockResultsAsync and LoadClockLapsAsync let a
 * caller list clock results first and then fetch the laps of one clock result on demand. The only
 * state shared between calls is the factory and the lap precision fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.RaceController.Services.Results;
using DomainEntities = FenraTor.DAL.Entities;
namespace FenraTor.RaceController.Services.ResultEditing
{
    public sealed class ResultEditorDataService : IResultEditorDataService
    {
        private readonly IDbContextFactory _factory;
        /// <summary>
        /// Lap time precision passed to the calculation context and copied into overview snapshots;
        /// it is 2 when no application context is supplied.
        /// </summary>
        private readonly int _lapPrecision;
        public ResultEditorDataService(IDbContextFactory factory, IFenraTorContext appContext = null)
        {
            _factory = factory ?? throw new ArgumentNullException("factory");
            _lapPrecision = appContext == null ? 2 : appContext.LapTimePrecision;
        }

        public async Task<IReadOnlyList<EditorCompetition>> GetCompetitionsAsync(int eventId, CancellationToken cancellationToken)
        {
            using (var db = _factory.GetDbContext())
            {
                // Filtering and ordering by ScheduleNumber run in the database, but the Select
                // runs in memory after ToListAsync. An event with no competitions yields an empty
                // read-only list.
                return Array.AsReadOnly((await db.Set<DomainEntities.Competition>().Where(x => x.EventId == eventId)
                    .OrderBy(x => x.ScheduleNumber).ToListAsync(cancellationToken))
                    .Select(x => new EditorCompetition { EventId = eventId, CompetitionId = x.CompetitionId, Name = x.ExtendedName }).ToArray());
            }
        }

        public async Task<ResultEditorSnapshot> LoadAsync(int eventId, int competitionId, CancellationToken cancellationToken)
        {
            // The serializable transaction keeps every read the loader makes consistent with one
            // another. If anything throws, the transaction is disposed without Commit and so is
            // rolled back.
            using (var db = _factory.GetDbContext())
            using (var transaction = db.Database.BeginTransaction(IsolationLevel.Serializable))
            {
                // The loader is keyed only by competition id, which is why the event check below
                // is needed.
                var loaded = await new ResultEvidenceLoader().LoadAsync(db, competitionId,
                    new ResultCalculationContext { CompetitionId = competitionId, LapTimePrecision = _lapPrecision },
                    cancellationToken);
                // A competition id from another event throws here, before any projection is
                // computed.
                if (loaded.Competition.EventId != eventId)
                    throw new InvalidOperationException("Competition does not belong to this event.");
                // Only Issues is taken from the projection; every other snapshot field comes from
                // the loader's own snapshot.
                var projection = new ResultProjectionCalculator().Calculate(loaded.Input);
                var snapshot = loaded.Snapshot;
                transaction.Commit();
                return new ResultEditorSnapshot
                {
                    EventId = eventId,
                    CompetitionId = competitionId,
                    Configuration = snapshot.Configuration,
                    LapTimePrecision = snapshot.LapTimePrecision,
                    Clocks = snapshot.Clocks,
                    Results = snapshot.Results,
                    ClockResults = snapshot.ClockResults,
                    Issues = projection.Issues
                };
            }
        }

        public async Task<ResultEditorSnapshot> LoadOverviewAsync(int eventId, int competitionId, CancellationToken token)
        {
            using (var db = _factory.GetDbContext())
            {
                // SingleAsync throws when the competition does not exist or belongs to a different
                // event, so the overview cannot mix events.
                var competition = await db.Set<DomainEntities.Competition>().Include(x => x.EliminationConfiguration.Rounds)
                    .SingleAsync(x => x.CompetitionId == competitionId && x.EventId == eventId, token);
                // Results are ordered by ResultId so that Results, ResultIds and Participants
                // below list them in the same order.
                var results = await db.Set<DomainEntities.Result>().Include(x => x.Laps.Select(l => l.ClockLap.ClockResult.Clock))
                    .Include(x => x.UsedClockResult.Clock).Include(x => x.Competitor).Where(x => x.CompetitionId == competitionId)
                    .OrderBy(x => x.ResultId).ToListAsync(token);
                // Contains becomes an IN list in SQL; a competition with no results sends an empty
                // list and loads nothing.
                int[] competitorIds = results.Select(x => x.CompetitorId).ToArray();
                // The loaded entities are discarded on purpose: loading them into the same context
                // lets Entity Framework fix up navigation properties, so the mapped results can
                // reach skater data.
                await db.Set<DomainEntities.IndividualCompetitor>()
                    .Include(x => x.Skater).Where(x => competitorIds.Contains(x.CompetitorId)).LoadAsync(token);
                var sources = db.Set<DomainEntities.ClockResult>();
                var pulses = db.Set<DomainEntities.Pulse>();
                // A clock counts as used when some clock result of this competition has a time, a
                // status or at least one lap, or when it has a pulse in this competition. For
                // example, a clock with only empty clock results and no pulses is left out.
                var clocks = await db.Set<DomainEntities.Clock>().Where(clock =>
                    sources.Any(source => source.ClockId == clock.ClockId && source.Result.CompetitionId == competitionId &&
                        (source.Time != null || source.Status != null || source.ClockLaps.Any())) ||
                    pulses.Any(pulse => pulse.ClockId == clock.ClockId && pulse.CompetitionId == competitionId))
                    .OrderBy(x => x.ClockId).ToListAsync(token);
                // Without an elimination configuration, TotalLaps falls back to the distance's lap
                // count, the two counts become 0 and Rounds is null. Otherwise rounds are ordered
                // by Sequence.
                DomainEntities.CompetitionEliminationConfiguration elimination = competition.EliminationConfiguration;
                // The same mapped array is used for both Clocks and Configuration.Clocks.
                var editorClocks = clocks.Select(ResultEvidenceLoader.MapClock).ToArray();
                return new ResultEditorSnapshot
                {
                    EventId = eventId,
                    CompetitionId = competitionId,
                    LapTimePrecision = _lapPrecision,
                    Clocks = editorClocks,
                    Results = results.Select(x => ResultEvidenceLoader.MapResult(x)).ToArray(),
                    Configuration = new EditorConfigurationBaseline
                    {
                        DistanceId = competition.Distance.DistanceId,
                        TotalLaps = elimination?.TotalLaps ?? competition.Distance.Laps,
                        CompetitionModified = competition.Modified,
                        EliminationModified = elimination?.Modified,
                        StartingSkaterCount = elimination?.StartingSkaterCount ?? 0,
                        FinalistCount = elimination?.FinalistCount ?? 0,
                        ResultIds = results.Select(x => x.ResultId).ToArray(),
                        Clocks = editorClocks,
                        Participants = results.Select(x => new EditorResultIdentity
                        {
                            ResultId = x.ResultId,
                            CompetitorId = x.CompetitorId,
                            RaceNumber = x.StartNumber
                        }).ToArray(),
                        Rounds = elimination == null ? null : elimination.Rounds.OrderBy(x => x.Sequence)
                            .Select(x => new EditorEliminationRound
                            {
                                Sequence = x.Sequence,
                                EliminationLap = x.EliminationLap,
                                PlannedEliminationCount = x.PlannedEliminationCount
                            }).ToArray()
                    }
                };
            }
        }

        public async Task<IReadOnlyList<EditorClockResult>> LoadClockResultsAsync(int eventId, int competitionId,
            int? resultId, int? clockId, CancellationToken token)
        {
            using (var db = _factory.GetDbContext())
            {
                var sources = db.Set<DomainEntities.ClockResult>();
                var pulses = db.Set<DomainEntities.Pulse>();
                // usedClocks stays an unexecuted query of clock ids, so it runs as a subquery of
                // the main query in a single round trip. It applies the same used-clock rule as
                // LoadOverviewAsync.
                var usedClocks = db.Set<DomainEntities.Clock>().Where(clock =>
                    sources.Any(source => source.ClockId == clock.ClockId && source.Result.CompetitionId == competitionId &&
                        (source.Time != null || source.Status != null || source.ClockLaps.Any())) ||
                    pulses.Any(pulse => pulse.ClockId == clock.ClockId && pulse.CompetitionId == competitionId)).Select(x => x.ClockId);
                // The event check goes through the result's competition, so ids from another event
                // return nothing instead of throwing.
                var query = sources.Where(x => x.Result.CompetitionId == competitionId &&
                    x.Result.Competition.EventId == eventId && usedClocks.Contains(x.ClockId));
                // The optional filters combine with AND; when both are null, every clock result
                // for a used clock in the competition is returned.
                if (resultId.HasValue) query = query.Where(x => x.ResultId == resultId.Value);
                if (clockId.HasValue) query = query.Where(x => x.ClockId == clockId.Value);
                // LapsLoaded is false because no laps are fetched here; callers use
                // LoadClockLapsAsync to get them.
                return await query.OrderBy(x => x.ClockResultId).Select(x => new EditorClockResult
                {
                    ClockResultId = x.ClockResultId,
                    ResultId = x.ResultId,
                    ClockId = x.ClockId,
                    Created = x.Created,
                    Modified = x.Modified,
                    Time = x.Time,
                    Status = x.Status,
                    Rank = x.Rank,
                    TimeBehind = x.TimeBehind,
                    LapsLoaded = false
                }).ToListAsync(token);
            }
        }

        public async Task<EditorClockResult> LoadClockLapsAsync(int eventId, int competitionId,
            int clockResultId, CancellationToken token)
        {
            using (var db = _factory.GetDbContext())
            {
                // SingleAsync throws unless the clock result belongs to this competition and
                // event, so ownership is checked before any laps are read.
                var source = await db.Set<DomainEntities.ClockResult>().SingleAsync(x => x.ClockResultId == clockResultId &&
                    x.Result.CompetitionId == competitionId && x.Result.Competition.EventId == eventId, token);
                // Laps are ordered by Number. RestartLap and SegmentOffset are null for laps
                // without a race segment, and IsManual is true only for manual passing pulses.
                var laps = await db.Set<DomainEntities.ClockLap>().Where(x => x.ClockResultId == clockResultId)
                    .OrderBy(x => x.Number).Select(x => new EditorClockLap
                    {
                        ClockLapId = x.ClockLapId,
                        ClockResultId = x.ClockResultId,
                        PulseId = x.PulseId,
                        Created = x.Created,
                        Modified = x.Modified,
                        Number = x.Number,
                        IsLap = x.IsLap,
                        Loop = x.Loop,
                        RestartLap = x.ClockRaceSegment == null ? (int?)null : x.ClockRaceSegment.RestartLap,
                        SegmentOffset = x.ClockRaceSegment == null ? (decimal?)null : x.ClockRaceSegment.Offset,
                        PassageTime = x.PassageTime,
                        Time = x.Time,
                        PulseModified = x.Pulse.Modified,
                        PulseRawTime = x.Pulse.RawTime,
                        IsManual = x.Pulse.Type == DomainEntities.PulseTypes.ManualPassing
                    }).ToListAsync(token);
                // The returned clock result carries LapsLoaded set to true, and its Laps list may
                // be empty when the clock result has no laps.
                return new EditorClockResult
                {
                    ClockResultId = source.ClockResultId,
                    ResultId = source.ResultId,
                    ClockId = source.ClockId,
                    Created = source.Created,
                    Modified = source.Modified,
                    Status = source.Status,
                    Time = source.Time,
                    Rank = source.Rank,
                    TimeBehind = source.TimeBehind,
                    Laps = laps,
                    LapsLoaded = true
                };
            }
        }
    }
}
