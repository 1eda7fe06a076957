/*
 * Adds events for received running times, passages and race snapshots to the common timing device
 * members, plus a Send method for outgoing messages.
 */
using System;
using FenraTor.Port.Concrete.Protocols.Scg;

namespace FenraTor.Port.Abstract
{
    public interface IApplicationClock
        : ITimingDevice
    {
        event EventHandler<ScgRunningTimeEventArgs> OnReceiveRunningTime;
        event EventHandler<ScgPassageEventArgs> OnReceivedPassage;
        event EventHandler<ScgRaceSnapshotEventArgs> OnReceivedRaceSnapshot;
        void Send(IMessage message);
    }
}
