/*
 * Removes Category from dbo.Record and indexes ClockLap.IsLap; rollback drops the index and brings
 * Category back as a nullable int.
 */
namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class RemoveTeamCategoryColumn : DbMigration
    {
        public override void Up()
        {
            DropColumn("dbo.Record", "Category");
            Sql("CREATE INDEX IX_ClockLap_IsLap ON [dbo].[ClockLap] ([IsLap]) INCLUDE ([ClockResultId], [Modified]);");
        }
        
        public override void Down()
        {
            DropIndex("ClockLap", "IX_ClockLap_IsLap");
            // Earlier Category values are not restored.
            AddColumn("dbo.Record", "Category", c => c.Int());
        }
    }
}
