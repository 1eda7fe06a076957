/*
 * Adds a cap number and sprint points to results, and sprint points to individual laps.
 */
namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class Add_MassStartResult : DbMigration
    {
        public override void Up()
        {
            // Nullable, so older results have no cap number and no sprint points.
            AddColumn("dbo.Result", "CapNumber", c => c.Int());
            AddColumn("dbo.Result", "SprintPoints", c => c.Int());
            // Also nullable, so existing laps carry no sprint points.
            AddColumn("dbo.Lap", "SprintPoints", c => c.Int());
        }
        
        public override void Down()
        {
            // Columns are dropped in reverse order of their creation in Up.
            DropColumn("dbo.Lap", "SprintPoints");
            DropColumn("dbo.Result", "SprintPoints");
            DropColumn("dbo.Result", "CapNumber");
        }
    }
}
