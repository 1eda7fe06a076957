/*
 * Carry one parsed passage or race snapshot message to the skating clock's subscribers.
 */
using System;

namespace FenraTor.Port.Concrete.Protocols.Scg
{
    public class ScgPassageEventArgs
    {
        public PassageMessage? PassageMessage { get; set; }
    }

    public sealed class ScgRaceSnapshotEventArgs : EventArgs
    {
        public RaceSnapshotMessage? Message { get; set; }
    }
}
