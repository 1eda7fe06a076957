// Stand-in for the MYLAPS SDK's containers: the passing and IO event containers whose NotifyHandlers
// the X2 classes subscribe to, and the device and transponder containers they search (always empty).
using MylapsSDK.Objects;
using static MylapsSDK.MylapsSDKLibrary;

namespace MylapsSDK.Containers
{
    public delegate void NotifyHandler<T>(MDP_NOTIFY_TYPE notifyType, List<T> items, EventData eventData);

    public class EventContainer<T>
    {
        public event NotifyHandler<T> NotifyHandlers;
    }

    public sealed class PassingContainer : EventContainer<Passing>
    {
    }

    public sealed class IOEventContainer : EventContainer<IOEvent>
    {
    }

    public sealed class DeviceContainer
    {
        public Device Find(uint id) => null;
    }

    public sealed class TransponderContainer
    {
        public Transponder Find(uint id) => null;
    }
}
