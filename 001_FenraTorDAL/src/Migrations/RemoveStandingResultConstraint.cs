/*
 * Swaps the unique index on Point.ResultId for a plain one so a result can have several Point
 * rows; Down restores uniqueness and fails if duplicates exist.
 */
using System.Data.Entity.Migrations;

namespace FenraTor.DAL.Migrations
{
    public partial class RemoveStandingResultConstraint : DbMigration
    {
        public override void Up()
        {
            DropIndex("dbo.Point", "IX_Standing_Result");
            CreateIndex("dbo.Point", "ResultId", unique: false);
        }
        
        public override void Down()
        {
            DropIndex("dbo.Point", new[] {"ResultId"});
            CreateIndex("dbo.Point", "ResultId", unique: true, name: "IX_Standing_Result");
        }
    }
}
