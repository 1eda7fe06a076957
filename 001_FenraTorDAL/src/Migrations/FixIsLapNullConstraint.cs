/*
 * Switches dbo.Result.IsLapped between nullable and required, and keeps a false default in both
 * directions.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class FixIsLapNullConstraint : DbMigration
    {
        public override void Up()
        {
            AlterColumn("dbo.Result", "IsLapped", c => c.Boolean(nullable: true, defaultValue: false));
        }
        
        public override void Down()
        {
            // Restores the required form that AddMsIsLapped created.
            AlterColumn("dbo.Result", "IsLapped", c => c.Boolean(nullable: false, defaultValue: false));
        }
    }
}
