namespace FenraTor.DAL.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class Add_Skater_ShortCode_And_IsuEmail_model : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Add_Skater_ShortCode_And_IsuEmail_model));
        
        string IMigrationMetadata.Id
        {
            get { return "201809171338154_Add_Skater_ShortCode_And_IsuEmail_model"; }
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
            CreateTable(
                "dbo.IsuEmail",
                c => new
                    {
                        IsuEmailId = c.Int(nullable: false, identity: true),
                        Address = c.String(nullable: false, maxLength: 50),
                        FirstName = c.String(nullable: false, maxLength: 50),
                        LastName = c.String(nullable: false, maxLength: 50),
                    })
                .PrimaryKey(t => t.IsuEmailId);
            
            AddColumn("dbo.Skater", "ShortCode", c => c.String(maxLength: 3));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Skater", "ShortCode");
            DropTable("dbo.IsuEmail");
        }
    }
}
