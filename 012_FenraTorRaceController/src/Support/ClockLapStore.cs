/*
 * Stores timing pulses and the clock laps built from them, and each public call works in its own
 * database context taken from the application context. A pulse record is added first. The lap is
 * then found or created by clock result and lap number, linked to a race segment, and given a lap
 * time taken from the caller, from a segment restart offset, or from the previous stored passage.
 * A passing pulse also recomputes the time of the next stored lap. The resolved segment and time
 * are written back into the caller's RaceLap, and everything is saved in one SaveChanges.
 */
using System;
using System.Linq;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Threading.Tasks;
using FenraTor.Infrastructure.Annotations;
using FenraTor.DAL;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Support
{
    public class ClockLapStore
    {
        /// <summary>
        /// Supplies new database contexts, the selected competition used for segment matching, and
        /// the lap time precision.
        /// </summary>
        private readonly IFenraTorContext _appContext;

        public ClockLapStore([NotNull] IFenraTorContext appContext)
        {
            _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));

        }

        /// <summary>
        /// Laps are keyed by clock result and lap number. A new lap is only added to the set, so
        /// its ClockLapId stays 0 until SaveChanges; SaveLap relies on that to tell new laps from
        /// stored ones.
        /// </summary>
        private async Task<ClockLap> GetOrCreateLap(IDbContext dbContext, int clockResultId, decimal number)
        {
            var lap = await dbContext.Set<ClockLap>().FirstOrDefaultAsync(x =>
                x.ClockResultId == clockResultId
                && x.Number == number);

            if (lap == null)
            {
                lap = new ClockLap
                {
                    Number = number,
                    ClockResultId = clockResultId
                };
                dbContext.Set<ClockLap>().Add(lap);
            }

            return lap;
        }

        private async Task<ClockLap> SaveLap(IDbContext dbContext, RaceLap raceLap,
            RawPulse pulse)
        {
            // Fields are set only after the lap is tracked, so changes to an existing lap are
            // picked up as updates by the same SaveChanges.
            var lap = await GetOrCreateLap(dbContext, raceLap.ClockResultId, raceLap.Number);

            lap.IsLap = raceLap.IsLap;
            // A segment id supplied by the caller always wins. SingleAsync throws if that segment
            // row does not exist. Without an id, only an unsaved lap is matched to a segment, and
            // an existing lap keeps the segment it already has.
            if (raceLap.ClockRaceSegmentId != null)
            {
                lap.ClockRaceSegmentId = raceLap.ClockRaceSegmentId;
                var clockRaceSegment = await dbContext.Set<ClockRaceSegment>().SingleAsync(
                    x => x.ClockRaceSegmentId == raceLap.ClockRaceSegmentId.Value);
                lap.ClockRaceSegment = clockRaceSegment;
            }
            else if (lap.ClockLapId == 0)
            {
                //Try find clock race segment
                if (!lap.ClockRaceSegmentId.HasValue
                    && pulse.Type == PulseTypes.Passing
                     && _appContext.SelectedCompetition?.Distance?.DistanceId == "MS_ELIM")
                {
                    // Only new laps without a segment, from passing pulses in an MS_ELIM distance,
                    // are attached to the latest segment of this competition and clock, and only
                    // once the lap number has reached that segment's RestartLap.
                    var remoteRaceSegments = await dbContext.Set<ClockRaceSegment>().Where(
                        x =>
                              x.RaceState.CompetitionId == pulse.CompetitionId
                              && x.RaceState.ClockId == pulse.ClockId)
                        .OrderByDescending(x => x.ClockRaceSegmentId)
                        .FirstOrDefaultAsync();

                    // For example, with a RestartLap of 10, lap 12 is attached to the segment and
                    // lap 8 is not.
                    if (remoteRaceSegments != null
                        && raceLap.Number >= remoteRaceSegments.RestartLap)
                    {
                        lap.ClockRaceSegment = remoteRaceSegments;
                        lap.ClockRaceSegmentId = remoteRaceSegments.ClockRaceSegmentId;
                    }
                }
            }

            lap.Loop = raceLap.Loop;
            lap.PassageTime = raceLap.PassageTime;
            lap.Speed = raceLap.Speed;
            // The restart lap of a segment is timed from the segment offset, not from the previous
            // passage. For example, a passage of 312.5 with an offset of 300.0 gives 12.5 before
            // conversion.
            if (lap.ClockRaceSegment != null
                && raceLap.Number == lap.ClockRaceSegment.RestartLap)
            {
                lap.Time =
                    (lap.PassageTime - lap.ClockRaceSegment.Offset)
                    .DbSafeDecimal(_appContext.LapTimePrecision);
            }
            else if (!raceLap.LapTime.HasValue ||
                     (raceLap.LapTime == 0 && raceLap.Number > 1))
            {
                // A missing lap time, or a zero time after the first lap, is derived from
                // passages. For example, a passage of 125.4 after a previous passage of 62.1 gives
                // 63.3. With no earlier lap, the previous passage is 0, so the time equals the
                // passage time.
                var prevPassageTime = await GetPreviousPassage(dbContext,
                    raceLap.ClockResultId,
                    raceLap.Number, raceLap.IsLap);
                lap.Time =
                    lap.PassageTime.DbSafeDecimal(_appContext.LapTimePrecision)
                    - prevPassageTime.DbSafeDecimal(_appContext.LapTimePrecision);
            }
            else
            {
                lap.Time = raceLap.LapTime.Value;
            }

            if (pulse.Type is PulseTypes.Passing or PulseTypes.ManualPassing)
            {
                // A passing pulse may arrive after later laps are already stored; the next stored lap
                // (lowest Number above this one, laps only when this is a lap) has its time
                // recomputed against this passage.
                var prevLoop = await dbContext.Set<ClockLap>().Include(x => x.ClockRaceSegment)
                    .Where(x =>
                        x.ClockResultId == raceLap.ClockResultId
                        && x.Number > raceLap.Number
                        && (!raceLap.IsLap || x.IsLap))
                    .OrderBy(x => x.Number)
                    .FirstOrDefaultAsync();

                if (prevLoop != null)
                {
                    // If the next lap is its segment's restart lap, it is timed from the segment
                    // offset, and this passage does not affect it. Otherwise its time becomes its
                    // passage minus this one. For example, 121.5 minus 60.0 gives 61.5.
                    var prevTime = prevLoop.ClockRaceSegment != null
                        && prevLoop.Number == prevLoop.ClockRaceSegment.RestartLap
                        ? prevLoop.ClockRaceSegment.Offset
                        : lap.PassageTime;
                    prevLoop.Time = prevLoop.ClockRaceSegment != null
                        && prevLoop.Number == prevLoop.ClockRaceSegment.RestartLap
                        ? (prevLoop.PassageTime - prevTime)
                            .DbSafeDecimal(_appContext.LapTimePrecision)
                        : prevLoop.PassageTime.DbSafeDecimal(_appContext.LapTimePrecision)
                        - prevTime.DbSafeDecimal(_appContext.LapTimePrecision);
                }
            }

            // Written back so the caller's RaceLap carries the segment and time that were actually
            // stored.
            raceLap.ClockRaceSegmentId = lap.ClockRaceSegmentId;
            raceLap.LapTime = lap.Time;

            return lap;
        }

        /// <summary>
        /// Only laps that are already saved are searched, and only true laps when isLap is set. The
        /// highest lower number wins, and the result defaults to 0 when there is none.
        /// </summary>
        private async Task<decimal> GetPreviousPassage(IDbContext dbContext, int clockResultId,
            decimal number, bool isLap)
        {
            var previousLap = dbContext.Set<ClockLap>().Where(x =>
                x.ClockResultId == clockResultId
                && x.Number < number);
            if (isLap)
                previousLap = previousLap.Where(x => x.IsLap);
            return await previousLap
                .OrderByDescending(x => x.Number)
                .Select(x => x.PassageTime).FirstOrDefaultAsync();
        }

        private Pulse CreatePulse(RawPulse pulse)
        {
            // A missing race number is stored as 0.
            return new Pulse
            {
                ClockId = pulse.ClockId,
                CompetitionId = pulse.CompetitionId,
                CompetitorId = pulse.CompetitorId,
                RaceNumber = pulse.RaceNumber ?? 0,
                Type = pulse.Type,
                RawData = pulse.RawData,
                RawTime = pulse.RawTime,
                Loop = pulse.Loop,
            };
        }

        /// <summary>
        /// Any save failure propagates to the caller. The returned id is the one generated by
        /// SaveChanges.
        /// </summary>
        public async Task<int> SaveLap(RawPulse pulse, RaceLap lap)
        {
            using (var dbContext = _appContext.GetDbContext())
            {
                var dbPulse = CreatePulse(pulse);
                dbContext.Set<Pulse>().Add(dbPulse);

                var clockLap = await SaveLap(dbContext, lap, pulse);
                clockLap.Pulse = dbPulse;
                await dbContext.SaveChangesAsync();
                return clockLap.ClockLapId;
            }
        }

        /// <summary>
        /// A null lap stores only the pulse, and the method then returns null.
        /// </summary>
        public async Task<int?> SaveRaceLap(RawPulse pulse, RaceLap lap, int retry = 0)
        {
            ClockLap clockLap = null;
            using (var dbContext = _appContext.GetDbContext())
            {

                var dbPulse = CreatePulse(pulse);
                dbContext.Set<Pulse>().Add(dbPulse);
                if (lap != null)
                {
                    clockLap = await SaveLap(dbContext, lap, pulse);
                    clockLap.Pulse = dbPulse;
                }

                try
                {
                    await dbContext.SaveChangesAsync();
                    // The pulse is marked persisted only after a successful save, with its
                    // generated id.
                    pulse.MarkPersisted(dbPulse.PulseId);
                }
                catch (DbUpdateException)
                {
                    // One retry runs in a fresh context, which queries the lap again, so a row
                    // stored in the meantime is updated instead of added. A second
                    // DbUpdateException is swallowed, and the method returns the id held by the
                    // tracked lap, which is 0 for a lap that was never stored.
                    if (retry < 1)
                        return await SaveRaceLap(pulse, lap, 1);
                }
            }

            return clockLap?.ClockLapId;
        }

        public async Task DeleteLap(int clockResultId, decimal lapNumber)
        {
            using (var dbContext = _appContext.GetDbContext())
            {
                // Deleting a lap number that is not stored does nothing.
                var lap = await
                    dbContext.Set<ClockLap>()
                        .FirstOrDefaultAsync(x => x.ClockResultId == clockResultId
                        && x.Number == lapNumber);
                if (lap != null)
                {
                    //Fix  for FK references
                    var raceSegmentLap = await dbContext.Set<Lap>()
                        .FirstOrDefaultAsync(x => x.ClockLapId == lap.ClockLapId);
                    // The first Lap row found that points at this clock lap has its reference
                    // cleared. That update and the removal go out in the same SaveChanges.
                    if (raceSegmentLap != null)
                        raceSegmentLap.ClockLapId = null;

                    dbContext.Set<ClockLap>().Remove(lap);
                    await dbContext.SaveChangesAsync();
                }
            }
        }
    }
}
