/*
 * Numbers the TCP message kinds from 0 to 4, from transponder passings to heartbeats.
 */
using FenraTor.Port.Abstract;

namespace FenraTor.Port.Concrete.Protocols.Competition.SwissTiming
{
    public enum StTcpMessageType
    {
        TransponderPassing = 0,
        TransponderFirstContact = 1,
        Pulse = 2,
        PhotoFinish = 3,
        Heartbeat = 4,
    }
}
