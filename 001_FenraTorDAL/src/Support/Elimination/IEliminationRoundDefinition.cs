namespace FenraTor.DAL.Support.Elimination
{
    /// <summary>
    /// Defines the contract for an elimination round.
    /// This represents a specific elimination event 
    /// within a larger mass start competition.
    /// </summary>
    public interface IEliminationRoundDefinition
    {
        /// <summary>
        /// The numerical sequence of the round (e.g., 1 for Preliminary, 2 for Semi-Final).
        /// </summary>
        int Sequence { get; }

        /// <summary>
        /// The specific lap number at which an elimination check is performed.
        /// </summary>
        int EliminationLap { get; }

        /// <summary>
        /// The number of skaters the configuration intends to eliminate.
        /// </summary>
        int PlannedEliminationCount { get; }
    }
}
