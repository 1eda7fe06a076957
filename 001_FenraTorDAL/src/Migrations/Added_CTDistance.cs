/*
 * Replaces the dbo.Distance lookup table with a text Distance column on dbo.Competition and
 * dbo.Record. Each row's DistanceId is turned into a code string by the two SQL fields, and only
 * then are the id columns and the table dropped. Down rebuilds the table, the id columns, their
 * indexes and the cascading foreign keys.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Added_CTDistance : DbMigration
    {
        public override void Up()
        {
            // Foreign keys and indexes on DistanceId are removed first, since SQL Server will not
            // drop a column they still reference.
            DropForeignKey("dbo.Record", "DistanceId", "dbo.Distance");
            DropForeignKey("dbo.Competition", "DistanceId", "dbo.Distance");
            DropIndex("dbo.Competition", new[] { "DistanceId" });
            DropIndex("dbo.Record", new[] { "DistanceId" });
            AddColumn("dbo.Competition", "Distance", c => c.String(nullable: true, maxLength: 16, fixedLength: false));
            AddColumn("dbo.Record", "Distance", c => c.String(nullable: true, maxLength: 16, fixedLength: false));
            // These run while DistanceId still exists, because the queries read it, so the
            // DropColumn calls must stay after them.
            Sql(migrationCompetitionDistanceQuery);
            Sql(migrationRecordDistanceQuery);
            DropColumn("dbo.Competition", "DistanceId");
            DropColumn("dbo.Record", "DistanceId");
            // Non-null can be applied now because the CASE's ELSE gives every row a value, never
            // NULL.
            AlterColumn("dbo.Competition", "Distance", c => c.String(nullable: false, maxLength: 16, fixedLength: false));
            AlterColumn("dbo.Record", "Distance", c => c.String(nullable: false, maxLength: 16, fixedLength: false));
            // The table is dropped last, once no foreign key points at it.
            DropTable("dbo.Distance");
        }
        
        public override void Down()
        {
            CreateTable(
                "dbo.Distance",
                c => new
                    {
                        DistanceId = c.Int(nullable: false, identity: true),
                        Name = c.String(nullable: false, maxLength: 32),
                        Sort = c.Int(),
                        Distance = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.DistanceId);
            
            AddColumn("dbo.Record", "DistanceId", c => c.Int(nullable: false));
            AddColumn("dbo.Competition", "DistanceId", c => c.Int(nullable: false));
            DropColumn("dbo.Record", "Distance");
            DropColumn("dbo.Competition", "Distance");
            CreateIndex("dbo.Record", "DistanceId");
            CreateIndex("dbo.Competition", "DistanceId");
            AddForeignKey("dbo.Competition", "DistanceId", "dbo.Distance", "DistanceId", cascadeDelete: true);
            AddForeignKey("dbo.Record", "DistanceId", "dbo.Distance", "DistanceId", cascadeDelete: true);
        }

        /// <summary>
        /// The CASE maps DistanceId 2 to 7 onto fixed codes: DistanceId 4 gives 'ID_1500', while 1
        /// or any id outside 2 to 7 gives ''. Field initializers run when the migration is
        /// constructed, before Up reads them.
        /// </summary>
        private readonly string migrationCompetitionDistanceQuery = "\r\n            UPDATE Competition \r\n\t            SET Distance = (\r\n\t\t            CASE \r\n\t\t            WHEN DistanceId = 2 THEN 'ID_500'\r\n\t\t            WHEN DistanceId = 3 THEN 'ID_1000'\r\n\t\t            WHEN DistanceId = 4 THEN 'ID_1500'\r\n\t\t            WHEN DistanceId = 5 THEN 'ID_3000'\r\n\t\t            WHEN DistanceId = 6 THEN 'ID_5000'\r\n\t\t            WHEN DistanceId = 7 THEN 'ID_10000'\r\n\t\t            ELSE ''\r\n\t    \tEND)";

        /// <summary>
        /// Applies the same mapping to dbo.Record.
        /// </summary>
        private readonly string migrationRecordDistanceQuery = "\r\n            UPDATE Record \r\n\t            SET Distance = (\r\n\t\t            CASE \r\n\t\t            WHEN DistanceId = 2 THEN 'ID_500'\r\n\t\t            WHEN DistanceId = 3 THEN 'ID_1000'\r\n\t\t            WHEN DistanceId = 4 THEN 'ID_1500'\r\n\t\t            WHEN DistanceId = 5 THEN 'ID_3000'\r\n\t\t            WHEN DistanceId = 6 THEN 'ID_5000'\r\n\t\t            WHEN DistanceId = 7 THEN 'ID_10000'\r\n\t\t            ELSE ''\r\n\t    \tEND)";
    }
}
