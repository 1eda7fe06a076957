namespace FenraTor.DAL.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class Standing_Point_Constraints : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Standing_Point_Constraints));
        
        string IMigrationMetadata.Id
        {
            get { return "201703290534355_Standing_Point_Constraints"; }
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
            DropIndex("dbo.Point", new[] { "StandingId" });
            DropIndex("dbo.Point", new[] { "StageId" });
            DropIndex("dbo.Point", new[] { "ResultId" });
            CreateIndex("dbo.Point", new[] { "StandingId", "StageId" }, unique: true, name: "IX_Standing_Stage");
            CreateIndex("dbo.Point", "ResultId", unique: true, name: "IX_Standing_Result");
        }
        
        public override void Down()
        {
            DropIndex("dbo.Point", "IX_Standing_Result");
            DropIndex("dbo.Point", "IX_Standing_Stage");
            CreateIndex("dbo.Point", "ResultId");
            CreateIndex("dbo.Point", "StageId");
            CreateIndex("dbo.Point", "StandingId");
        }
    }
}
