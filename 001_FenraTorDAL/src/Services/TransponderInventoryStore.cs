/*
 * Reads the transponder table and replaces its whole contents with a validated list, with
 * chip-code uniqueness checked inside SQL Server rather than in memory. Both the duplicate check
 * and the replacement first validate the list. They then copy it into a session-scoped temporary
 * table tagged with each row's list position and compare codes there, so the column's own
 * collation decides equality. The temporary table lives only as long as the database session, so
 * each method keeps one connection open from staging to the last read.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FenraTor.DAL.Services;

/// <summary>Transponder inventory storage using the database's default comparison rules.</summary>
public sealed class TransponderInventoryStore : ITransponderInventoryStore
{
    private readonly IDbContextFactory _factory;
    public TransponderInventoryStore(IDbContextFactory factory) =>
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));

    /// <inheritdoc />
    public async Task<IReadOnlyList<Transponder>> ReadAsync()
    {
        using var MainContext = _factory.GetDbContext();
        return await MainContext.Set<Transponder>().AsNoTracking().OrderBy(x => x.TransponderId).ToListAsync();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<int>> FindDuplicateCodeIndexesAsync(IReadOnlyList<Transponder> transponders)
    {
        Validate(transponders);
        using var MainContext = _factory.GetDbContext();
        // EF6 otherwise opens and closes the connection around each command, which would end the
        // session and drop the temporary table before the duplicate query runs.
        await MainContext.Database.Connection.OpenAsync();
        await StageAsync(MainContext, transponders);
        return await DuplicateIndexesAsync(MainContext);
    }

    /// <inheritdoc />
    public async Task ReplaceAsync(IReadOnlyList<Transponder> transponders)
    {
        Validate(transponders);
        using var transactionContext = _factory.GetDbContext();
        // Beginning the transaction opens the connection and holds it for every later command;
        // disposing it without Commit rolls back the staged work and the delete.
        using var transaction = transactionContext.Database.BeginTransaction(IsolationLevel.Serializable);

        // Duplicate codes are rejected before the destructive DELETE.
        await StageAsync(transactionContext, transponders);
        if ((await DuplicateIndexesAsync(transactionContext)).Count != 0)
            throw new ArgumentException("Chip codes must be unique under the database comparison rules.");
        await transactionContext.Database.ExecuteSqlCommandAsync(
            TransactionalBehavior.DoNotEnsureTransaction,
            "DELETE FROM [dbo].[Transponder] WITH (TABLOCKX);");
        await transactionContext.Database.ExecuteSqlCommandAsync(
            TransactionalBehavior.DoNotEnsureTransaction,
            "INSERT INTO [dbo].[Transponder] ([TransponderId], [Code]) SELECT [TransponderId], [Code] FROM #FenraTorTransponderImport;");
        transaction.Commit();
    }
    private static void Validate(IReadOnlyList<Transponder> transponders)
    {
        if (transponders == null || transponders.Count == 0)
            throw new ArgumentException("A non-empty inventory is required.", nameof(transponders));
        // Each ID must be three digits followed by L or R, such as "007L" (\z also rejects a
        // trailing newline), and each code must be non-blank and at most 10 characters, matching
        // the nchar(4) and nvarchar(10) parameters used for staging.
        if (transponders.Any(x => x == null || x.TransponderId == null ||
                                  !Regex.IsMatch(x.TransponderId, @"\A[0-9]{3}[LR]\z") ||
                                  string.IsNullOrWhiteSpace(x.Code) || x.Code.Length > 10))
            throw new ArgumentException("Invalid transponder inventory.", nameof(transponders));
        if (transponders.Select(x => x.TransponderId).Distinct(StringComparer.Ordinal).Count() != transponders.Count)
            throw new ArgumentException("Transponder IDs must be unique.", nameof(transponders));
    }

    private static async Task StageAsync(IDbContext MainContext, IReadOnlyList<Transponder> transponders)
    {
        // SELECT TOP (0) ... INTO creates an empty table whose TransponderId and Code columns copy
        // the types and collation of dbo.Transponder, plus an int ImportIndex.
        await MainContext.Database.ExecuteSqlCommandAsync(
            TransactionalBehavior.DoNotEnsureTransaction,
            "SELECT TOP (0) CAST(0 AS int) AS [ImportIndex], [TransponderId], [Code] " +
            "INTO #FenraTorTransponderImport FROM [dbo].[Transponder];");

        // 3 SQL parameters per row keeps the bulk-staging batch below the provider's parameter limit.
        const int rowsPerInsert = 300;
        // Example: 650 rows run as three inserts covering 0–299, 300–599 and 600–649, each with at
        // most 900 parameters.
        for (int start = 0; start < transponders.Count; start += rowsPerInsert)
        {
            var insert = new StringBuilder(
                "INSERT INTO #FenraTorTransponderImport ([ImportIndex], [TransponderId], [Code]) VALUES ");
            var parameters = new List<object>();
            for (int i = start; i < Math.Min(start + rowsPerInsert, transponders.Count); i++)
            {
                if (i != start)
                    insert.Append(',');
                // Names use the list-wide index i, so they stay unique across batches and
                // ImportIndex records the caller's list position.
                insert.Append($"(@i{i}, @id{i}, @code{i})");
                parameters.Add(new SqlParameter($"@i{i}", SqlDbType.Int) { Value = i });
                parameters.Add(new SqlParameter($"@id{i}", SqlDbType.NChar, 4)
                {
                    Value = transponders[i].TransponderId
                });
                parameters.Add(new SqlParameter($"@code{i}", SqlDbType.NVarChar, 10) { Value = transponders[i].Code });
            }
            await MainContext.Database.ExecuteSqlCommandAsync(
                TransactionalBehavior.DoNotEnsureTransaction,
                insert.ToString(),
                parameters.ToArray());
        }
    }

    /// <summary>
    /// Returns the position of every row whose code equals another row's code, so both members of a
    /// pair appear, in ascending order; codes "A1", "a1", "B2" under a case-insensitive collation
    /// give [0, 1].
    /// </summary>
    private static async Task<IReadOnlyList<int>> DuplicateIndexesAsync(IDbContext MainContext) =>
        await MainContext.Database.SqlQuery<int>(
            "SELECT a.[ImportIndex] FROM #FenraTorTransponderImport a " +
            "WHERE EXISTS (SELECT 1 FROM #FenraTorTransponderImport b " +
            "WHERE a.[ImportIndex] <> b.[ImportIndex] AND a.[Code] = b.[Code]) ORDER BY a.[ImportIndex];")
            .ToListAsync();
}
