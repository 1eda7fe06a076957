/*
 * Works out the distance a live race must be opened with for one competition. Get and GetAsync
 * load the competition with its elimination rounds and results through one short-lived context.
 * They then pass it to GetEffectiveDistance. Any distance other than MS_ELIM is returned with its
 * own laps. For MS_ELIM, the schedule and the number of entered mass start results are checked,
 * and the configured total laps are returned with the elimination flag set. Every failed check
 * throws InvalidOperationException.
 */
using System.Data.Entity;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.Elimination;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Models;

namespace FenraTor.Infrastructure.Services;

/// <summary>
/// Resolves the distance the racing program must use when opening a live race.
/// <para><c>MS_ELIM</c> is a competition-specific contract: its effective distance is the
/// configured total number of laps. Other distances remain unchanged.</para>
/// </summary>
public class EffectiveRaceDistanceProvider : IEffectiveRaceDistanceProvider
{
    private readonly IDbContextFactory _dbContextFactory;

    public EffectiveRaceDistanceProvider(IDbContextFactory dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public EffectiveRaceDistance Get(int competitionId)
    {
        // The context is disposed when the method returns, so everything GetEffectiveDistance
        // reads must already be loaded by Query. SingleOrDefault also throws if more than one
        // competition has this id.
        using var context = _dbContextFactory.GetDbContext();
        return GetEffectiveDistance(Query(context).SingleOrDefault(x => x.CompetitionId == competitionId), competitionId);
    }

    public async Task<EffectiveRaceDistance> GetAsync(int competitionId)
    {
        using var context = _dbContextFactory.GetDbContext();
        return GetEffectiveDistance(await Query(context).SingleOrDefaultAsync(x => x.CompetitionId == competitionId), competitionId);
    }

    private static IQueryable<Competition> Query(IDbContext context)
    {
        // Rounds and results are eager-loaded because they are validated after the context is
        // gone.
        return context.Set<Competition>()
            .Include(x => x.EliminationConfiguration.Rounds)
            .Include(x => x.Results);
    }

    private static EffectiveRaceDistance GetEffectiveDistance(Competition? competition, int competitionId)
    {
        if (competition is null)
        {
            throw new InvalidOperationException($"Competition {competitionId} was not found.");
        }

        if (competition.Distance is null)
        {
            throw new InvalidOperationException($"Competition {competitionId} has no distance configured.");
        }

        // Any other distance keeps its stored laps, and the false flag marks it as not an
        // elimination race.
        if (competition.Distance.DistanceId != "MS_ELIM")
        {
            return new EffectiveRaceDistance(competition.Distance.DistanceId, competition.Distance.Laps, false);
        }

        var configuration = competition.EliminationConfiguration;
        if (configuration is null)
        {
            throw new InvalidOperationException("Elimination race configuration is missing. Configure the elimination schedule before opening timing.");
        }

        var validation = EliminationSchedule.Validate(
            configuration.StartingSkaterCount,
            configuration.TotalLaps,
            configuration.FinalistCount,
            configuration.Rounds);
        if (!validation.IsValid)
        {
            throw new InvalidOperationException("The elimination race configuration is invalid: " + string.Join(" ", validation.Errors));
        }

        // Only results of type MassStartResult count as entered skaters. ValidateStartingCount
        // compares that number with the configured StartingSkaterCount.
        var massStartCount = competition.Results.OfType<MassStartResult>().Count();
        var startingCountValidation = EliminationSchedule.ValidateStartingCount(
            configuration.StartingSkaterCount,
            massStartCount);
        if (!startingCountValidation.IsValid)
        {
            throw new InvalidOperationException(string.Join(" ", startingCountValidation.Errors));
        }

        // For MS_ELIM, the configured TotalLaps replaces whatever laps the stored distance has.
        return new EffectiveRaceDistance("MS_ELIM", configuration.TotalLaps, true);
    }
}
