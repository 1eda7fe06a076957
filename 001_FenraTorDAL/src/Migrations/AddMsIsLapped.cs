/*
 * Adds a required IsLapped flag to dbo.Result and removes it again on rollback.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AddMsIsLapped : DbMigration
    {
        public override void Up()
        {
            // The false default fills rows that already exist.
            AddColumn("dbo.Result", "IsLapped", c => c.Boolean(nullable: false, defaultValue: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Result", "IsLapped");
        }
    }
}
