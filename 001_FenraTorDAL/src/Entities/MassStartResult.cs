using FenraTor.DAL.Abstract;
using FenraTor.DAL.Extensions;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Linq;

namespace FenraTor.DAL.Entities;

/// <summary>
/// Result data for an individual competitor after a mass-start competition event
/// </summary>
/// <remarks>
/// Like all speed skating competition event results, it consists of general information (skater name, bib) and lap times, passages and distances.
/// Unlike time trial and pursuits, where each skater got a separate lane, mass-start has no lanes.
/// </remarks>
public class MassStartResult : Result
{
    /// <summary>
    /// The bib 
    /// </summary>
    public int CapNumber { get; set; }

    /// <summary>
    /// Sprint points, used as a tie break after the number of laps
    /// </summary>
    public int? SprintPoints { get; set; }

    /// <summary>
    /// When the skater is lapped by the leader pack (1 or more laps behind)
    /// </summary>
    public bool IsLapped { get; set; }

    // Navigation properties

    /// <summary>
    /// The mass-start rules of how the skater had transitioned from prelims to finals
    /// </summary>
    public virtual EliminationResultSourceSelection? EliminationSourceSelection { get; set; }

    /// <summary>
    /// Ranks the results by status, laps, sprint points and time, in that order of tie breaks.
    /// </summary>
    /// <param name="results">A mass start competition results</param>    
    public static void RankMassStartResults(IList<MassStartResult> results, int scale = 2)
    {
        int rank = 0;
        decimal? standOnWinningTime = null;
        MassStartResult? previous = null;
        decimal previousLap = 0;

        // Results without a status are skipped entirely and keep whatever rank they had. The lap
        // count is the highest lap number, or 0 when there are no laps.
        var ranking = results
            .Where(x => x.Status.HasValue)
            .OrderBy(x => x.Status)
            .ThenByDescending(x => x.Laps.Any() ? x.Laps.Max(y => y.Number) : 0)
            .ThenByDescending(x => x.SprintPoints)
            .ThenBy(x => x.Time)
            .ToList();

        // A result gets a new rank equal to its position only when it differs from the previous
        // one. Otherwise it shares the rank, so ranks 1,1,3 are possible.
        for (int i = 0; i < ranking.Count(); i++)
        {
            var u = ranking[i];
            var uLap = u.Laps.Any() ? u.Laps.Max(x => x.Number) : 0;

            if (previous == null)
            {
                rank = i + 1;
            }
            else
                if (previous.Status != u.Status)
            {
                // A different status always ranks later
                rank = i + 1;
            }
            else
                if (previous.Status == u.Status && u.Status != ResultStatus.Disqualified)
            {
                if (uLap < previousLap)
                {
                    // Fewer laps ranks later
                    rank = i + 1;
                }
                else

                    if (uLap == previousLap && System.Nullable.Compare(u.SprintPoints, previous.SprintPoints) < 0)
                {
                    // Less sprint points ranks later
                    rank = i + 1;
                }
                else

                    if (uLap == previousLap && u.SprintPoints == previous.SprintPoints && u.Time > previous.Time)
                {
                    // Slower time ranks later
                    rank = i + 1;
                }
            }

            // The lap count is stored before the next iteration, because the ordering keys are
            // recomputed rather than cached.
            previousLap = uLap;

            // Tied winners keep updating the reference time; any result that shares rank 1 resets
            // it.
            if (rank == 1)
            {
                standOnWinningTime = u.Time;
            }

            if (u.Time != null && standOnWinningTime != null)
            {
                // Both times are truncated to the given scale before subtracting. For example, at
                // scale 2, 61.239 - 60.501 gives 61.23 - 60.50 = 0.73.
                decimal diff = u.Time.Value.TruncateDecimal(scale) - standOnWinningTime.Value.TruncateDecimal(scale);
                // A difference of zero or less is stored as null, not as 0.
                if (diff > 0) u.TimeBehind = diff;
                else u.TimeBehind = null;
            }
            else
            {
                u.TimeBehind = null;
            }

            u.Rank = rank;
            previous = u;
        }
    }

    internal class Configuration : EntityTypeConfiguration<MassStartResult>
    {
        public Configuration()
        {
            Map(m =>
            {
                // The discriminator value marks mass-start rows in the shared result table.
                m.Requires("Discriminator").HasValue("mass-start");
            }
            );
        }
    }
}
