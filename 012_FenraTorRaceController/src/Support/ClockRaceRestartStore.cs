/*
 * Persists the restart lifecycle of one clock in one competition: a single ClockRaceState row with
 * a status and revision counter, plus ClockRaceSegment rows that each hold a restart lap, lap
 * offset and start pulse. Every method opens its own context from the factory behind _context.
 * Each writer runs in a serializable transaction. The guards make StartAsync require AwaitingStart
 * and PrepareAsync require Stopped, giving the cycle Reset or PrepareAsync, then StartAsync, then
 * StopAsync, then PrepareAsync again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Services;

namespace FenraTor.RaceController.Support
{
    public sealed class ClockRaceRestartStore
    {
        private readonly IFenraTorContext _context;
        private readonly int _competitionId;
        private readonly int _clockId;
        /// <summary>
        /// Only read in PrepareAsync, where it is passed to the restart rules.
        /// </summary>
        private readonly EliminationRaceSession _session;
        public ClockRaceRestartStore(IFenraTorContext context, int competitionId, int clockId, EliminationRaceSession session)
        {
            _context = context; _competitionId = competitionId; _clockId = clockId; _session = session;
        }
        /// <summary>
        /// A missing state row reads as AwaitingStart. The cast to a nullable status makes
        /// SingleOrDefault yield null rather than the enum default, and ?? supplies the fallback.
        /// </summary>
        public ClockRaceStatus LoadStatus()
        {
            using (IDbContext db = ((IDbContextFactory)_context).GetDbContext())
                return db.Set<ClockRaceState>().Where(x => x.CompetitionId == _competitionId && x.ClockId == _clockId).Select(x => (ClockRaceStatus?)x.State).SingleOrDefault() ?? ClockRaceStatus.AwaitingStart;
        }
        /// <summary>
        /// Returns the segment with the highest id and its start pulse, or null when none exists.
        /// StartAsync stamps this same segment.
        /// </summary>
        public ClockRaceSegment LoadSegment()
        {
            using (IDbContext db = ((IDbContextFactory)_context).GetDbContext())
                return db.Set<ClockRaceSegment>().Include(x => x.StartPulse).Where(x => x.RaceState.CompetitionId == _competitionId && x.RaceState.ClockId == _clockId).OrderByDescending(x => x.ClockRaceSegmentId).FirstOrDefault();
        }
        /// <summary>
        /// Sets Stopped without checking the current status. If no row exists, GetState adds one
        /// that is saved already stopped.
        /// </summary>
        public async Task StopAsync()
        {
            using (IDbContext db = ((IDbContextFactory)_context).GetDbContext())
            using (var transaction = db.Database.BeginTransaction(IsolationLevel.Serializable))
            {
                ClockRaceState state = await GetState(db);
                state.State = ClockRaceStatus.Stopped; state.Revision++;
                await db.SaveChangesAsync(); transaction.Commit();
            }
        }
        /// <summary>
        /// Runs synchronously and leaves Revision unchanged. It creates the state row if needed and
        /// appends a lap 1, zero-offset segment, so older segments remain but are no longer the
        /// latest.
        /// </summary>
        public ClockRaceSegment Reset()
        {
            using (IDbContext db = ((IDbContextFactory)_context).GetDbContext())
            using (var transaction = db.Database.BeginTransaction(IsolationLevel.Serializable))
            {
                ClockRaceState state = db.Set<ClockRaceState>().SingleOrDefault(x => x.CompetitionId == _competitionId && x.ClockId == _clockId);
                if (state == null) { state = new ClockRaceState { CompetitionId = _competitionId, ClockId = _clockId }; db.Set<ClockRaceState>().Add(state); }
                state.State = ClockRaceStatus.AwaitingStart;
                var segment = new ClockRaceSegment { RaceState = state, RestartLap = 1, Offset = 0 };
                db.Set<ClockRaceSegment>().Add(segment);
                if (db.SaveChanges() == 0) throw new InvalidOperationException("The clock reset could not be saved.");
                transaction.Commit(); return segment;
            }
        }
        public async Task<ClockRaceSegment> PrepareAsync(int restartLap)
        {
            using (IDbContext db = ((IDbContextFactory)_context).GetDbContext())
            using (var transaction = db.Database.BeginTransaction(IsolationLevel.Serializable))
            {
                ClockRaceState state = await GetState(db);
                // Rollback is rejected before any results are read unless the clock is Stopped.
                if (state.State != ClockRaceStatus.Stopped) throw new InvalidOperationException("Stop this clock before preparing a restart.");
                List<ClockResult> results = await db.Set<ClockResult>().Include(x => x.ClockLaps).Where(x => x.ClockId == _clockId && x.Result.CompetitionId == _competitionId).ToListAsync();
                // ClockRaceRestartRules works out, from all results of this clock, which clock
                // laps to discard and the offset the new segment records.
                ClockRaceRollback rollback = ClockRaceRestartRules.Apply(results, restartLap, _session);
                int[] ids = rollback.DiscardedLaps.Select(x => x.ClockLapId).ToArray();
                // Laps linked to a discarded clock lap are unlinked before the clock laps are
                // removed, so those Lap rows stay without referencing deleted rows. A null
                // ClockLapId becomes 0 for the Contains test.
                foreach (Lap lap in await db.Set<Lap>().Where(x => ids.Contains(x.ClockLapId ?? 0)).ToListAsync()) { lap.ClockLapId = null; lap.ClockLap = null; }
                db.Set<ClockLap>().RemoveRange(rollback.DiscardedLaps);
                // As the newest segment, this one receives the next start pulse in StartAsync.
                var segment = new ClockRaceSegment { RaceState = state, RestartLap = restartLap, Offset = rollback.Offset };
                db.Set<ClockRaceSegment>().Add(segment); state.State = ClockRaceStatus.AwaitingStart; state.Revision++;
                await db.SaveChangesAsync(); transaction.Commit(); return segment;
            }
        }
        public async Task<ClockRaceSegment> StartAsync(RawPulse pulse)
        {
            // The pulse is checked before any database work; it must be a Start pulse for this
            // clock and competition.
            if (pulse.ClockId != _clockId || pulse.CompetitionId != _competitionId || pulse.Type != PulseTypes.Start)
                throw new InvalidOperationException("The start shot does not belong to the loaded clock and competition.");
            using (IDbContext db = ((IDbContextFactory)_context).GetDbContext())
            using (var transaction = db.Database.BeginTransaction(IsolationLevel.Serializable))
            {
                ClockRaceState state = await GetState(db);
                if (state.State != ClockRaceStatus.AwaitingStart) throw new InvalidOperationException("This clock is not awaiting a start shot.");
                // Reuses the latest segment left by Reset or PrepareAsync. Only when none exists
                // is a lap 1, zero-offset segment created.
                ClockRaceSegment segment = await db.Set<ClockRaceSegment>().Where(x => x.ClockRaceStateId == state.ClockRaceStateId).OrderByDescending(x => x.ClockRaceSegmentId).FirstOrDefaultAsync();
                if (segment == null) { segment = new ClockRaceSegment { RaceState = state, RestartLap = 1, Offset = 0 }; db.Set<ClockRaceSegment>().Add(segment); }
                // Replaces any earlier start pulse on the segment; a missing race number is stored
                // as 0.
                segment.StartPulse = new Pulse { ClockId = _clockId, CompetitionId = _competitionId, Type = pulse.Type, RawTime = pulse.RawTime, RawData = pulse.RawData, Loop = pulse.Loop, RaceNumber = pulse.RaceNumber ?? 0 };
                state.State = ClockRaceStatus.Running; state.Revision++;
                await db.SaveChangesAsync(); transaction.Commit();
                return segment;
            }
        }
        /// <summary>
        /// Returns the row for this pair, or adds a new one that is written only by the caller's
        /// SaveChanges inside its transaction.
        /// </summary>
        private async Task<ClockRaceState> GetState(IDbContext db)
        {
            ClockRaceState state = await db.Set<ClockRaceState>().SingleOrDefaultAsync(x => x.CompetitionId == _competitionId && x.ClockId == _clockId);
            if (state != null) return state; state = new ClockRaceState { CompetitionId = _competitionId, ClockId = _clockId }; db.Set<ClockRaceState>().Add(state); return state;
        }
    }
}
