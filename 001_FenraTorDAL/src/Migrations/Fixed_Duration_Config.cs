/*
 * Makes dbo.Distance.Name required and caps it at 32 characters; Down returns it to an unbounded
 * nullable string.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Fixed_Duration_Config : DbMigration
    {
        public override void Up()
        {
            AlterColumn("dbo.Distance", "Name", c => c.String(nullable: false, maxLength: 32));
        }
        
        public override void Down()
        {
            AlterColumn("dbo.Distance", "Name", c => c.String());
        }
    }
}
