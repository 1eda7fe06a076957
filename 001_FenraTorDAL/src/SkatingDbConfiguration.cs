/*
 * Code-based EF configuration, tied to SkatingDbContext by its attribute, that migrates the
 * database to the latest migration through the context's own connection and registers the SQL
 * Server provider.
 */
using System.Data.Entity;
using System.Data.Entity.SqlServer;

namespace FenraTor.DAL
{
    public class SkatingDbConfiguration : DbConfiguration
    {
        public SkatingDbConfiguration()
        {
            SetDatabaseInitializer(new MigrateDatabaseToLatestVersion<SkatingDbContext, Migrations.Configuration>(true));
            SetProviderServices(SqlProviderServices.ProviderInvariantName, SqlProviderServices.Instance);
        }
    }
}
