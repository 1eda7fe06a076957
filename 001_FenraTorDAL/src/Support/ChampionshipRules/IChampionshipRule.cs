using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.ChampionshipRules
{
    /// <summary>
    /// Championship Scoring Rules to be implemented with championship ranking logic.
    /// </summary>
    public interface IChampionshipRule
    {
        /// <summary>
        /// Computes championship from the given event and/or classification
        /// </summary>
        void Calculate(IDbContext dbContext, Championship championship);
    }
}
