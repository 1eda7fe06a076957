/*
 * A bindable row for one pulse. PulseId, RaceNumber, Type, RawTime and Created go through
 * SetProperty, so bound cells update whenever those values change.
 */
using Prism.Mvvm;
using System;

namespace FenraTor.RaceController.ViewModels
{
    public class PulseRowViewModel : BindableBase
    {
        private int _pulseId;
        private int _raceNumber;
        private DAL.Entities.PulseTypes _type;
        private decimal _rawTime;
        private DateTime _created;

        public int PulseId { get => _pulseId; set => SetProperty(ref _pulseId, value); }
        public int RaceNumber { get => _raceNumber; set => SetProperty(ref _raceNumber, value); }
        public DAL.Entities.PulseTypes Type { get => _type; set => SetProperty(ref _type, value); }
        public decimal RawTime { get => _rawTime; set => SetProperty(ref _rawTime, value); }
        public DateTime Created { get => _created; set => SetProperty(ref _created, value); }

        /// <summary>
        /// These plain auto-properties raise no change notification, so bound views do not refresh
        /// if they are changed after binding.
        /// </summary>
        public int CompetitionId { get; set; }
        public object Container { get; set; }
        public string RawData { get; set; }
        public int ClockId { get; set; }
        public int CompetitorId { get; set; }
    }
}
