/*
 * Lets Event.Type hold 'junior-world-cup' and Competition.Division hold 'J' and 'N' as well as 'A'
 * and 'B'. Up widens Type to 24 characters, then drops each check constraint and re-adds it with
 * the longer value list. Down restores the shorter lists the same way and narrows the column last.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AddJuniorWorldCup : DbMigration
    {
        public override void Up()
        {
            AlterColumn("dbo.Event", "Type", c => c.String(nullable: false, maxLength: 24));
            Sql("ALTER TABLE [dbo].[Event] DROP CONSTRAINT [CK_Event_Type]");
            // WITH CHECK makes SQL Server validate existing rows, so adding the constraint fails
            // if any row holds a value outside the list.
            Sql("ALTER TABLE [dbo].[Event]  WITH CHECK ADD  CONSTRAINT [CK_Event_Type] CHECK  (([Type]='world-cup' OR [Type]='sprint' OR [Type]='single-distance' OR [Type]='all-round' OR [Type]='junior-world-cup'))");
            Sql("ALTER TABLE [dbo].[Competition] DROP CONSTRAINT [CK_Competition_Division]");
            Sql("ALTER TABLE [dbo].[Competition]  WITH CHECK ADD  CONSTRAINT [CK_Competition_Division] CHECK  (([Division]='B' OR [Division]='A' OR [Division]='J' OR [Division]='N'))");
        }
        
        public override void Down()
        {
            Sql("ALTER TABLE [dbo].[Event] DROP CONSTRAINT [CK_Event_Type]");
            // Re-adding with WITH CHECK fails while any Event still has Type 'junior-world-cup'.
            // Likewise, it fails while any Competition still has Division 'J' or 'N'. Such rows
            // must be changed before rolling back.
            Sql("ALTER TABLE [dbo].[Event]  WITH CHECK ADD  CONSTRAINT [CK_Event_Type] CHECK  (([Type]='world-cup' OR [Type]='sprint' OR [Type]='single-distance' OR [Type]='all-round'))");
            Sql("ALTER TABLE [dbo].[Competition] DROP CONSTRAINT [CK_Competition_Division]");
            Sql("ALTER TABLE [dbo].[Competition]  WITH CHECK ADD  CONSTRAINT [CK_Competition_Division] CHECK  (([Division]='B' OR [Division]='A'))");
            // Narrowing comes last, when the restored constraint already limits Type to values of
            // at most 15 characters.
            AlterColumn("dbo.Event", "Type", c => c.String(nullable: false, maxLength: 16));
        }
    }
}
