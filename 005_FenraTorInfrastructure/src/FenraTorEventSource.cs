// The "FenraTor" event source that FenraTorEventSourceListener forwards to the log.
using System.Diagnostics.Tracing;

namespace FenraTor.Infrastructure
{
    [EventSource(Name = "FenraTor")]
    public sealed class FenraTorEventSource : EventSource
    {
        /// <summary>
        /// The private constructor makes this the only instance, so every event is written through
        /// Log.
        /// </summary>
        public static readonly FenraTorEventSource Log = new();

        private FenraTorEventSource()
        {
        }

        /// <summary>
        /// The id in Event must equal the id passed to WriteEvent. A null message is written as
        /// empty text.
        /// </summary>
        [Event(1, Level = EventLevel.Error, Message = "{0}")]
        public void Error(string message) => WriteEvent(1, message ?? string.Empty);

        [Event(2, Level = EventLevel.Warning, Message = "{0}")]
        public void Warning(string message) => WriteEvent(2, message ?? string.Empty);
    }
}
