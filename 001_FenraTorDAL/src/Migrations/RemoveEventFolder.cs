/*
 * Removes the EventPath column from Event on upgrade and restores it as a required string of at
 * most 256 characters on downgrade.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class RemoveEventFolder : DbMigration
    {
        public override void Up()
        {
            DropColumn("dbo.Event", "EventPath");
        }
        
        public override void Down()
        {
            AddColumn("dbo.Event", "EventPath", c => c.String(nullable: false, maxLength: 256));
        }
    }
}
