namespace FenraTor.RaceController.Models
{
    /// <summary>Immutable active scope and calculation role for one race session.</summary>
    public sealed class RaceSessionAuthority
    {
        /// <summary>
        /// The competition id and the master-clock role are fixed when the session starts.
        /// </summary>
        public RaceSessionAuthority(int competitionId, bool isMasterClock) { CompetitionId = competitionId; IsMasterClock = isMasterClock; }
        public int CompetitionId { get; }
        public bool IsMasterClock { get; }
    }
}
