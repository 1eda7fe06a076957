using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Annotations;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

// ReSharper disable RedundantAnonymousTypePropertyName

namespace FenraTor.Port.Concrete.Protocols.Competition
{
    /// <summary>
    /// Base class for all Clock devices
    /// </summary>
    public abstract class CompetitionClockBase : ICompetitionClock, IRunningTimeTimingDevice
    {
        /// <summary>
        /// Logger instance
        /// </summary>
        protected readonly ILogger Logger;

        /// <summary>
        /// Field to represent private state of the Status property
        /// </summary>
        private ClockStatus _status;

        /// <summary>
        /// Create instance of Clock class
        /// </summary>
        /// <param name="logger">Logger that will be used by Clock and all its subsystems</param>
        /// <param name="port"></param>
        protected CompetitionClockBase(ILogger logger, IPort port)
        {
            // New clocks default to priority 2 and act as the master running-time clock. IsRunTime
            // can only be changed from inside this assembly.
            Logger = logger;
            Port = port;
            Priority = 2;
            IsRunTime = true;
        }

        /// <summary>
        /// Short string to identify each instance of Clock class
        /// </summary>
        public string Name => ToString();

        /// <summary>
        /// Identifier of the device, used to identify devices destination 
        /// /// </summary>
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public int ClockId { get; set; }

        /// <summary>
        /// Device prirority when used in automatic resulting.
        /// Used to define whos pulse is used when multiple pulses occur at the same time.
        /// <br/>
        /// <br/> Higher is better.
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// Device type for display purposes
        /// </summary>
        public TimingDeviceType DeviceType => TimingDeviceType.Competition;
        
        /// <summary>
        /// Is this the master running time clock 
        /// </summary>
        public bool IsRunTime { get; internal set; }

        /// <summary>
        /// Current status of the device
        /// </summary>
        public ClockStatus Status
        {
            get => _status;
            set
            {
                // Only real transitions are logged, so the same status written repeatedly adds no
                // log lines.
                if (value == _status) return;
                _status = value;
                Logger.LogInformation($"{this}: {_status}");
            }
        }

        /// <summary>
        /// Device port
        /// </summary>
        public IPort Port { get; }
        
        /// <summary>
        /// PropertyChanged event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Initialize the competition device
        /// </summary>
        /// <returns>true if the device initialized correctly</returns>
        public abstract bool Initialize();
        
        /// <summary>
        /// Serialize device setting
        /// </summary>
        /// <returns></returns>
        public abstract JObject Serialize();
        
        /// <summary>
        /// Create a deep copy of the clock 
        /// </summary>
        /// <returns></returns>
        public abstract ITimingDevice DeepCopy();
        
        /// <summary>
        /// Called when the devices provides a new running time update
        /// </summary>
        public abstract event EventHandler<RunningTimeUpdateEventArgs> RunningTimeUpdate;
        
        /// <summary>
        /// Called when the device detects a start pulse
        /// </summary>
        public abstract event EventHandler<PulseEventArgs> StartPulse;
        
        /// <summary>
        /// Called when the device detects passage 
        /// </summary>
        public abstract event EventHandler<CompetitionClockPassageEventArgs> Passing;
        
        /// <inheritdoc cref="System.IDisposable.Dispose"/>
        public abstract void Dispose();


        /// <inheritdoc cref="INotifyPropertyChanged.PropertyChanged"/>
        /// <remarks>
        /// Called automatically when a property changes
        /// </remarks>
        [NotifyPropertyChangedInvocator]
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in the calling property's name. With no subscribers nothing
            // is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// EventArgs for all passage events (CompetitionClocks only)
    /// </summary>
    public class CompetitionClockPassageEventArgs : PulseEventArgs
    {
        /// <param name="time">Time of passing</param>
        /// <param name="rawData">Raw data from the competition device</param>
        /// <param name="cnr">CNR that the event pertains to</param>
        public CompetitionClockPassageEventArgs(decimal time, string rawData, int cnr) : base(time, rawData)
        {
            // When only this constructor runs, Lap stays null, IsLapInverse stays false and Loop
            // keeps its default.
            Cnr = cnr;
        }

        
        /// <param name="time">Time of passing</param>
        /// <param name="rawData">Raw data from the competition device</param>
        /// <param name="cnr">CNR that the event pertains to</param>
        /// <param name="lap">Lap counter of the Cnr (if provided by device) -- null if not</param>
        /// <param name="isLapInverse">Is the lap increasing (false) or decreasing (true)</param>
        public CompetitionClockPassageEventArgs(decimal time, string rawData, int cnr, int? lap = null, bool isLapInverse = false) :
            this(time, rawData, cnr)
        {
            // A call with only time, rawData and cnr binds to the three-argument constructor, not
            // this one. C# prefers the overload that needs no omitted optional parameters.
            Lap = lap;
            IsLapInverse = isLapInverse;
        }
        
        
        /// <param name="time">Time of passing</param>
        /// <param name="rawData">Raw data from the competition device</param>
        /// <param name="cnr">CNR that the event pertains to</param>
        /// <param name="loop">Transponder loop number (if provided by device)</param>
        public CompetitionClockPassageEventArgs(decimal time, string rawData, int cnr, Transponder.TransponderLoop loop) :
            this(time, rawData, cnr)
        {
            // With a loop given, Lap stays null and IsLapInverse stays false.
            Loop = loop;
        }

        /// <summary>
        /// CNR that the event pertains to
        /// </summary>
        public int Cnr { get; }

        /// <summary>
        /// Lap counter of the <see cref="Cnr"/> (if provided by device)
        /// </summary>
        /// <remarks>
        /// null if not provided by device
        /// </remarks>
        public int? Lap { get; }

        /// <summary>
        /// Is the lap increasing (false) or decreasing (true)?
        /// </summary>
        public bool IsLapInverse { get; }
        
        /// <summary>
        /// Transponder loop number (if provided by device)
        /// </summary>
        public Transponder.TransponderLoop Loop { get; }
    }
}
