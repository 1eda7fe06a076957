/*
 * Extends the race contract with mass-start data: a settable rank, sprint points with a method to
 * calculate them, the race laps list, the cap number, and a lapped state that is set through
 * SetLappedLap.
 */
using FenraTor.RaceController.Models;
using System.Collections.Generic;
using System.ComponentModel;

namespace FenraTor.RaceController.Interfaces
{
    public interface IMassStartRace : IRace, INotifyPropertyChanged
    {
        int? Rank { get; set; }

        void CalculatePoints();

        int SprintPoints { get; }

        List<RaceLap> RaceLaps { get; }

        int? CapNumber { get; }

        bool IsLapped { get; }

        decimal LappedLap { get; }

        void SetLappedLap(decimal lap);
    }
}
