/*
 * Opens each calculation's database transaction at Serializable isolation and wraps the Entity
 * Framework DbContextTransaction so callers see only Commit and Dispose.
 */
using System.Data;
using FenraTor.DAL.Abstract;

namespace FenraTor.RaceController.Services.Results;

internal sealed class ResultCalculationTransactionFactory
    : IResultCalculationTransactionFactory
{
    /// <summary>
    /// One stateless instance serves as the shared default.
    /// </summary>
    public static readonly ResultCalculationTransactionFactory Instance = new();

    public IResultCalculationTransaction Begin(IDbContext context)
        => new Transaction(context.Database.BeginTransaction(
            IsolationLevel.Serializable));

    private sealed class Transaction(
        System.Data.Entity.DbContextTransaction transaction)
        : IResultCalculationTransaction
    {
        public void Commit() => transaction.Commit();

        public void Dispose() => transaction.Dispose();
    }
}
