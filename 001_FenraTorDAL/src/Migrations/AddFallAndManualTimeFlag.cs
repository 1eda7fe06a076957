/*
 * Adds two required boolean flags, IsManualTime and Fall, to Result on upgrade, defaulting to
 * false so existing rows get a value, and drops both on downgrade.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AddFallAndManualTimeFlag : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Result", "IsManualTime", c => c.Boolean(nullable: false, defaultValue: false));
            AddColumn("dbo.Result", "Fall", c => c.Boolean(nullable: false, defaultValue: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Result", "Fall");
            DropColumn("dbo.Result", "IsManualTime");
        }
    }
}
