/*
 * Creates ExternalPersonId, linking a person to identifiers issued by outside sources.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class ExternalPerson_ID : DbMigration
    {
        public override void Up()
        {
            CreateTable(
                "dbo.ExternalPersonId",
                c => new
                    {
                        PersonId = c.Int(nullable: false),
                        Source = c.String(nullable: false, maxLength: 32),
                        Identitifier = c.String(nullable: false, maxLength: 128),
                    })
                .PrimaryKey(t => new { t.PersonId, t.Source })
                .ForeignKey("dbo.Person", t => t.PersonId, cascadeDelete: true)
                .Index(t => t.PersonId)
                .Index(t => new { t.Source, t.Identitifier }, name: "IDX_ExternalPersonId_Source_Identifier");
            
        }
        
        public override void Down()
        {
            // The foreign key goes first, then both indexes, then the table.
            DropForeignKey("dbo.ExternalPersonId", "PersonId", "dbo.Person");
            DropIndex("dbo.ExternalPersonId", "IDX_ExternalPersonId_Source_Identifier");
            DropIndex("dbo.ExternalPersonId", new[] { "PersonId" });
            DropTable("dbo.ExternalPersonId");
        }
    }
}
