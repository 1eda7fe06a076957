/*
 * Common base for photo-finish clocks. It keeps the logger and port given at construction, sets
 * Priority to 1 and IsRunTime to false, and turns each real change of Status into a log line plus
 * a PropertyChanged notification. Subclasses supply the name, start-up, JSON form, copying,
 * disposal and the Passing event that reports each detected crossing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Annotations;

namespace FenraTor.Port.Concrete.Protocols.PhotoFinish
{
    public abstract class PhotoFinishBase : IPhotoFinishClock
    {
        protected readonly ILogger Logger;
        private ClockStatus _status;

        protected PhotoFinishBase(ILogger logger, IPort port)
        {
            Logger = logger;
            Port = port;
            Priority = 1;
            IsRunTime = false;
        }

        public abstract void Dispose();
        public abstract string Name { get; }
        public abstract bool Initialize();
        public abstract JObject Serialize();
        public abstract ITimingDevice DeepCopy();

        public TimingDeviceType DeviceType => TimingDeviceType.PhotoFinish;
        public bool IsRunTime { get; internal set; }
        public int ClockId { get; set; }
        public int Priority { get; set; }

        /// <summary>
        /// Setting the same value again is ignored, so listeners and the log see only real
        /// transitions. CallerMemberName makes the notification name the property Status.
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

        public IPort Port { get; }
        public abstract event EventHandler<PhotoFinishPassageEventArgs>? Passing;
        public event PropertyChangedEventHandler? PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
