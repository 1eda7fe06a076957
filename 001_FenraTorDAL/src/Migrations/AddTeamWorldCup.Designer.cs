namespace FenraTor.DAL.Migrations {
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed partial class AddTeamWorldCup : IMigrationMetadata {
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddTeamWorldCup));
        
        string IMigrationMetadata.Id {
            get { return "202111182225331_AddTeamWorldCup"; }
        }
        
        string IMigrationMetadata.Source {
            get { return null; }
        }
        
        string IMigrationMetadata.Target {
            get { return Resources.GetString("Target"); }
        }
    }
}
