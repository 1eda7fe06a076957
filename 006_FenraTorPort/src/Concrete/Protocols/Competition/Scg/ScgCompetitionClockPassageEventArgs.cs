using System;
using FenraTor.Port.Concrete.Protocols.Scg;

namespace FenraTor.Port.Concrete.Protocols.Competition.Scg
{
    /// <summary>
    /// EventArgs for all passage events (CompetitionClocks only)
    /// </summary>
    public sealed class ScgCompetitionClockPassageEventArgs : CompetitionClockPassageEventArgs
    {
        /// <summary>
        /// The three-argument base constructor leaves the base Lap null. The protocol lap is
        /// exposed as ProtocolLap instead.
        /// </summary>
        public ScgCompetitionClockPassageEventArgs(PassageMessage message) : base(message.Time,
            message.ToDataString(), message.Cnr)
        {
            Message = message;
        }

        /// <summary>
        /// All the extra properties read from this message, so it must not be null.
        /// </summary>
        public PassageMessage Message { get; }

        /// <summary>
        /// Lap number of the competitor (if the device provides this information)
        /// </summary>
        public decimal ProtocolLap => Message.Lap;

        /// <summary>
        /// True if this is the final lap of the race.
        /// </summary>
        public bool IsFinalLap => Message.IsFinalLap;

        /// <summary>
        /// Lap time
        /// </summary>
        public decimal LapTime => Message.LapTime;

        /// <summary>
        /// Sprint points for the lap passage (speed skating only)
        /// </summary>
        public int SprintPoints => Message.SprintPoints;

        /// <summary>
        /// Lane (inside/outside) for speed skating but can arbitrarily be used for any event
        /// </summary>
        public string Lane => Message.Lane;

        /// <summary>
        /// Device provides arbitrary ID number for skaters to display as an armband, etc
        /// </summary>
        public int Armband => Message.Armband;
    }
}
