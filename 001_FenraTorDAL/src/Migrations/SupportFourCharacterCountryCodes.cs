using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace FenraTor.DAL.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.5.2")]
    public sealed class SupportFourCharacterCountryCodes : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(SupportFourCharacterCountryCodes));

        string IMigrationMetadata.Id
        {
            get { return "202611130455294_SupportFourCharacterCountryCodes"; }
        }

        string IMigrationMetadata.Source
        {
            get { return null; }
        }

        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        public override void Up()
        {
            AlterColumn("dbo.Competitor", "Country", c => c.String(maxLength: 4));
            AlterColumn("dbo.Person", "Country", c => c.String(nullable: false, maxLength: 4));
            AlterColumn("dbo.Record", "Country", c => c.String(maxLength: 4));
            AlterColumn("dbo.Track", "Country", c => c.String(nullable: false, maxLength: 4));
            AlterColumn("dbo.WorldCupTeamStanding", "Country", c => c.String(nullable: false, maxLength: 4));
        }

        public override void Down()
        {
            AlterColumn("dbo.WorldCupTeamStanding", "Country", c => c.String(nullable: false, maxLength: 3, storeType: "nchar"));
            AlterColumn("dbo.Track", "Country", c => c.String(nullable: false, maxLength: 3, storeType: "nchar"));
            AlterColumn("dbo.Record", "Country", c => c.String(maxLength: 3, storeType: "nchar"));
            AlterColumn("dbo.Person", "Country", c => c.String(nullable: false, maxLength: 3, storeType: "nchar"));
            AlterColumn("dbo.Competitor", "Country", c => c.String(maxLength: 3, storeType: "nchar"));
        }
    }
}
