using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace FenraTor.DAL.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.5.2")]
    public sealed class AddEliminatedResultStatus : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddEliminatedResultStatus));

        string IMigrationMetadata.Id
        {
            get { return "202609191423396_AddEliminatedResultStatus"; }
        }

        string IMigrationMetadata.Source
        {
            get { return null; }
        }

        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        public override void Up()
        {
            ShiftLegacyStatusesUp();
        }

        public override void Down()
        {
            // Eliminations are restored as finished results.
            ConvertEliminatedToFinished();
            ShiftLegacyStatusesDown();
        }

        private void ShiftLegacyStatusesUp()
        {
            // Existing values 1-4 move up by one to make room for the new status.
            foreach (var table in StatusTables)
            {
                Sql("UPDATE [dbo].[" + table + "] SET [Status] = [Status] + 1 WHERE [Status] BETWEEN 1 AND 4");
            }
        }

        private void ConvertEliminatedToFinished()
        {
            foreach (var table in StatusTables)
            {
                Sql("UPDATE [dbo].[" + table + "] SET [Status] = 0 WHERE [Status] = 1");
            }
        }

        private void ShiftLegacyStatusesDown()
        {
            foreach (var table in StatusTables)
            {
                Sql("UPDATE [dbo].[" + table + "] SET [Status] = [Status] - 1 WHERE [Status] BETWEEN 2 AND 5");
            }
        }

        private static readonly string[] StatusTables =
        {
            "Result",
            "ClockResult",
            "Standing",
            "WorldCupIndividualStanding",
            "WorldCupTeamStanding"
        };
    }
}
