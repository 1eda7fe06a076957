/*
 * Adds a Name column to Competition and fills it for existing rows from their DistanceNumber,
 * Distance, Category and Division values. The column is added nullable first so that existing rows
 * are accepted. It is then filled by one UPDATE over every row, and only after that made
 * non-nullable.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AddCompetitionName : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Competition", "Name", c => c.String());
            // The name is built from four CASE parts joined in order. For example, DistanceNumber
            // 2, a Distance starting "TS", Category 'F' and Division 'J' give "2nd Team Sprint
            // Women Junior". A Distance starting "ID" contributes its text from the fourth
            // character onward, up to ten characters, followed by "m ".
            Sql(@"UPDATE Competition
                SET [Name] = CASE 
                    WHEN DistanceNumber = 1 THEN '1st '
                    WHEN DistanceNumber = 2 THEN '2nd '
                    ELSE ''
                END +
                CASE 
                    WHEN SUBSTRING(Distance, 1, 2) = 'ID' THEN SUBSTRING(Distance, 4, 10) + 'm ' 
                    WHEN SUBSTRING(Distance, 1, 2) = 'TS' THEN 'Team Sprint '
                    WHEN SUBSTRING(Distance, 1, 2) = 'TP' THEN 'Team Pursuit '
                    WHEN SUBSTRING(Distance, 1, 2) = 'MS' THEN 'Mass Start '
                    ELSE ''
                END + 
                CASE 
                    WHEN Category = 'M' THEN 'Men' 
                    WHEN Category = 'F' THEN 'Women' 
                    WHEN Category = 'X' THEN 'Mixed' 
                END +
                CASE
                    WHEN Division = 'A' THEN ' Division A'
                    WHEN Division = 'B' THEN ' Division B'
                    WHEN Division = 'J' THEN ' Junior'
                    WHEN Division = 'N' THEN ' Neo-Senior'
                    ELSE ''
                END");
            // This succeeds only if the UPDATE left no row with a NULL Name.
            AlterColumn("dbo.Competition", "Name", c => c.String(nullable: false));
        }
        
        public override void Down()
        {
            // Dropping the column discards every stored name.
            DropColumn("dbo.Competition", "Name");
        }
    }
}
