/*
 * Adds a nullable integer ApiId to Skater and Official, unique among non-null values, and renames
 * ExternalPersonId's Identitifier column to Identifier, rebuilding its index under a new name.
 */
namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class AddApiId : DbMigration
    {
        public override void Up()
        {
            // The index covers the column about to be renamed, so it is dropped first and rebuilt
            // over the new name after the rename.
            DropIndex("dbo.ExternalPersonId", "IDX_ExternalPersonId_Source_Identifier");
            RenameColumn("dbo.ExternalPersonId", "Identitifier", "Identifier");
            AddColumn("dbo.Skater", "ApiId", c => c.Int());
            AddColumn("dbo.Official", "ApiId", c => c.Int());
            CreateIndex("dbo.ExternalPersonId", new[] { "Source", "Identifier" }, name: "IDX_ExternalPersonId_Source_Identifier2");
            // Raw SQL gives a filtered unique index: many rows may leave ApiId null, but two
            // skaters with ApiId 5 are rejected.
            Sql(@"CREATE UNIQUE NONCLUSTERED INDEX [IX_UQ_SkaterApiId] ON [dbo].[Skater] ([ApiId] ASC) WHERE ([ApiId] IS NOT NULL)");
            Sql(@"CREATE UNIQUE NONCLUSTERED INDEX [IX_UQ_OfficialApiId] ON [dbo].[Official] ([ApiId] ASC) WHERE ([ApiId] IS NOT NULL)");

        }
        
        public override void Down()
        {
            // The filtered indexes must go before the ApiId columns they cover can be dropped.
            DropIndex("dbo.Skater", "IX_UQ_SkaterApiId");
            DropIndex("dbo.Official", "IX_UQ_OfficialApiId");
            DropIndex("dbo.ExternalPersonId", "IDX_ExternalPersonId_Source_Identifier2");
            RenameColumn("dbo.ExternalPersonId", "Identifier", "Identitifier");
            DropColumn("dbo.Official", "ApiId");
            DropColumn("dbo.Skater", "ApiId");
            CreateIndex("dbo.ExternalPersonId", new[] { "Source", "Identitifier" }, name: "IDX_ExternalPersonId_Source_Identifier");
        }
    }
}
