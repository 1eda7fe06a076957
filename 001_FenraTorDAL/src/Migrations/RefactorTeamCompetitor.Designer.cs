namespace FenraTor.DAL.Migrations {
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.2.0-61023")]
    public sealed partial class RefactorTeamCompetitor : DbMigration, IMigrationMetadata {
        
        private readonly ResourceManager Resources = new ResourceManager(typeof(RefactorTeamCompetitor));
        
        string IMigrationMetadata.Id {
            get { return "201909251446517_RefactorTeamCompetitor"; }
        }
        
        string IMigrationMetadata.Source {
            get { return null; }
        }
        
        string IMigrationMetadata.Target {
            get { return Resources.GetString("Target"); }
        }
    }
}
