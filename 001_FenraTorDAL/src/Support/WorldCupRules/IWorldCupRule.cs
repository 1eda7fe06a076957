using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules
{
    /// <summary>
    /// Defines the contract for calculating and managing the scoring logic of an ISU World Cup.
    /// </summary>
    public interface IWorldCupRule
    {
        /// <summary>
        /// Gets the configured prize money distribution mapped to final placement ranks.
        /// </summary>
        Dictionary<int, decimal> PrizeMoneyTable { get; }

        /// <summary>
        /// Computes complete World Cup standings for the given series.
        /// </summary>
        /// <param name="dbContext">Database connection wrapper.</param>
        /// <param name="worldCup">The World Cup series entity containing structural information and linked stages.</param>
        /// <param name="assignPrizeMoney">If true, distributes financial rewards based on <see cref="PrizeMoneyTable"/> mapping.</param>
        void Calculate(IDbContext dbContext, WorldCup worldCup, bool assignPrizeMoney = false);

        /// <summary>
        /// Computes standings for an individual competition stage.
        /// </summary>
        /// <param name="dbContext">Database connection wrapper.</param>
        /// <param name="worldCup">The World Cup series entity the stage belongs to.</param>
        /// <param name="stage">The specific competition event stage (e.g., Stavanger, Salt Lake City) to process.</param>
        /// <param name="assignPrizeMoney">If true, distributes financial rewards based on <see cref="PrizeMoneyTable"/> mapping.</param>
        void Calculate(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage, bool assignPrizeMoney = false);

        /// <summary>
        /// Prepares initial World Cup structures for a new competition season.
        /// </summary>
        /// <param name="dbContext">Database connection wrapper.</param>
        /// <param name="season">The competition season containing schedule configuration details.</param>
        /// <returns>A list containing World Cup entities ready for database insertion.</returns>
        List<WorldCup> InitializeWorldCup(IDbContext dbContext, Season season);
    }
}
