/*
 * Reports migrations that a SQL Server database has applied but this assembly does not contain.
 * KnownMigrations is filled once, by reflection, when the class is first used.
 * GetUnknownMigrations reads the applied IDs for this context's key from the migration history
 * table and passes them to FindUnknownMigrations, which callers can also use directly with their
 * own list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using FenraTor.DAL.Migrations;

namespace FenraTor.DAL
{
    public static class DatabaseCompatibility
    {
        /// <summary>
        /// Each concrete type that is both a DbMigration and an IMigrationMetadata is created
        /// through its parameterless constructor only to read its Id; ordinal comparison keeps IDs
        /// that differ only in case distinct.
        /// </summary>
        private static readonly HashSet<string> KnownMigrations = new HashSet<string>(
            typeof(DatabaseCompatibility)
                .Assembly
                .GetTypes()
                .Where(type =>
                    !type.IsAbstract &&
                    typeof(DbMigration).IsAssignableFrom(type) &&
                    typeof(IMigrationMetadata).IsAssignableFrom(type))
                .Select(type => ((IMigrationMetadata)Activator.CreateInstance(type)).Id),
            StringComparer.Ordinal);

        public static IReadOnlyList<string> GetUnknownMigrations(string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                // When the history table does not exist no SELECT runs, the reader has no rows,
                // and the result is an empty list.
                command.CommandText = @"
IF OBJECT_ID(N'[dbo].[__MigrationHistory]', N'U') IS NOT NULL
    SELECT [MigrationId]
    FROM [dbo].[__MigrationHistory]
    WHERE [ContextKey] = @contextKey;";

                command.Parameters.Add("@contextKey", SqlDbType.NVarChar, 300).Value = new Migrations.Configuration().ContextKey;
                connection.Open();

                using (var reader = command.ExecuteReader())
                {
                    var appliedMigrations = new List<string>();
                    while (reader.Read())
                    {
                        appliedMigrations.Add(reader.GetString(0));
                    }

                    return FindUnknownMigrations(appliedMigrations);
                }
            }
        }

        /// <summary>
        /// Example: applied IDs B, A, B, X with only A known give [B, X]; duplicates collapse and
        /// the order is ordinal, not application order.
        /// </summary>
        public static IReadOnlyList<string> FindUnknownMigrations(IEnumerable<string> appliedMigrationIds)
        {
            if (appliedMigrationIds == null)
            {
                throw new ArgumentNullException(nameof(appliedMigrationIds));
            }

            return appliedMigrationIds
                .Where(id => !KnownMigrations.Contains(id))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
        }
    }
}
