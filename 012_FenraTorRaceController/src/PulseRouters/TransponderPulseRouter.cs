/*
 * Turns transponder clock reads into race pulses. Every passing the clock raises is first reported
 * through OnTransponderArrived with its chip, loop and, when the chip is assigned, its competitor
 * and race number. Only reads of assigned chips go on to become a pulse: Passing when there is no
 * loop or on a finish loop, Intermediate elsewhere. That pulse is queued to the pairing buffer on
 * the scheduler, and the buffer hands released pulses to RaiseOnPulse. Start pulses skip the
 * buffer, and Unsubscribe detaches from the clock before disposing the buffer and any scheduler
 * the router created itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols;
using FenraTor.Port.Concrete.Protocols.Transponder;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Services;

namespace FenraTor.RaceController.PulseRouters
{
    /// <summary>
    /// Transponder systems: every read is reported through OnTransponderArrived; reads of assigned
    /// chips are paired per competitor and loop (TransponderPairingBuffer: a skater's two chips, or
    /// the 250 ms window) and the earliest read of a crossing becomes one pulse: a passing on a
    /// finish loop (F1-F3), an intermediate elsewhere. All pairing runs on one scheduler thread.
    /// </summary>
    public class TransponderPulseRouter : BasePulseRouter
    {
        private readonly ITransponderClock _clock;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// Set only when the constructor made its own EventLoopScheduler; null when a scheduler was
        /// passed in, so Unsubscribe disposes only a scheduler this router owns.
        /// </summary>
        private readonly IDisposable _ownedScheduler;
        private readonly TransponderPairingBuffer<RawPulse> _buffer;
        private readonly Dictionary<string, string> _transponderIds;

        public TransponderPulseRouter(ITransponderClock clock, IRaceController controller, IDbContext dbContext,
            ISoundEffectService soundEffects)
            : this(clock, controller, dbContext, soundEffects, null)
        {
        }

        /// <summary>
        /// Passing null for the scheduler makes the router create a dedicated event loop thread;
        /// any other IScheduler is used as given and left to its owner.
        /// </summary>
        internal TransponderPulseRouter(ITransponderClock clock, IRaceController controller, IDbContext dbContext,
            ISoundEffectService soundEffects, IScheduler scheduler)
            : base(clock, controller, soundEffects)
        {
            _clock = clock;
            if (scheduler == null)
            {
                var eventLoop = new EventLoopScheduler();
                _ownedScheduler = eventLoop;
                scheduler = eventLoop;
            }
            _scheduler = scheduler;
            // The buffer works on the same scheduler as the scheduled Add calls, and RaiseOnPulse
            // is its output.
            _buffer = new TransponderPairingBuffer<RawPulse>(_scheduler, RaiseOnPulse);
            // Chip code -> transponder id, for reads of chips not assigned in this competition.
            _transponderIds = dbContext?.Set<Transponder>().ToList()
                                  .Where(x => x.Code != null)
                                  .GroupBy(x => x.Code).ToDictionary(x => x.Key, x => x.First().TransponderId)
                              ?? new Dictionary<string, string>();
            // The handlers are attached last, after the buffer and the chip lookup exist, so a
            // read arriving at once finds both ready.
            _clock.Passing += ClockOnPassing;
            _clock.StartPulse += ClockOnStartPulse;
        }

        public event EventHandler<TransponderInfo> OnTransponderArrived;

        /// <summary>
        /// Start pulses bypass the pairing buffer and are raised straight away on the thread the
        /// clock raised them on.
        /// </summary>
        private void ClockOnStartPulse(object sender, PulseEventArgs e) => RaiseOnPulse(CreateStartPulse(e.Time, e.RawData));

        private void ClockOnPassing(object sender, TransponderPassageEventArgs e)
        {
            var assignment = Controller.AssignedTransponders.FirstOrDefault(x => x.Transponder?.Code == e.TransponderCode);
            var competitorId = assignment?.CompetitorId;
            // An individual race is looked up by competitor first; failing that, a team race
            // containing the competitor. The race stays null for an unassigned chip or a
            // competitor who is not racing.
            var race = competitorId == null
                ? null
                : Controller.Races.FirstOrDefault(x => x.CompetitorId == competitorId)
                  ?? Controller.Races.OfType<Models.TeamRace>().FirstOrDefault(x => x.Members.Any(m => m.CompetitorId == competitorId));
            // The loop's PassingOffset is added to the clock time, and the shifted value feeds
            // both the monitor and the pulse. For example, a read at 62.100 on a loop with offset
            // 0.200 gives 62.300; without a loop nothing is added.
            var time = e.Time + (e.Loop?.PassingOffset ?? 0);

            // Raised for every read, before the unassigned ones are dropped. When no assignment
            // exists, the transponder id comes from the database lookup built in the constructor.
            OnTransponderArrived?.Invoke(this, new TransponderInfo
            {
                TransponderId = assignment?.TransponderId ?? (e.TransponderCode != null && _transponderIds.TryGetValue(e.TransponderCode, out var id) ? id : null),
                TransponderCode = e.TransponderCode,
                Loop = e.Loop,
                Cnr = race?.CNR,
                CompetitorId = competitorId,
                Hits = e.Hits,
                SignalStrength = e.Signal,
                RawTime = time,
            });

            if (competitorId == null)
                return;
            // Any location at or below F3 in the enum counts as a finish loop, and a read without
            // a loop also yields a Passing.
            var type = e.Loop == null || e.Loop.Location <= LoopLocation.F3 ? PulseTypes.Passing : PulseTypes.Intermediate;
            var pulse = CreatePulse(type, time, e.RawData, race);
            // The pulse names the competitor read, which for a team member is not the team.
            pulse.CompetitorId = competitorId;
            pulse.Container = e.Loop;
            pulse.Loop = e.Loop?.Location.ToString();
            // The receive time is read on the calling thread before scheduling, so the buffer sees
            // when the read came in rather than when the queued work runs.
            var received = _scheduler.Now;
            // A read without a loop uses the empty string as its loop key, so all such reads of
            // one competitor share a key. competitorId.Value cannot be null here because of the
            // return above.
            _scheduler.Schedule(() => _buffer.Add(competitorId.Value, e.Loop?.Id ?? string.Empty, e.TransponderCode, time, pulse, received));
        }

        protected override void Unsubscribe()
        {
            // Detaching first stops new reads from queuing more Add calls behind the buffer's
            // Dispose.
            _clock.Passing -= ClockOnPassing;
            _clock.StartPulse -= ClockOnStartPulse;
            _scheduler.Schedule(() => _buffer.Dispose());
            // Only a scheduler created in the constructor is disposed here; an injected one is not
            // touched.
            _ownedScheduler?.Dispose();
        }
    }
}
