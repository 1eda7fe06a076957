/*
 * Turns lap numbers into decimals so fractional laps can be stored: Lap.Number keeps one decimal
 * place, up to 999.9, and ClockLap.Number six.
 */
using System.Data.Entity.Migrations;

namespace FenraTor.DAL.Migrations
{
    public partial class StoreLapsAsDecimals : DbMigration
    {
        public override void Up()
        {
            // The unique index covers Lap.Number, so it is dropped before the type change and
            // rebuilt afterwards.
            Sql("DROP INDEX [UIX_Lap(Number_ResultId)] ON [dbo].[Lap]");
            AlterColumn("dbo.ClockLap", "Number", c => c.Decimal(nullable: false, precision: 9, scale: 6));
            AlterColumn("dbo.Lap", "Number", c => c.Decimal(nullable: false, precision: 4, scale: 1));
            Sql("CREATE UNIQUE NONCLUSTERED INDEX [UIX_Lap(Number_ResultId)] ON [dbo].[Lap](\t[Number] ASC, [ResultId] ASC)");
        }

        public override void Down()
        {
            Sql("DROP INDEX [UIX_Lap(Number_ResultId)] ON [dbo].[Lap]");
            AlterColumn("dbo.Lap", "Number", c => c.Int(nullable: false));
            AlterColumn("dbo.ClockLap", "Number", c => c.Decimal(nullable: false, precision: 9, scale: 7));
            Sql("CREATE UNIQUE NONCLUSTERED INDEX [UIX_Lap(Number_ResultId)] ON [dbo].[Lap](\t[Number] ASC, [ResultId] ASC)");
        }
    }
}
