namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class Add_MassStartResult : DbMigration
    {
        public override void Up()
        {
            // Non-nullable columns on existing rows are filled with 0, so older results read as
            // cap 0 with no sprint points.
            AddColumn("dbo.Result", "CapNumber", c => c.Int(nullable: false));
            AddColumn("dbo.Result", "SprintPoints", c => c.Int(nullable: false));
            AddColumn("dbo.Lap", "SprintPoints", c => c.Int(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Lap", "SprintPoints");
            DropColumn("dbo.Result", "SprintPoints");
            DropColumn("dbo.Result", "CapNumber");
        }
    }
}
