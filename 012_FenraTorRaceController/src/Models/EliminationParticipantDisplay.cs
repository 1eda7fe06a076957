using FenraTor.DAL.Entities;

namespace FenraTor.RaceController.Models
{
    /// <summary>
    /// One row of the elimination standings as shown: the skater, the lap and time that count, and
    /// the status code and clock they come from.
    /// </summary>
    public sealed class EliminationParticipantDisplay
    {
        public int ResultId { get; init; }
        public int? Rank { get; init; }
        public int Cnr { get; init; }
        public int? CapNumber { get; init; }
        public string Name { get; init; }
        public Country Country { get; init; }
        public decimal? Lap { get; init; }
        public int? TerminalLap { get; init; }
        public string Status { get; init; }
        public decimal? Time { get; init; }
        public Clock SourceClock { get; init; }
    }
}
