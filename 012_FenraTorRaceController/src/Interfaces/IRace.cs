/*
 * Observable contract for one competitor's race: entry data such as start number, armband,
 * distance and country, lap and timing figures, passing estimates, and settable flags for manual
 * timing and falls. Pulses come in through ProcessStartPulse, ProcessIntermediatePulse and the two
 * ProcessPassing overloads. The last two return the recorded RaceLap, and one overload takes the
 * time as a decimal instead of a flag to ignore the start time. Running-time updates come through
 * ProcessRunningTime. Laps can be removed or edited by decimal number, and the Started, Passage,
 * Finished and Resetting events let listeners follow the race.
 */
using FenraTor.DAL.Entities;
using FenraTor.Port.Concrete.Protocols;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using System;
using System.ComponentModel;

namespace FenraTor.RaceController.Interfaces
{
    public interface IRace : INotifyPropertyChanged
    {
        int StartNumber { get; }

        decimal StartTime { get; }

        int CNR { get; }

        int ResultId { get; }

        int ClockResultId { get; }

        int FirstLapDistance { get; }

        decimal Lap { get; set; }

        decimal Time { get; }

        decimal LapTime { get; }

        decimal Speed { get; }

        decimal LastPassing { get; }

        decimal NextPassing { get; }

        decimal RelativeNextPassing { get; }

        decimal NextLapEstimate { get; }

        decimal RaceEstimate { get; }

        bool IsFinalLap { get; }

        decimal IntermediateLap { get; }

        decimal IntermediatePassing { get; }

        string LastLoop { get; }

        bool IsManualTime { get; set; }

        bool Fall { get; set; }

        Distance Distance { get; }

        Armbands Armband { get; }

        RaceStates State { get; }

        string CompetitorName { get; }

        Country Country { get; }

        int CompetitorId { get; }

        void RemoveLap(decimal lap);

        void UpdateLapManual(decimal number, decimal value);

        void ProcessStartPulse(RawPulse pulse);

        void ProcessRunningTime(RunningTimeUpdateEventArgs update);

        void Reset();

        void Pause(bool activate);

        RaceLap ProcessIntermediatePulse(RawPulse pulse);

        RaceLap ProcessPassing(RawPulse pulse, bool ignoreStartTime);

        RaceLap ProcessPassing(RawPulse pulse, decimal time);

        event EventHandler Started;

        event EventHandler Passage;

        event EventHandler Finished;

        event EventHandler Resetting;
    }
}
