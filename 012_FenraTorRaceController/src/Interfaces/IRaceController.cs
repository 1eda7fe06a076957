/*
 * Disposable, observable contract for a competition distance's races: the race collection,
 * transponder assignments, the pulse router feeding it and a PulseProcessed event. It also offers
 * start-pulse assignment with a safe mode that defaults to off, and a reset of the races.
 */
using FenraTor.DAL.Entities;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Support;
using System;
using System.ComponentModel;

namespace FenraTor.RaceController.Interfaces
{
    public interface IRaceController : INotifyPropertyChanged, IDisposable
    {
        ObservableRaceCollection Races { get; }

        BindingList<TransponderAssignment> AssignedTransponders { get; }

        Competition Competition { get; }

        Distance Distance { get; }

        IPulseRouter PulseRouter { get; }

        event EventHandler<ProcessedPulseEventArgs> PulseProcessed;

        bool AssignStartPulse(RawPulse pulse, bool safeMode = false);

        void ResetRaces();
    }
}
