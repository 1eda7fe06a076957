/*
 * Makes deleting a Competition cascade to the TransponderAssignment rows referencing it through
 * CompetitionId; Down restores the non-cascading key.
 */
namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class AddTransponderAssignmentCascadeAction : DbMigration
    {
        public override void Up()
        {
            // Must precede the add, which reuses the same default constraint name.
            DropForeignKey("dbo.TransponderAssignment", "CompetitionId", "dbo.Competition");
            AddForeignKey("dbo.TransponderAssignment", "CompetitionId", "dbo.Competition", "CompetitionId", cascadeDelete: true);
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.TransponderAssignment", "CompetitionId", "dbo.Competition");
            AddForeignKey("dbo.TransponderAssignment", "CompetitionId", "dbo.Competition", "CompetitionId");
        }
    }
}
