/*
 * Routes timing pulses from the clock to the races of the selected competition and reports what
 * happens to them. Construction subscribes to the timing device and loads the competition with its
 * transponder assignments. After that, start pulses reach races through AssignStartPulse, and
 * passing pulses are matched to a race by competitor id and turned into laps. Each lap is logged,
 * sent as a passage message and may cue a sound. Running-time ticks and periodic status checks
 * send running-time messages for races that are racing, starting or finished, all working over the
 * shared Races and Competition.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Services;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols;
using FenraTor.Port.Concrete.Protocols.Scg;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Support;

namespace FenraTor.RaceController.Controllers
{
    /// <summary>
    /// Controller for heats where races share a start number and are told apart by armband.
    /// </summary>
    public class PairRaceController : BaseRaceController
    {
        /// <summary>
        /// Writes start and passing events; the constructor rejects null, so later calls need no
        /// check.
        /// </summary>
        private readonly LogTimingEventService _logTimingEventService;

        public PairRaceController(IFenraTorContext appContext, ClockLapStore store, LogTimingEventService logTimingEventService,
            ISoundEffectService soundEffects, RaceSessionOperationBoundary operationBoundary)
            : base(appContext, store, soundEffects, operationBoundary)
        {
            _logTimingEventService = logTimingEventService ?? throw new ArgumentNullException(nameof(logTimingEventService));
            // Subscribes to the clock before the competition is loaded. Any event handled in
            // between sees Competition as null; the switches then match no case, and
            // SendRunningTime returns early.
            SubscribeClockEvents(AppContext.TimingDevice);
            LoadCompetition();
        }

        /// <summary>
        /// In safe mode only races still Starting take the pulse, so a repeated start signal
        /// cannot restart a heat already under way. Otherwise Finished races are skipped, and in
        /// the paired branch Paused races are skipped too. The result is true only when the paired
        /// branch reached a race; ProcessStartPulse writes a start event only in that case.
        /// </summary>
        public override bool AssignStartPulse(RawPulse pulse, bool safeMode = false)
        {
            var reachedRace = false;
            // In warm-up ("ID_100"), every race that passes the state filter takes the pulse and
            // the armband pairing is not applied.
            var isWarmUp = Competition?.Distance.DistanceId == "ID_100";
            Armbands? lastArmband = null;

            // On "ID_2500" or team pursuit, every matching race that passes the state filter takes
            // the pulse. No armband pairing applies, and reachedRace stays false.
            if (Competition?.Distance.DistanceId == "ID_2500" ||
                Competition?.Distance.DistanceType == DistanceType.TeamPursuit)
            {
                foreach (var race in Races
                             .Where(x => x.StartNumber == pulse.RaceNumber))
                {
                    switch ((safeMode, race.State))
                    {
                        case (false, RaceStates.Finished):
                        case (true, not RaceStates.Starting):
                            continue;
                        default:
                            race.ProcessStartPulse(pulse);
                            break;
                    }
                }

                return reachedRace;
            }

            // All races here share one start number, so the ThenBy on Armband sets the visiting
            // order and decides which race the null case below treats as first.
            foreach (var race in Races
                         .Where(x => x.StartNumber == pulse.RaceNumber)
                         .OrderBy(x => x.StartNumber)
                         .ThenBy(x => x.Armband))
            {
                switch ((safeMode, race.State))
                {
                    case (false, RaceStates.Finished):
                    case (false, RaceStates.Pause):
                    case (true, not RaceStates.Starting):
                        continue;
                    default:
                        if (isWarmUp)
                        {
                            race.ProcessStartPulse(pulse);
                            lastArmband = race.Armband;
                            reachedRace = true;
                            continue;
                        }

                        // Only the first race and its armband partner (White→Red, Yellow→Blue,
                        // Purple→Green) take the pulse. Once the armband is Red, Blue or Green,
                        // no case matches, so later races in the heat get nothing.
                        switch (lastArmband)
                        {
                            case null:
                                race.ProcessStartPulse(pulse);
                                lastArmband = race.Armband;
                                break;
                            case Armbands.White:
                                if (race.Armband == Armbands.Red)
                                {
                                    race.ProcessStartPulse(pulse);
                                    lastArmband = race.Armband;
                                }

                                break;
                            case Armbands.Yellow:
                                if (race.Armband == Armbands.Blue)
                                {
                                    race.ProcessStartPulse(pulse);
                                    lastArmband = race.Armband;
                                }

                                break;
                            case Armbands.Purple:
                                if (race.Armband == Armbands.Green)
                                {
                                    race.ProcessStartPulse(pulse);
                                    lastArmband = race.Armband;
                                }

                                break;
                        }
                        // reachedRace is set for every race that gets past the state filter,
                        // including one that the armband switch just skipped.
                        reachedRace = true;
                        break;
                }
            }

            return reachedRace;
        }

        /// <summary>
        /// Uses a short-lived context that is disposed on return, so the Include calls load
        /// Transponder and Competitor eagerly, before the context goes away.
        /// </summary>
        private void LoadCompetition()
        {
            if (IsDisposed) return;

            using var dbContext = AppContext.GetDbContext();

            // Find returns null for an id with no row, which sends control to the Clear branch
            // just as when no competition is selected.
            Competition = AppContext.SelectedCompetition == null
                ? null
                : dbContext.Set<Competition>().Find(AppContext.SelectedCompetition.CompetitionId);

            if (Competition != null)
            {
                // AddRange appends to whatever the list already holds; only the no-competition
                // path clears it.
                AssignedTransponders.AddRange(dbContext.Set<TransponderAssignment>()
                    .Include(x => x.Transponder)
                    .Include(x => x.Competitor)
                    .Where(x => x.CompetitionId == Competition.CompetitionId)
                    .ToList());
                return;
            }

            AssignedTransponders.Clear();
        }

        protected override void OnRunningTimeUpdate(object sender, RunningTimeUpdateEventArgs e)
        {
            // Only racing heats get running-time updates, sent in start-number order with status
            // Running.
            foreach (var race in Races.Where(x => x.State == RaceStates.Racing)
                         .OrderBy(x => x.StartNumber))
            {
                // The race is updated before SendRunningTime so the message carries the new time,
                // speed and passing values.
                race.ProcessRunningTime(e);
                SendRunningTime(race, ScgRunningTimeStatus.Running);
            }
        }

        protected override async Task ProcessStartPulse(RawPulse pulse)
        {
            // Safe mode is on here, so only races still Starting can take the pulse. A null
            // RaceNumber is logged as 0 by GetValueOrDefault.
            if (AssignStartPulse(pulse, true))
                await _logTimingEventService.WriteStartEventAsync(pulse.RaceNumber.GetValueOrDefault());
            // Raised whether or not any race took the pulse, with no race or lap attached.
            RaisePulseProcessed(pulse, null, null);
        }

        internal static RaceLap ProcessIndividualPassing(IndividualRace race, RawPulse pulse, bool ignoreStartTime,
            TimingDeviceType deviceType)
        {
            // With an optical device on "ID_1000", the race is told to ignore its first passing.
            // Other devices and distances pass every passing through.
            var ignoreFirstPassing =
                deviceType == TimingDeviceType.Optical && race.Distance.DistanceId == "ID_1000";
            // A photo finish sees only the finish crossing: its time is the race's final lap.
            if (deviceType == TimingDeviceType.PhotoFinish)
                race.Lap = race.Distance.Laps;
            // Example: on a photo-finish device with a 10-lap distance, Lap is set to 10 first, so
            // this single passing is processed as lap 10.
            return race.ProcessPassing(pulse, ignoreStartTime, ignoreFirstPassing);
        }

        protected override async Task<PulseContainer> ProcessPassingPulse(RawPulse pulse)
        {
            RaceLap lap = null;
            // A pulse is matched to a racing race by competitor id, so an unknown competitor or a
            // read before the start (warm-up) leaves race null and no lap is processed. A photo
            // finish gives no start pulse, so its passing reaches the competitor's race in any state.
            var photoFinish = AppContext.TimingDevice.DeviceType == TimingDeviceType.PhotoFinish;
            var race = Races.FirstOrDefault(x => x.CompetitorId == pulse.CompetitorId && (photoFinish || x.State == RaceStates.Racing));

            // With IsRunTime set, passings are processed with ignoreStartTime, a flag passed on to
            // the races.
            var ignoreStartTime = AppContext.TimingDevice.IsRunTime;

            switch (Competition?.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                    if (race is IndividualRace individualRace)
                        lap = ProcessIndividualPassing(individualRace, pulse, ignoreStartTime,
                            AppContext.TimingDevice.DeviceType);
                    break;
                case DistanceType.TeamSprint:
                case DistanceType.TeamRelay:
                case DistanceType.TeamPursuit:
                    switch (race)
                    {
                        case TeamRace teamRace:
                            lap = teamRace.ProcessTeamPassing(pulse, ignoreStartTime);
                            break;
                        default:
                            // Fallback when the id match found no TeamRace: searches members of
                            // every team in any state. Cast requires every entry in Races to be a
                            // TeamRace, which holds on these team distances.
                            race = Races.Cast<TeamRace>()
                                .FirstOrDefault(x => x.Members.Any(y => y.CompetitorId == pulse.CompetitorId));

                            if (race != null)
                                lap = race.ProcessPassing(pulse, ignoreStartTime);
                            break;
                    }
                    break;
            }

            // Raised before logging and sending, and also when race or lap is null, so listeners
            // see unmatched pulses too.
            RaisePulseProcessed(pulse, race, lap);

            if (lap != null)
            {
                await _logTimingEventService.WritePassingEventAsync(
                    race.StartNumber,
                    lap.Number,
                    race.CNR,
                    lap.PassageTime);

                SendPassing(race, lap);

                // The sound plays only while the race is still Racing, not for a lap that has
                // already moved it to another state.
                if (race.IsFinalLap && race.State == RaceStates.Racing)
                    SoundEffects.PlaySound(SkatingSounds.FinalLap);
            }

            return new PulseContainer(lap, race);
        }

        protected override PulseContainer ProcessIntermediatePulse(RawPulse pulse)
        {
            // Unlike passings, intermediates match by competitor id alone, in any state. An
            // unknown competitor yields a container with a null lap and a null race.
            var race = Races.FirstOrDefault(x => x.CompetitorId == pulse.CompetitorId);
            return new PulseContainer(race?.ProcessIntermediatePulse(pulse), race);
        }

        private void SendRunningTime(IRace race, ScgRunningTimeStatus status)
        {
            // A missing competition sends nothing. A missing AppInterface is skipped by the
            // null-conditional call, and a missing device reports ClockId -1.
            if (Competition == null)
                return;

            AppInterface?.Send(new RunningTimeMessage
            {
                CompetitionId = Competition.CompetitionId,
                CompetitionNumber = Competition.ScheduleNumber,
                ClockId = AppContext.TimingDevice?.ClockId ?? -1,
                ActiveCompetitors = Races.Select(x => x.CNR).ToArray(),
                Speed = race.Speed,
                StartNumber = race.StartNumber,
                Cnr = race.CNR,
                Status = status,
                Time = race.Time,
                LastPassage = race.LastPassing,
                NextPassage = race.NextPassing,
                Distance = race.IntermediateLap,
                Intermediate = race.IntermediatePassing,
                LastLoop = race.LastLoop,
                Armband = (int) race.Armband
            });
        }

        private void SendPassing(IRace race, RaceLap lap)
        {
            if (AppInterface == null || lap == null)
                return;

            // Remains empty for team pursuit and any other distance type not listed below.
            var pos = "";

            // The lane type is read from AppContext.SelectedCompetition, while the message fields
            // below come from the loaded Competition.
            switch (AppContext.SelectedCompetition?.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                    if (race is IndividualRace ir)
                        pos = ir.StartLane.HasValue
                            ? IndividualResult.GetLane(ir.StartLane.Value, (int) lap.Number,
                                    Distance.TotalDistance.GetValueOrDefault()).GetDbValue()
                            : "I";
                    break;
                case DistanceType.TeamSprint:
                case DistanceType.TeamRelay:
                    if (race is TeamRace tr)
                        pos = tr.StartLocation.GetDbValue();
                    break;
            }

            AppInterface.Send(new PassageMessage
            {
                CompetitionId = Competition.CompetitionId,
                CompetitionNumber = Competition.ScheduleNumber,
                ClockId = AppContext.TimingDevice?.ClockId ?? -1,
                Cnr = race.CNR,
                IsFinalLap = Competition.Distance.Laps == lap.Number,
                Time = lap.PassageTime,
                Lane = pos,
                Lap = lap.Number,
                LapTime = lap.LapTime.GetValueOrDefault(),
                Armband = (int) race.Armband
            });
        }

        public override void ResetRaces()
        {
            // Resets each race in place; the Races collection itself stays the same.
            foreach (var race in Races)
                race.Reset();
        }

        protected override async Task CheckStatus()
        {
            using (var dbContext = AppContext.GetDbContext())
            {
                // Deferred query over the race result ids. EF turns the Contains below into a
                // single IN lookup.
                var ids = Races.Select(x => x.ResultId);
                var data = await dbContext.Set<Result>()
                    .Where(x => ids.Contains(x.ResultId))
                    .ToDictionaryAsync(x => x.ResultId);

                // A race whose ResultId has no row keeps its current IsManualTime and Fall values.
                foreach (var item in Races)
                    if (data.TryGetValue(item.ResultId, out var result))
                    {
                        item.IsManualTime = result.IsManualTime;
                        item.Fall = result.Fall;
                    }
            }

            // Races not running still get a display update: Start before the start and Finish
            // afterwards.
            foreach (var race in Races.Where(x => x.State == RaceStates.Starting ||
                                                  x.State == RaceStates.Finished))
            {
                SendRunningTime(race,
                    race.State == RaceStates.Starting ? ScgRunningTimeStatus.Start : ScgRunningTimeStatus.Finish);
            }
        }
    }
}
