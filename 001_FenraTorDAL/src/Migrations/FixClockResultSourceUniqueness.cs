using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;
    
namespace FenraTor.DAL.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.5.2")]
    public sealed class FixClockResultSourceUniqueness : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(FixClockResultSourceUniqueness));
        
        string IMigrationMetadata.Id
        {
            get { return "202610052325428_FixClockResultSourceUniqueness"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        public override void Up()
        {
            DropIndex("dbo.ClockResult", "IX_ClockResult_ClockId_ResultId");
            DropIndex("dbo.ClockResult", new[] { "ClockId" });
            CreateIndex("dbo.ClockResult", new[] { "ClockId", "ResultId" }, unique: true, name: "IX_ClockResult_ClockId_ResultId");
        }
        
        public override void Down()
        {
            DropIndex("dbo.ClockResult", "IX_ClockResult_ClockId_ResultId");
            CreateIndex("dbo.ClockResult", "ClockId");
            CreateIndex("dbo.ClockResult", new[] { "ClockResultId", "ResultId" }, unique: true, name: "IX_ClockResult_ClockId_ResultId");
        }
    }
}
