using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;

namespace FenraTor.Port.Concrete.Protocols.Transponder
{
    /// <summary>
    /// Shared state for transponder systems: Transponder device type, Priority 2, and IsRunTime
    /// false, since their times are times of day and not race times.
    /// </summary>
    public abstract class TransponderBase : ITransponderClock
    {
        protected readonly ILogger Logger;
        private ClockStatus _status;

        protected TransponderBase(ILogger logger, IPort port)
        {
            Logger = logger;
            Port = port;
            Priority = 2;
        }

        public abstract string Name { get; }
        public int ClockId { get; set; }
        public int Priority { get; set; }
        public TimingDeviceType DeviceType => TimingDeviceType.Transponder;
        public bool IsRunTime { get; internal set; }
        public IPort Port { get; }

        /// <summary>
        /// A change is logged and raises PropertyChanged; setting the current value does nothing.
        /// </summary>
        public virtual ClockStatus Status
        {
            get => _status;
            set
            {
                if (value == _status)
                {
                    return;
                }

                _status = value;
                Logger.LogInformation($"{this}: {_status}");
                RaisePropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public abstract event EventHandler<TransponderPassageEventArgs> Passing;
        public abstract event EventHandler<PulseEventArgs> StartPulse;

        public abstract bool Initialize();
        public abstract JObject Serialize();
        public abstract ITimingDevice DeepCopy();
        public abstract void Dispose();

        [NotifyPropertyChangedInvocator]
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
