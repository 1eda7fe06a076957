/*
 * Tracks one skater in an individual race on top of BaseRace, turning raw transponder pulses into
 * RaceLap entries in Laps. Laps is keyed by lap number, which is fractional for intermediate
 * loops. Finish-line passings go through ProcessPassing, which can advance Lap, move LastPassing
 * or finish the race, and loop pulses go through ProcessIntermediatePulse. Both store their entry
 * through CreateRaceLap and then call EstimateNextPassing to refresh Speed, NextPassing and
 * RaceEstimate. Every change to Lap raises a change notification for Lane, because the lane is
 * derived from the start lane and the lap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using FenraTor.DAL;
using FenraTor.DAL.Entities;
using FenraTor.Port.Concrete.Protocols.Transponder;
using FenraTor.RaceController.Controllers.Models;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.PulseRouters;

namespace FenraTor.RaceController.Models
{
    public class IndividualRace : BaseRace
    {
        private readonly decimal _trackLength = DAL.Entities.Distance.FullLapLength;

        public IndividualRace(ClockResultViewModel result, int lapPrecision)
            : base(result, lapPrecision)
        {
            Armband = result.Armband;
            // Subscribed before Lap is first assigned, so that assignment also raises a
            // notification for Lane.
            PropertyChanged += OnPropertyChanged;
            StartLane = result.StartLane;

            if (result.ClockLaps != null && result.ClockLaps.Any(x => x.IsLap))
            {
                // Resumes after the highest recorded full lap, e.g. laps 1 to 3 recorded give Lap
                // 4.
                var lapNumber = result.ClockLaps.Where(x => x.IsLap).OrderByDescending(x => x.Number)
                    .Select(x => x.Number).FirstOrDefault() + 1;

                // The cap is needed because the Lap setter ignores values beyond Distance.Laps,
                // e.g. 5 of 5 laps done gives 6, which is stored as 5.
                Lap = lapNumber > Distance.Laps
                        ? Distance.Laps
                        : lapNumber;
            }
            else
            {
                Lap = 1;
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Lap))
            {
                RaisePropertyChanged(nameof(Lane));
            }
        }

        public Lanes? StartLane { get; }

        /// <summary>
        /// The opening lap can be shorter than a full lap, so speed checks divide by the distance
        /// actually skated on it.
        /// </summary>
        protected virtual decimal LapDistance => Lap == 1 ? FirstLapDistance : _trackLength;

        public override decimal Lap
        {
            get => _lap;
            set
            {
                // The value is truncated, so 2.7 becomes lap 2. Out-of-range and unchanged values
                // are ignored without raising a notification.
                var newLap = (int)value;
                if (newLap == _lap || value < 1 || newLap > Distance.Laps)
                {
                    return;
                }

                _lap = newLap;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// A race with no start lane is always reported on the inner lane; otherwise
        /// IndividualResult.GetLane decides, using 0 when no total distance is set.
        /// </summary>
        public Lanes Lane => StartLane == null
                                ? Lanes.Inner
                                : IndividualResult.GetLane(StartLane.Value, (int)Lap, Distance.TotalDistance.GetValueOrDefault());

        /// <summary>
        /// Without a total distance, the first lap counts as a full lap. The cast to int drops any
        /// fraction.
        /// </summary>
        public override int FirstLapDistance => (int)(Distance.TotalDistance.HasValue
                                                            ? DAL.Entities.Distance.StartDistance(Distance.TotalDistance.Value)
                                                            : _trackLength);

        protected override int GetFirstLapEstimate(int distance)
        {
            // Worked examples: 200 gives 12 + 56 / 12 = 16, and 100 gives the square root, 10.
            if (distance > 144)
            {
                // Calculate how many additional steps beyond 144
                var extraSteps = distance - 144;

                // Every 12 steps beyond 144 adds one more to the lap count
                return 12 + (extraSteps / 12);
            }

            // For distances up to and including 144, just use the square root
            return (int)Math.Sqrt(distance);
        }

        private void EstimateNextPassing(bool useStandingStartAllowance = false)
        {
            // Uses the two highest-numbered entries, which may be fractional loop positions.
            var data = Laps.Values.OrderByDescending(x => x.Number).Take(2).ToList();

            if (data.Count == 0)
            {
                return;
            }

            decimal timeAtLap, lapsPassed;

            var currentData = data.First();
            if (data.Count == 1)
            {
                timeAtLap = currentData.PassageTime;
                // With a single entry, the part of the opening lap that is not skated is
                // subtracted; e.g. with _trackLength 400 and FirstLapDistance 100, entry 1 gives 1
                // - 300/400 = 0.25 laps.
                lapsPassed = currentData.Number - ((_trackLength - FirstLapDistance) / _trackLength);
            }
            else
            {
                var previousData = data[1];
                timeAtLap = (currentData.PassageTime - previousData.PassageTime);
                lapsPassed = currentData.Number - previousData.Number;
            }

            // With zero or negative intervals nothing is updated, which also prevents a division
            // by zero below.
            if (lapsPassed <= 0 || timeAtLap <= 0)
            {
                return;
            }

            // Below lap 1 the skater is still on the shortened opening lap, so the duration of a
            // whole lap is scaled down to that part.
            var lap = currentData.Number < 1 ? 1 - ((_trackLength - FirstLapDistance) / _trackLength) : 1;
            var lapStep = currentData.Number % 1;

            decimal passageDuration;
            if (lapStep == 0)
            {
                passageDuration = ((lap / lapsPassed) * timeAtLap);
            }
            else
            {
                // Mid-lap, the next passing lies after the time already spent since LastPassing
                // plus the time for the rest of the lap.
                passageDuration = (currentData.PassageTime - LastPassing) + (((1 - lapStep) / lapsPassed) * timeAtLap);
            }

            var speed = (lapsPassed * _trackLength) / timeAtLap;

            // Rates above 22 are discarded, and Speed, NextPassing and RaceEstimate keep their
            // previous values.
            if (speed > 22)
            {
                return;
            }

            Speed = speed;
            currentData.Speed = Speed;

            if (currentData.Number < Distance.Laps)
            {
                // With the standing-start allowance, a first single passing at lap 1 predicts (lap
                // time - 4) * 2 instead.
                var nextPassingDuration = useStandingStartAllowance
                    && data.Count == 1
                    && currentData.Number == 1
                        ? (timeAtLap - 4M) * 2
                        : passageDuration;
                NextPassing = LastPassing + nextPassingDuration;
            }

            var lapsRemaining = Math.Floor(Distance.Laps - currentData.Number);

            if (lapStep == 0)
            {
                // Example: passings 1 at 30 and 2 at 60 in a 5-lap race give a duration of 30 and
                // 3 remaining laps, so the estimate is 3 * 30 + 60 = 150.
                RaceEstimate = (lapsRemaining * passageDuration) + currentData.PassageTime;
            }
            else
            {
                RaceEstimate = (lapsRemaining * passageDuration)
                    + ((1 - lapStep) * passageDuration) + currentData.PassageTime;
            }
        }

        public override RaceLap ProcessIntermediatePulse(RawPulse pulse)
        {
            // Only pulses from transponder loops placed after the line count here; start/finish
            // pulses go through ProcessPassing.
            if (pulse.Container is not TransponderLoop loop || loop.Position <= 0 || pulse.Type == PulseTypes.StartAndFinish)
            {
                return null;
            }

            var passageTime = pulse.RawTime - StartTime;
            // The correction depends on the lane for the current Lap, so it must be read before
            // Lap changes.
            var initialLaneCorrection = Lane == Lanes.Inner ? loop.InnerLaneCorrection : loop.OuterLaneCorrection;

            decimal position;
            if (Distance.TotalDistance == 1000)
            {
                position = loop.Position + 0.109M + initialLaneCorrection;
                if (position >= 1)
                {
                    // Keeps the shifted 1000 position inside a single lap (below 1).
                    position -= 1;
                }
            }
            else
            {
                position = loop.Position + initialLaneCorrection;
            }
            // Turns the position within the lap into a race position, e.g. 0.5 on lap 3 becomes
            // 2.5.
            position = position + Lap - 1;
            position = position.DbSafeDecimal(6);

            // Takes the latest earlier entry at or before this time; with none, it defaults to 0
            // and the lap time equals the passage time.
            var previousLapTime = Laps.Values
                .Where(x => x.PassageTime <= passageTime && x.Number < position)
                .OrderByDescending(x => x.Number)
                .Select(x => x.PassageTime)
                .FirstOrDefault();
            var lapTime = passageTime.DbSafeDecimal(LapPrecision) - previousLapTime.DbSafeDecimal(LapPrecision);

            var raceLap = CreateRaceLap(pulse, passageTime, lapTime, position, false);

            if (raceLap == null)
            {
                return null;
            }

            EstimateNextPassing();

            return raceLap;
        }

        public override RaceLap ProcessPassing(RawPulse pulse, bool ignoreStartTime)
        {
            // The public entry never applies the standing-start allowance; only internal callers
            // can request it.
            return ProcessPassing(pulse, ignoreStartTime, false);
        }

        internal RaceLap ProcessPassing(RawPulse pulse, bool ignoreStartTime, bool useStandingStartAllowance)
        {
            var split = false;
            var passageTime = pulse.RawTime - (ignoreStartTime ? 0 : StartTime);
            var lapTime = passageTime.DbSafeDecimal(LapPrecision) - LastPassing.DbSafeDecimal(LapPrecision);

            // A non-positive lap time is rejected unless the pulse came less than a second before
            // the last passing, which is handled below as a late reading of that passing.
            if (lapTime <= 0 && !(LastPassing > 0 && passageTime < LastPassing && LastPassing - passageTime < 1))
            {
                return null;
            }

            // The maximum allowed speed is 20 meters per second, i.e. a 400m lap time must be at least 20 seconds
            if (lapTime > 0 && (LapDistance / lapTime) > 20)
            {
                return null;
            }
            RaceLap raceLap;

            // Example: LastPassing 60.5 and a pulse at 60.0 differ by 0.5, so the time is filed
            // under lap Lap - 1, timed from the full lap before that, and Lap does not advance.
            if (passageTime < LastPassing && LastPassing - passageTime < 1)
            {
                var earlierPassage = Laps.Values.Where(x => x.Number < Lap - 1 && x.IsLap)
                    .OrderByDescending(x => x.Number).Select(x => x.PassageTime).FirstOrDefault();
                lapTime = passageTime.DbSafeDecimal(LapPrecision) - earlierPassage.DbSafeDecimal(LapPrecision);
                raceLap = CreateRaceLap(pulse, passageTime, lapTime, Lap - 1);
                split = true;
            }
            else
            {
                raceLap = CreateRaceLap(pulse, passageTime, lapTime, Lap);
            }

            if (raceLap == null)
            {
                return null;
            }

            // Finishing records Time but leaves LastPassing unchanged and raises no passage.
            if (IsFinalLap && !split)
            {
                State = RaceStates.Finished;
                Time = passageTime;
            }
            else
            {
                if (!split)
                {
                    Lap += 1;
                }

                // In the split case this moves LastPassing back to the earlier reading.
                LastPassing = raceLap.PassageTime;

                // No estimate is made for start/finish pulses.
                if (pulse.Type != PulseTypes.StartAndFinish)
                {
                    EstimateNextPassing(useStandingStartAllowance);
                }

                RaisePassage();
            }

            return raceLap;
        }

        private RaceLap CreateRaceLap(RawPulse pulse, decimal passageTime, decimal lapTime, decimal lap, bool isLap = true)
        {
            // The earliest passing for a lap number is kept: a later one is dropped, while one
            // with an equal or earlier time replaces the stored entry.
            if (Laps.ContainsKey(lap) && Laps[lap].PassageTime < passageTime)
            {
                return default;
            }

            var raceLap = new RaceLap
            {
                Number = lap,
                PassageTime = passageTime.DbSafeDecimal(3),
                LapTime = lapTime.DbSafeDecimal(LapPrecision),
                ClockResultId = ClockResultId,
                IsLap = isLap,
                IsFinalLap = Distance.Laps <= lap,
            };

            if (pulse.Container is TransponderLoop loop)
            {
                raceLap.Loop = loop.Location.ToString();
            }

            Laps[lap] = raceLap;
            LastLoop = raceLap.Loop;
            // Updated for every stored entry, whether a full lap or a loop position.
            IntermediatePassing = raceLap.PassageTime;
            IntermediateLap = raceLap.Number;
            return raceLap;
        }

        public void AdjustNextPassing(decimal time)
        {
            // The shift can be negative, which moves the expected passing earlier.
            NextPassing += time;
        }

        public void SetArmband(int pairNumber)
        {
            // The armband is left unchanged when no start lane is known.
            if (StartLane == null)
            {
                return;
            }

            // Pair numbers other than 2 and 3 use the pair 1 colours; the inner lane gets the first
            // colour of the pair (white, yellow, purple) and the outer the second (red, blue, green).
            switch (pairNumber)
            {
                case 2:
                    Armband = StartLane == Lanes.Inner ? Armbands.Yellow : Armbands.Blue;
                    break;
                case 3:
                    Armband = StartLane == Lanes.Inner ? Armbands.Purple : Armbands.Green;
                    break;
                default:
                    Armband = StartLane == Lanes.Inner ? Armbands.White : Armbands.Red;
                    break;
            }
        }
    }
}
