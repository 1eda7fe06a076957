/*
 * Creates FinishPhoto, which holds optional binary photo data keyed by the same id as a
 * ClockResult row.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_PhotoFinish_Photo : DbMigration
    {
        public override void Up()
        {
            // FinishPhotoId is not an identity. It is both the primary key and the foreign key to
            // ClockResult, so each ClockResult has at most one photo. Without cascade delete, a
            // ClockResult that has a photo cannot be deleted until its photo is removed.
            CreateTable(
                "dbo.FinishPhoto",
                c => new
                    {
                        FinishPhotoId = c.Int(nullable: false),
                        Photo = c.Binary(),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.FinishPhotoId)
                .ForeignKey("dbo.ClockResult", t => t.FinishPhotoId)
                .Index(t => t.FinishPhotoId);
        }
        
        public override void Down()
        {
            // The foreign key is dropped first, then the index, then the table.
            DropForeignKey("dbo.FinishPhoto", "FinishPhotoId", "dbo.ClockResult");
            DropIndex("dbo.FinishPhoto", new[] { "FinishPhotoId" });
            DropTable("dbo.FinishPhoto");
        }
    }
}
