/*
 * Loads a competition together with its mass-start results, their laps and the competitors'
 * skaters inside one repeatable-read transaction. It then passes them to RaceSnapshotBuilder and
 * commits only after the snapshot is built.
 */
namespace FenraTor.Infrastructure.Services.RaceSnapshots;

using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Port.Concrete.Protocols.Scg;

public sealed class RaceSnapshotReader : IRaceSnapshotReader
{
    private readonly IDbContextFactory _factory;

    public RaceSnapshotReader(IDbContextFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    public async Task<RaceSnapshotMessage> ReadAsync(
        int competitionId,
        CancellationToken cancellationToken = default)
    {
        using var context = _factory.GetDbContext();
        // When context.Database is null, no transaction is opened and the commit below is skipped.
        using var transaction = context.Database?.BeginTransaction(
            IsolationLevel.RepeatableRead);

        var competition = await context.Set<Competition>()
            .Include(x => x.EliminationConfiguration.Rounds)
            .SingleOrDefaultAsync(x => x.CompetitionId == competitionId,
                cancellationToken);

        if (competition is null)
        {
            throw new InvalidOperationException(
                $"Competition {competitionId} was not found.");
        }

        // A race snapshot has exactly one source: the Competition's own
        // MassStartResults.
        var results = await context.Set<MassStartResult>()
            .Include(x => x.Laps)
            .Where(x => x.CompetitionId == competitionId)
            .ToListAsync(cancellationToken);

        // Competitors are loaded in a separate query keyed by id and attached to each result by
        // hand.
        var ids = results.Select(x => x.CompetitorId).ToArray();

        var skaters = await context.Set<IndividualCompetitor>()
            .Include(x => x.Skater)
            .Where(x => ids.Contains(x.CompetitorId))
            .ToDictionaryAsync(x => x.CompetitorId, cancellationToken);

        foreach (var result in results)
        {
            // A result without a match keeps its existing Competitor, and Build throws if that is
            // not an individual with a skater.
            if (skaters.TryGetValue(result.CompetitorId, out var individual))
            {
                // Keep the payload independent of the DbContext lifetime.
                result.Competitor = individual;
            }
        }

        var message = RaceSnapshotBuilder.Build(competition, results);

        // A cancellation after building throws here before the commit, so the transaction is
        // disposed without committing.
        cancellationToken.ThrowIfCancellationRequested();
        transaction?.Commit();

        return message;
    }
}
