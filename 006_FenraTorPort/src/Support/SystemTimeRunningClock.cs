using System.Diagnostics;

namespace FenraTor.Port.Support
{
    /// <summary>
    /// Running clock kept by the PC for devices that send no running time of their own. It raises
    /// RunningTimeUpdate every interval with RawTime in seconds, on the devices' pulse scale:
    /// StopWatch counts on from the last synced time (0 after Reset); DayTimeClock counts seconds
    /// since the Unix epoch (UTC), following system time until a device time is synced.
    /// </summary>
    public sealed class SystemTimeRunningClock : IDisposable
    {
        private readonly ClockMode _mode;
        private readonly Timer _timer;
        private readonly object _lock = new();
        private decimal _syncedTime;
        private long _syncedAt;

        public SystemTimeRunningClock(int intervalMs, ClockMode mode)
        {
            _mode = mode;
            Reset();
            _timer = new Timer(_ => Tick(), null, intervalMs, intervalMs);
        }

        public event EventHandler<RunningClockUpdateEventArgs> RunningTimeUpdate;

        /// <summary>
        /// The synced time plus the time elapsed since the sync.
        /// </summary>
        public decimal RawTime
        {
            get
            {
                lock (_lock)
                {
                    return _syncedTime + Stopwatch.GetElapsedTime(_syncedAt).Ticks / (decimal)TimeSpan.TicksPerSecond;
                }
            }
        }

        public void SyncTime(decimal time)
        {
            lock (_lock)
            {
                _syncedTime = time;
                _syncedAt = Stopwatch.GetTimestamp();
            }
        }

        /// <summary>
        /// A local time is taken to UTC first; an unspecified kind is read as UTC.
        /// </summary>
        public void SyncTime(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
            {
                time = time.ToUniversalTime();
            }

            SyncTime((time.Ticks - DateTime.UnixEpoch.Ticks) / (decimal)TimeSpan.TicksPerSecond);
        }

        public void Reset()
        {
            if (_mode == ClockMode.DayTimeClock)
            {
                SyncTime(DateTime.UtcNow);
            }
            else
            {
                SyncTime(0m);
            }
        }

        public void Dispose() => _timer.Dispose();

        /// <summary>
        /// Runs on a timer thread, where an exception would end the process: a tick whose handler
        /// fails is dropped, and the next tick comes as usual.
        /// </summary>
        private void Tick()
        {
            try
            {
                RunningTimeUpdate?.Invoke(this, new RunningClockUpdateEventArgs(RawTime));
            }
            catch (Exception)
            {
            }
        }
    }
}
