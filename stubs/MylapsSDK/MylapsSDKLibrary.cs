// Stand-in for the MYLAPS SDK's library class with its enums. X2Server and X2OpticalTransponder use
// two spellings of the same states; the names that mean the same share one value.
namespace MylapsSDK
{
    public static class MylapsSDKLibrary
    {
        public enum CONNECTIONSTATE
        {
            MDP_CS_SERVER_CONNECT_BEGIN = 0, MTA_CONNECT_STARTED = 0,
            MDP_CS_SERVER_CONNECT_FAILED = 1, MTA_CONNECT_FAILED = 1,
            MDP_CS_SERVER_CONNECTED = 2, MTA_CONNECT_ESTABLISHED = 2,
            MDP_CS_SERVER_LOGIN_FAILED = 3, MTA_AUTHENTICATION_FAILED = 3,
            MDP_CS_SERVER_LOGIN_SUCCEEDED = 4, MTA_AUTHENTICATION_ESTABLISHED = 4,
            MDP_CS_SERVER_CONNECTIONLOSS = 5, MTA_DISCONNECTED = 5,
            MDP_CS_SERVER_RECONNECT = 6, MTA_CONNECTION_LOST = 6,
            MDP_CS_SERVER_DISCONNECT = 7, MTA_USER_INITIATED_DISCONNECT = 7,
        }

        public enum MDP_NOTIFY_TYPE
        {
            MDP_NT_DATAVALUE = 0, MDP_NOTIFY_TYPE_LIVE = 0,
            MDP_NT_HISTORIC = 1, MDP_NOTIFY_TYPE_BUFFERED = 1,
        }

        public enum MTAOBJECTDATA
        {
            MTAOD_ALL_TRANSPONDERS, MTAOD_ALL_IO, MTAOD_ALL_DEVICES,
            MTA_OBJECT_STATION, MTA_OBJECT_STATUS_HEARTBEAT, MTA_OBJECT_STATIONCONFIG,
        }

        public enum MTAEVENTDATA
        {
            MTAED_IO = 0, MTA_EVENT_AUXILIARY = 0,
            MTAED_PASSING = 1,
            MTA_EVENT_DECODER_DATA = 2,
        }

        public class EventArgs : System.EventArgs
        {
        }
    }
}
