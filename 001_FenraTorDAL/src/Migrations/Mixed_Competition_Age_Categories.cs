/*
 * Allows Competition category 'X' besides 'F' and 'M', adds an AgeCategory table that skaters may
 * optionally reference, and drops the unique start number and armband index on Result; Down undoes
 * each step.
 */
using System.Data.Entity.Migrations;

namespace FenraTor.DAL.Migrations
{
    public partial class Mixed_Competition_Age_Categories : DbMigration
    {
        public override void Up()
        {
            // The check constraint is dropped and re-added because it cannot be changed in place.
            Sql("ALTER TABLE [dbo].[Competition] DROP CONSTRAINT [CK_Competition_Category] ");
            Sql("ALTER TABLE [dbo].[Competition] WITH CHECK ADD CONSTRAINT [CK_Competition_Category] CHECK  (([Category]='F' OR [Category]='M' OR [Category]='X'))");

            CreateTable(
                "dbo.AgeCategory",
                c => new
                    {
                        Code = c.String(nullable: false, maxLength: 4),
                        Name = c.String(),
                        MinAge = c.Int(),
                        MaxAge = c.Int(),
                    })
                .PrimaryKey(t => t.Code);
            
            // Nullable, so existing skaters need no age category.
            AddColumn("dbo.Skater", "AgeCategoryCode", c => c.String(maxLength: 4));
            CreateIndex("dbo.Skater", "AgeCategoryCode");
            AddForeignKey("dbo.Skater", "AgeCategoryCode", "dbo.AgeCategory", "Code");
            
            Sql("DROP INDEX [UIX_Result(CompetitionId_StartNumber_Armband)] ON [dbo].[Result]");
        }
        
        public override void Down()
        {
            Sql("ALTER TABLE [dbo].[Competition] DROP CONSTRAINT [CK_Competition_Category] ");
            // WITH CHECK validates existing rows, so this fails while any competition still has
            // category 'X'.
            Sql("ALTER TABLE [dbo].[Competition] WITH CHECK ADD CONSTRAINT [CK_Competition_Category] CHECK  (([Category]='F' OR [Category]='M'))");

            // Key and index go first, and the column before the table, so nothing still references
            // AgeCategory when it is dropped.
            DropForeignKey("dbo.Skater", "AgeCategoryCode", "dbo.AgeCategory");
            DropIndex("dbo.Skater", new[] {"AgeCategoryCode"});
            DropColumn("dbo.Skater", "AgeCategoryCode");
            DropTable("dbo.AgeCategory");

            // Recreation fails if two rows share competition, start number and a non-null armband.
            Sql(@"CREATE UNIQUE NONCLUSTERED INDEX [UIX_Result(CompetitionId_StartNumber_Armband)] ON [dbo].[Result] ([CompetitionId] ASC, [StartNumber] ASC, [Armband] ASC)
                WHERE ([Armband] IS NOT NULL)");
        }
    }
}
