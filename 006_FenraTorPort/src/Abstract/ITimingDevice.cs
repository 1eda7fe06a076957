/*
 * Defines the members shared by every timing device: name, settable clock id and priority, device
 * type, status, port, initialization, JSON serialization and deep copy. The enums list the device
 * families and the status values a device can report.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Concrete.Protocols;

namespace FenraTor.Port.Abstract
{
    public enum TimingDeviceType
    {
        Optical,
        Transponder,
        PhotoFinish,
        Competition,
        Application,
        Skiatron,
    }

    public enum ClockStatus
    {
        Created,
        Initializing,
        Running,
        Error,
        Disposing,
    }

    public interface ITimingDevice
        : IDisposable
        , INotifyPropertyChanged
    {
        string Name { get; }

        int ClockId { get; set; }

        int Priority { get; set; }

        TimingDeviceType DeviceType { get; }

        bool IsRunTime { get; }

        ClockStatus Status { get; }

        IPort Port { get; }

        bool Initialize();

        JObject Serialize();

        ITimingDevice DeepCopy();
    }
}
