using System;
using System.ComponentModel;
using FenraTor.DAL.Abstract;
using FenraTor.Port.Abstract;

namespace FenraTor.Infrastructure.Interfaces
{
    /// <summary>
    /// Adds timing-device selection and logging to the app context.
    /// </summary>
    public interface ITimingAppContext : IAppContext, INotifyPropertyChanged, IDisposable, IDbContextFactory
    {
        /// <summary>
        /// Gets or sets the timingdevice.
        /// </summary>
        ITimingDevice TimingDevice { get; set; }

        /// <summary>
        /// Gets the avalable clock choices.
        /// </summary>
        ClockChoice[] ClockChoices { get; }

        /// <summary>
        /// Loads the timing device by index of the clock choices and the associated database settings.
        /// </summary>
        ITimingDevice LoadTimingDevice(int clockId);

        /// <summary>
        /// Gets or sets a value that indicates whether transponder passing events are logged.
        /// </summary>
        bool LogTimingEventEnabled { get; set; }
    }
}
