/*
 * Shows a live log of what the application's Alge Timy device reports. The constructor takes the
 * device from the application context, initializes it and subscribes to its pulse and running-time
 * events. Each event becomes a text-only ClockPulse inserted at the top of the bound log. Dispose
 * detaches the handlers from the shared device.
 */
using System.Collections.ObjectModel;
using System.Windows.Data;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Options.Resources.I18N;
using FenraTor.Port.Concrete.Protocols.Optical;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class AlgeTestViewModel : Infrastructure.ViewModel, IDisposable
    {
        private readonly AlgeTimy _alge;
        private readonly ObservableCollection<ClockPulse> _clockLog = new ObservableCollection<ClockPulse>();
        public AlgeTestViewModel(IFenraTorContext appContext)
        {
            if (appContext.TimingDevice is AlgeTimy algeDevice)
            {
                _alge = algeDevice;
            }

            _alge.Initialize();
            ClockLog = new ListCollectionView(_clockLog);

            _alge.Pulse += AlgeOnClockPulse;
            _alge.RunningTimeUpdate += AlgeOnClockUpdate;
        }

        public ListCollectionView ClockLog { get; }

        /// <summary>
        /// Without this, the device's events keep a reference to this instance and keep filling its
        /// log.
        /// </summary>
        public void Dispose()
        {
            _alge.Pulse -= AlgeOnClockPulse;
            _alge.RunningTimeUpdate -= AlgeOnClockUpdate;
        }

        private void AlgeOnClockUpdate(object sender, Port.Concrete.Protocols.RunningTimeUpdateEventArgs e)
        {
            // Running-time updates carry no trigger, so PulseType stays null. Inserting at index 0
            // keeps the newest entry first.
            _clockLog.Insert(0, new ClockPulse(null, e.Time.ToString()));
        }

        private void AlgeOnClockPulse(object sender, OpticalPulseEventArgs e)
        {
            _clockLog.Insert(0, new ClockPulse(e.TriggerType.ToString(), e.Time.ToString()));
        }
    }

    public class ClockPulse
    {
        public ClockPulse(string pulseType, string time)
        {
            PulseType = pulseType;
            Time = time;
        }

        public string PulseType { get; set; }
        public string Time { get; set; }
    }
}
