namespace FenraTor.DAL.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.2.0-61023")]
    public sealed class Add_WorldCup_EventCategory : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Add_WorldCup_EventCategory));
        
        string IMigrationMetadata.Id
        {
            get { return "201811102149116_Add_WorldCup_EventCategory"; }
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
            DropForeignKey("dbo.WorldCupIndividualPoint", "StageId", "dbo.WorldCupStage");
            AddColumn("dbo.WorldCup", "EventCategory", c => c.String(nullable: false, maxLength: 8));
            AddForeignKey("dbo.WorldCupIndividualPoint", "StageId", "dbo.WorldCupStage", "WorldCupStageId", cascadeDelete: true);
            DropColumn("dbo.WorldCup", "Type");
        }
        
        public override void Down()
        {
            AddColumn("dbo.WorldCup", "Type", c => c.String(nullable: false, maxLength: 16));
            DropForeignKey("dbo.WorldCupIndividualPoint", "StageId", "dbo.WorldCupStage");
            DropColumn("dbo.WorldCup", "EventCategory");
            AddForeignKey("dbo.WorldCupIndividualPoint", "StageId", "dbo.WorldCupStage", "WorldCupStageId");
        }
    }
}
