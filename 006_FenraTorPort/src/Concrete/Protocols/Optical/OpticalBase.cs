/*
 * Shared base for optical timing clocks. It holds the port, clock id, priority and run-time flag,
 * and fixes the device type to Optical. Naming, status, initialisation, serialisation, copying,
 * disposal and the pulse and running-time events are left to subclasses.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Annotations;

namespace FenraTor.Port.Concrete.Protocols.Optical;

public abstract class OpticalBase : IOpticalClock, IRunningTimeTimingDevice
{
    public int ClockId { get; set; }

    public int Priority { get; set; }

    public TimingDeviceType DeviceType => TimingDeviceType.Optical;

    public bool IsRunTime { get; internal set; }
        
    public IPort Port { get; }
        
    public abstract string Name { get; }
    public abstract ClockStatus Status { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public abstract event EventHandler<OpticalPulseEventArgs>? Pulse;
    public abstract event EventHandler<RunningTimeUpdateEventArgs>? RunningTimeUpdate;
        
    public abstract bool Initialize();
    public abstract JObject Serialize();
    public abstract ITimingDevice DeepCopy();
    public abstract void Dispose();

    /// <summary>
    /// Because of CallerMemberName, calling this from a property setter with no argument reports
    /// that property's name to PropertyChanged subscribers.
    /// </summary>
    [NotifyPropertyChangedInvocator]
    protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null!) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Every optical clock starts at priority 2 and not in run-time mode; IsRunTime can only be
    /// changed from within this assembly.
    /// </summary>
    protected OpticalBase(IPort port)
    {
        Priority = 2;
        Port = port;
        IsRunTime = false; 
    }
}
