/*
 * Adds an optional Region text column of up to 16 characters to Skater; Down drops the column
 * along with its values.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Regions : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Skater", "Region", c => c.String(maxLength: 16));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Skater", "Region");
        }
    }
}
