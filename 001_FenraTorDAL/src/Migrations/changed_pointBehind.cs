/*
 * Raises dbo.Standing.PointsBehind from two to three decimals within eight digits, so 12345.678
 * fits; Down narrows it back to two decimals.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class changed_pointBehind : DbMigration
    {
        public override void Up()
        {
            AlterColumn("dbo.Standing", "PointsBehind", c => c.Decimal(nullable: false, precision: 8, scale: 3));
        }
        
        public override void Down()
        {
            AlterColumn("dbo.Standing", "PointsBehind", c => c.Decimal(nullable: false, precision: 8, scale: 2));
        }
    }
}
