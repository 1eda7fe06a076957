/*
 * Creates the Footnote table. Each row holds a code of at most three characters and a description
 * of up to 255, and belongs to one Result.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AddResultFootNotes : DbMigration
    {
        public override void Up()
        {
            CreateTable(
                "dbo.Footnote",
                c => new
                    {
                        FootnoteId = c.Int(nullable: false, identity: true),
                        Code = c.String(nullable: false, maxLength: 3),
                        Description = c.String(nullable: false, maxLength: 255),
                        ResultId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.FootnoteId)
                .ForeignKey("dbo.Result", t => t.ResultId, cascadeDelete: true)
                .Index(t => t.ResultId);
            
        }
        
        public override void Down()
        {
            // The foreign key is dropped first, then its index, so the table can be dropped.
            DropForeignKey("dbo.Footnote", "ResultId", "dbo.Result");
            DropIndex("dbo.Footnote", new[] { "ResultId" });
            DropTable("dbo.Footnote");
        }
    }
}
