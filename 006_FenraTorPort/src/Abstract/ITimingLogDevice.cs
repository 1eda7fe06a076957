/*
 * Declares an asynchronous sink for timing events. Each event states whether it is a start or a
 * passing, and gives its race and its log text.
 */
namespace FenraTor.Port.Abstract
{
    public interface ITimingLogDevice
    {
        System.Threading.Tasks.Task LogTimingEventAsync(ITimingLogEvent logEvent);
    }
}

namespace FenraTor.Port.Abstract
{
    public enum TimingLogEventType
    {
        Start,
        Passing,
    }

    public interface ITimingLogEvent
    {
        TimingLogEventType EventType { get; }
        int Race { get; }
        string ToLogString();
    }
}
