// The application context with a timing device, base of 007's FenraTorContext.
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Abstract;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace FenraTor.Infrastructure.Services
{
    /// <summary>
    /// Remembers the clock (a DAL Clock row) of the running timing device and loads it again on
    /// start.
    /// </summary>
    public class TimingAppContext : AppContext, ITimingAppContext
    {
        private const string TimingDeviceClockIdKey = "TimingDeviceClockId";
        private ITimingDevice _timingDevice;
        private bool _logTimingEventEnabled;

        public TimingAppContext(IDbContext dbContext, ILoggerFactory loggerFactory, string settingsFilePath = null)
            : base(dbContext, loggerFactory, settingsFilePath)
        {
        }

        public ITimingDevice TimingDevice
        {
            get => _timingDevice;
            set => SetProperty(ref _timingDevice, value, Save);
        }

        public ClockChoice[] ClockChoices => Enum.GetValues<ClockChoice>();

        public bool LogTimingEventEnabled
        {
            get => _logTimingEventEnabled;
            set => SetProperty(ref _logTimingEventEnabled, value, Save);
        }

        /// <summary>
        /// Creates the device the stored Clock row describes (its TimingDevice JSON), gives it the
        /// row's id and priority, initializes it and makes it the running device; the device it
        /// replaces is disposed.
        /// </summary>
        public ITimingDevice LoadTimingDevice(int clockId)
        {
            Clock clock;
            using (var db = GetDbContext())
                clock = db.Set<Clock>().Find(clockId);
            if (string.IsNullOrWhiteSpace(clock?.TimingDevice))
                throw new InvalidOperationException($"Clock {clockId} holds no timing device settings.");

            var device = CreateTimingDevice(JObject.Parse(clock.TimingDevice), LoggerFactory);
            device.ClockId = clock.ClockId;
            device.Priority = clock.Priority;
            if (!device.Initialize())
                Logger.LogWarning("Timing device {Device} of clock {ClockId} did not initialize", device.Name, clockId);

            var previous = _timingDevice;
            TimingDevice = device;
            if (previous != null && !ReferenceEquals(previous, device))
                previous.Dispose();
            return device;
        }

        protected override void PreSave(JObject settings)
        {
            base.PreSave(settings);
            settings.Add(TimingDeviceClockIdKey, TimingDevice?.ClockId);
            settings.Add(nameof(LogTimingEventEnabled), LogTimingEventEnabled);
        }

        protected override void LoadAppSettings(JToken settings)
        {
            base.LoadAppSettings(settings);
            _logTimingEventEnabled = (bool?)settings?[nameof(LogTimingEventEnabled)] ?? false;
            if ((int?)settings?[TimingDeviceClockIdKey] is not { } clockId) return;
            try
            {
                LoadTimingDevice(clockId);
            }
            catch (Exception exception)
            {
                // The program still starts; the device can be chosen again in the options.
                Logger.LogError(exception, "Could not load the timing device of clock {ClockId}", clockId);
            }
        }
    }
}
