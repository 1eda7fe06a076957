/*
 * Makes deleting an Event also delete the Championship rows that reference it through EventId;
 * Down recreates the key without cascade.
 */
namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class AddChampionshipCOD : DbMigration
    {
        public override void Up()
        {
            // Dropped first because a key's delete rule cannot be altered in place.
            DropForeignKey("dbo.Championship", "EventId", "dbo.Event");
            AddForeignKey("dbo.Championship", "EventId", "dbo.Event", "EventId", cascadeDelete: true);
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.Championship", "EventId", "dbo.Event");
            AddForeignKey("dbo.Championship", "EventId", "dbo.Event", "EventId");
        }
    }
}
