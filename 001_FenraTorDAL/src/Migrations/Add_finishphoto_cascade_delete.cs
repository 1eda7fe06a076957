/*
 * Replaces the FinishPhoto-to-ClockResult foreign key so that deleting a clock result also deletes
 * its finish photo.
 */
namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class Add_finishphoto_cascade_delete : DbMigration
    {
        public override void Up()
        {
            DropForeignKey("dbo.FinishPhoto", "FinishPhotoId", "dbo.ClockResult");
            AddForeignKey("dbo.FinishPhoto", "FinishPhotoId", "dbo.ClockResult", "ClockResultId", cascadeDelete: true);
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.FinishPhoto", "FinishPhotoId", "dbo.ClockResult");
            // Without cascade, deleting a clock result that still has a photo is refused again.
            AddForeignKey("dbo.FinishPhoto", "FinishPhotoId", "dbo.ClockResult", "ClockResultId");
        }
    }
}
