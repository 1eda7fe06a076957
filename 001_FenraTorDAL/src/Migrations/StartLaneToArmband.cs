/*
 * Replaces Result's text StartLane with a nullable integer Armband. Up maps 'I' to 0 and 'O' to 1,
 * and any other lane value leaves Armband null. It then drops the old columns together with their
 * constraints and unique indexes.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class StartLaneToArmband : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Result", "Armband", c => c.Int());
            // These updates must run before StartLane is dropped further down.
            Sql(@"UPDATE Result SET Armband = 0 WHERE StartLane = 'I'");
            Sql(@"UPDATE Result SET Armband = 1 WHERE StartLane = 'O'");
            Sql(@"ALTER TABLE [dbo].[Result] DROP CONSTRAINT [CK_Result_StartLocation]");
            Sql(@"ALTER TABLE [dbo].[Result] DROP CONSTRAINT [CK_Result_StartLane]");
            DropIndex("dbo.Result", "UIX_Result(CompetitionId_StartNumber_StartLocation)");
            DropIndex("dbo.Result", "UIX_Result(CompetitionId_StartNumber_StartLane)");
            DropColumn("dbo.Result", "StartLocation");
            DropColumn("dbo.Result", "StartLane");
            // The filter exempts rows whose Armband is null, so only armbands that are set must be
            // unique per competition and start number.
            Sql(@"CREATE UNIQUE NONCLUSTERED INDEX [UIX_Result(CompetitionId_StartNumber_Armband)] ON [dbo].[Result]
				(
					[CompetitionId] ASC,
					[StartNumber] ASC,
					[Armband] ASC
				)
				WHERE ([Armband] IS NOT NULL)");
        }
        
        public override void Down()
        {
            // The restored StartLocation and StartLane columns come back empty, because Armband
            // values are not mapped back.
            AddColumn("dbo.Result", "StartLocation", c => c.String(maxLength: 8));
            Sql(@"DROP INDEX [UIX_Result(CompetitionId_StartNumber_Armband)] ON [dbo].[Result]");
            DropColumn("dbo.Result", "Armband");
            AddColumn("dbo.Result", "StartLane", c => c.String(maxLength: 1, unicode: false));
        }
    }
}
