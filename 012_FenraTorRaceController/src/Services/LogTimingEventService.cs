/*
 * Turns start and passing events into single text lines for a timing device that can log. Every
 * write goes through WriteAsync, which reads the logging switch and the current device at call
 * time, so a change of option or device applies from the next event on. Times are written as
 * seconds, or as minutes:seconds once they reach a minute.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Abstract;

namespace FenraTor.RaceController.Services
{
    /// <summary>
    /// Writes start and passing events to the timing device's log (printer or display) when the
    /// device can log and logging is switched on; otherwise does nothing.
    /// </summary>
    public class LogTimingEventService
    {
        private readonly ITimingAppContext _appContext;

        public LogTimingEventService(IFenraTorContext appContext)
        {
            _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
        }

        public Task WriteStartEventAsync(int raceNumber) =>
            WriteAsync(new TimingLogEvent(TimingLogEventType.Start, raceNumber, $"START {raceNumber}"));

        /// <summary>
        /// Example: snr 3, lap 2.5, cnr 17 and time 95.25 give "3 L2.5 17 1:35.250"; a whole lap
        /// such as 2 prints as "L2".
        /// </summary>
        public Task WritePassingEventAsync(int snr, decimal lap, int cnr, decimal time) =>
            WriteAsync(new TimingLogEvent(TimingLogEventType.Passing, snr,
                string.Format(CultureInfo.InvariantCulture, "{0} L{1:0.#} {2} {3}", snr, lap, cnr, FormatTime(time))));

        /// <summary>
        /// Trace for 95.25: 95.25 / 60 = 1.5875, truncated to 1 minute, leaving 35.25 seconds, so
        /// the result is "1:35.250". For 42.1 the minute count is 0 and the result is "42.100".
        /// </summary>
        internal static string FormatTime(decimal time)
        {
            var minutes = (int)(time / 60);
            var seconds = time - minutes * 60;
            return minutes > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00.000}", minutes, seconds)
                : seconds.ToString("0.000", CultureInfo.InvariantCulture);
        }

        private async Task WriteAsync(ITimingLogEvent logEvent)
        {
            // When logging is off or the device has no log, the task completes at once without
            // writing anything.
            if (!_appContext.LogTimingEventEnabled || _appContext.TimingDevice is not ITimingLogDevice device)
                return;
            await device.LogTimingEventAsync(logEvent);
        }

        private sealed record TimingLogEvent(TimingLogEventType EventType, int Race, string Text) : ITimingLogEvent
        {
            public string ToLogString() => Text;
        }
    }
}
