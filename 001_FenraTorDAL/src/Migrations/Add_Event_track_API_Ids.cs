namespace FenraTor.DAL.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.2.0-61023")]
    public sealed class Add_Event_track_API_Ids : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Add_Event_track_API_Ids));
        
        string IMigrationMetadata.Id
        {
            get { return "201811090840551_Add_Event_track_API_Ids"; }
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
            AddColumn("dbo.Event", "IsuId", c => c.String(maxLength: 16));
            AddColumn("dbo.Track", "ApiId", c => c.Int());
        }
        
        public override void Down()
        {
            DropColumn("dbo.Track", "ApiId");
            DropColumn("dbo.Event", "IsuId");
        }
    }
}
