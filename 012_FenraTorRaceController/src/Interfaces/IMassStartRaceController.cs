/*
 * Extends the race controller with mass-start control: race state, an optional start time, the
 * current lap and a settable lap count, race time, finish, pause, sprint point recalculation and
 * an auto-pause-on-lapped switch.
 */
using System;
using System.ComponentModel;

namespace FenraTor.RaceController.Interfaces
{
    public interface IMassStartRaceController : IRaceController, INotifyPropertyChanged, IDisposable
    {
        RaceStates RaceStates { get; }

        decimal? StartTime { get; }

        int Lap { get; }

        int LapCount { get; set; }

        decimal RaceTime { get; }

        void FinishRace();

        void PauseRace();

        void RecalculateSprintPoints();

        bool AutoPauseOnLapped { get; set; }
    }
}
