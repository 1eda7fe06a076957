/*
 * Adds a required, uniquely indexed ShortName and a required EventPath to dbo.Event, fills both
 * from EventId for existing rows, then drops FolderName; Down reverses the schema.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AddedEventShortNameIndex : DbMigration
    {
        public override void Up()
        {
            // Each column is added nullable, filled, then made non-null, because existing rows
            // have no value to satisfy NOT NULL when the column is added. For example, EventId 42
            // gets 'event42'.
            AddColumn("dbo.Event", "ShortName", c => c.String(nullable: true, maxLength: 16));
            Sql("UPDATE dbo.Event SET ShortName = 'event' + CAST(EventId as nvarchar)");
            AlterColumn("dbo.Event", "ShortName", c => c.String(nullable: false, maxLength: 16));

            AddColumn("dbo.Event", "EventPath", c => c.String(nullable: true, maxLength: 256));
            Sql("UPDATE dbo.Event SET EventPath = '%HOMEDRIVE%%HOMEPATH%\\Documents\\Event' + CAST(EventId as nvarchar)");
            AlterColumn("dbo.Event", "EventPath", c => c.String(nullable: false, maxLength: 256));

            CreateIndex("dbo.Event", "ShortName", unique: true, name: "ShortNameIndex");

            DropColumn("dbo.Event", "FolderName");
        }
        
        public override void Down()
        {
            AddColumn("dbo.Event", "FolderName", c => c.String(nullable: false, maxLength: 64));

            // The index is dropped before ShortName, the column it covers.
            DropIndex("dbo.Event", "ShortNameIndex");
            DropColumn("dbo.Event", "EventPath");
            DropColumn("dbo.Event", "ShortName");
        }
    }
}
