/*
 * Widens championship points from two to three decimal places.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class FixChampionshipPoints : DbMigration
    {
        public override void Up()
        {
            // Precision 7 with scale 3 keeps four integer digits, up to 9999.999.
            AlterColumn("dbo.Point", "Points", c => c.Decimal(nullable: false, precision: 7, scale: 3));
        }
        
        public override void Down()
        {
            // Narrowing back to scale 2 loses any third decimal place.
            AlterColumn("dbo.Point", "Points", c => c.Decimal(nullable: false, precision: 6, scale: 2));
        }
    }
}
