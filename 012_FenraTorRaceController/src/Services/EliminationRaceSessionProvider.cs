/*
 * Builds an EliminationRaceSession for one competition by reading the competition with its
 * elimination configuration and rounds, the result ids of its starters, and the id and priority of
 * every clock, all inside one serializable transaction. Each read is checked before the next step
 * runs. A missing competition, distance or configuration, a different distance id, an invalid
 * schedule or a failing starter count throws InvalidOperationException before anything is
 * committed. The configuration and the clocks are copied into new objects, so the captured session
 * holds nothing tied to the disposed context. Opening the transaction goes through a delegate,
 * which the internal constructor lets callers replace.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Support.Elimination;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services
{
    /// <summary>
    /// Creates immutable elimination race snapshots from persisted data.
    /// The transaction isolation level provides a consistent read of configuration,
    /// starting lineup and hardware identifiers before timing begins.
    /// </summary>
    public sealed class EliminationRaceSessionProvider
        : IEliminationRaceSessionProvider
    {
        private readonly IDbContextFactory _dbContextFactory;
        /// <summary>
        /// Opens a transaction on the given context at the given isolation level; the public
        /// constructor supplies BeginTransaction.
        /// </summary>
        private readonly Func<IDbContext, IsolationLevel, IEliminationSessionTransaction> _beginTransaction;

        public EliminationRaceSessionProvider(IDbContextFactory dbContextFactory)
            : this(dbContextFactory, BeginTransaction)
        {
        }

        internal EliminationRaceSessionProvider(
            IDbContextFactory dbContextFactory,
            Func<IDbContext, IsolationLevel, IEliminationSessionTransaction> beginTransaction)
        {
            _dbContextFactory = dbContextFactory
                ?? throw new ArgumentNullException(nameof(dbContextFactory));

            _beginTransaction = beginTransaction
                ?? throw new ArgumentNullException(nameof(beginTransaction));
        }

        public EliminationRaceSession Get(int competitionId)
        {
            // The using blocks unwind in reverse, so the transaction is disposed before its
            // context; leaving through any exception disposes it without Commit.
            using (IDbContext context = _dbContextFactory.GetDbContext())
            using (IEliminationSessionTransaction transaction = _beginTransaction(
                context,
                IsolationLevel.Serializable))
            {
                // Include loads the configuration and its rounds in the same query;
                // SingleOrDefault throws if more than one competition has this id.
                Competition competition = context.Set<Competition>()
                    .AsNoTracking()
                    .Include(x => x.EliminationConfiguration.Rounds)
                    .SingleOrDefault(x => x.CompetitionId == competitionId);

                if (competition == null)
                    throw new InvalidOperationException(
                        $"Competition {competitionId} was not found.");

                if (competition.Distance == null)
                    throw new InvalidOperationException(
                        $"Competition {competitionId} has no distance configured.");

                // Only competitions whose distance id equals this exact literal are accepted,
                // compared case-sensitively.
                if (competition.Distance.DistanceId != "MS_ELIM")
                    throw new InvalidOperationException(
                        $"Competition {competitionId} is not an elimination race.");

                // Copying throws when the configuration is missing and orders the rounds by
                // Sequence before validation sees them.
                CompetitionEliminationConfiguration configuration =
                    CopyConfiguration(competition.EliminationConfiguration);

                EliminationScheduleValidationResult validation = EliminationSchedule.Validate(
                    configuration.StartingSkaterCount,
                    configuration.TotalLaps,
                    configuration.FinalistCount,
                    configuration.Rounds.Cast<IEliminationRoundDefinition>());

                if (!validation.IsValid)
                    throw new InvalidOperationException(
                        "The elimination race configuration is invalid: " +
                        string.Join(" ", validation.Errors));

                // Ids are sorted ascending so the starting list does not depend on row order; only
                // its count is validated against the configured starting skater count.
                var startingPass = context.Set<MassStartResult>()
                    .AsNoTracking()
                    .Where(x => x.CompetitionId == competitionId)
                    .Select(x => x.ResultId)
                    .OrderBy(x => x)
                    .ToList();

                EliminationScheduleValidationResult startingValidation =
                    EliminationSchedule.ValidateStartingCount(
                        configuration.StartingSkaterCount,
                        startingPass.Count);

                if (!startingValidation.IsValid)
                    throw new InvalidOperationException(
                        string.Join(" ", startingValidation.Errors));

                // Only the two columns are queried. The first ToList ends the database query, so
                // the Clock objects are built in memory, because LINQ to Entities cannot construct
                // entity types inside a projection.
                var clocks = context.Set<Clock>()
                    .AsNoTracking()
                    .Select(x => new { x.ClockId, x.Priority })
                    .OrderBy(x => x.ClockId)
                    .ToList()
                    .Select(x => new Clock
                    {
                        ClockId = x.ClockId,
                        Priority = x.Priority
                    })
                    .ToList();

                var session = EliminationRaceSession.Capture(
                    competitionId,
                    configuration,
                    startingPass,
                    clocks);

                // Commit runs only after Capture has succeeded; any earlier throw leaves the
                // transaction uncommitted.
                transaction.Commit();

                return session;
            }
        }

        private static CompetitionEliminationConfiguration CopyConfiguration(
            CompetitionEliminationConfiguration source)
        {
            if (source == null)
                throw new InvalidOperationException(
                    "Elimination Mass Start configuration is missing. " +
                    "Configure the elimination schedule before opening timing.");

            var result = new CompetitionEliminationConfiguration
            {
                CompetitionId = source.CompetitionId,
                StartingSkaterCount = source.StartingSkaterCount,
                TotalLaps = source.TotalLaps,
                FinalistCount = source.FinalistCount
            };

            // Rounds are added in Sequence order, whatever order the database returned them in.
            foreach (CompetitionEliminationRound round in source.Rounds.OrderBy(x => x.Sequence))
            {
                result.Rounds.Add(new CompetitionEliminationRound
                {
                    CompetitionId = round.CompetitionId,
                    Sequence = round.Sequence,
                    EliminationLap = round.EliminationLap,
                    PlannedEliminationCount = round.PlannedEliminationCount
                });
            }

            return result;
        }

        private static IEliminationSessionTransaction BeginTransaction(
            IDbContext context,
            IsolationLevel isolationLevel)
        {
            // Starts the transaction on the context's own database connection and wraps it so
            // callers see only Commit and Dispose.
            return new EfEliminationSessionTransaction(
                context.Database.BeginTransaction(isolationLevel));
        }

        private sealed class EfEliminationSessionTransaction
            : IEliminationSessionTransaction
        {
            private readonly DbContextTransaction _transaction;

            public EfEliminationSessionTransaction(DbContextTransaction transaction)
            {
                _transaction = transaction;
            }

            public void Commit()
            {
                _transaction.Commit();
            }

            public void Dispose()
            {
                // In Entity Framework, disposing a DbContextTransaction that was never committed
                // rolls it back.
                _transaction.Dispose();
            }
        }
    }
}
