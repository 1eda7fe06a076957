/*
 * Runs SQL scripts embedded in the assembly: it creates constraints and stored procedures on
 * upgrade, and runs the matching drop scripts on downgrade.
 */
namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class RunScripts : DbMigration
    {
        public override void Up()
        {
            // Names are full manifest resource names, so a script that is not embedded fails the
            // migration.
            SqlResource("FenraTor.DAL.Migrations.Sql.CreateConstrains.sql");
            SqlResource("FenraTor.DAL.Migrations.Sql.CreateStoredProcedures.sql");
        }

        public override void Down()
        {
            SqlResource("FenraTor.DAL.Migrations.Sql.DropConstrains.sql");
            SqlResource("FenraTor.DAL.Migrations.Sql.DropStoredProcedures.sql");
        }
    }
}
