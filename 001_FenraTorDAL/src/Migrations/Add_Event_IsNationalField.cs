/*
 * Adds a required boolean IsNational column to the Event table; Down drops it, discarding any
 * stored values.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_Event_IsNationalField : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.Event", "IsNational", c => c.Boolean(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Event", "IsNational");
        }
    }
}
