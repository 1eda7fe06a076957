/*
 * Creates the DocumentVersion table. Each row records a numbered version, an optional document
 * type and timestamps for one Competition. Down undoes this by removing the foreign key and index
 * before dropping the table.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_Document_Version_Store : DbMigration
    {
        /// <summary>
        /// Nothing here makes Version unique per competition, so the same CompetitionId and Version
        /// pair may occur more than once. The index on CompetitionId serves lookups of one
        /// competition's versions.
        /// </summary>
        public override void Up()
        {
            // Deleting a Competition deletes its document versions.
            CreateTable(
                "dbo.DocumentVersion",
                c => new
                    {
                        DocumentVersionId = c.Int(nullable: false, identity: true),
                        CompetitionId = c.Int(nullable: false),
                        Version = c.Int(nullable: false),
                        DocumentType = c.String(),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.DocumentVersionId)
                .ForeignKey("dbo.Competition", t => t.CompetitionId, cascadeDelete: true)
                .Index(t => t.CompetitionId);
        }
        
        public override void Down()
        {
            // Removed in reverse of the order in which Up built them.
            DropForeignKey("dbo.DocumentVersion", "CompetitionId", "dbo.Competition");
            DropIndex("dbo.DocumentVersion", new[] { "CompetitionId" });
            DropTable("dbo.DocumentVersion");
        }
    }
}
