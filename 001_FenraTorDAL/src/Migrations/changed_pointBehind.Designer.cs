namespace FenraTor.DAL.Migrations {
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class changed_pointBehind : IMigrationMetadata {
        private readonly ResourceManager Resources = new ResourceManager(typeof(changed_pointBehind));
        
        string IMigrationMetadata.Id {
            get { return "201602130921281_changed_pointBehind"; }
        }
        
        string IMigrationMetadata.Source {
            get { return null; }
        }
        
        string IMigrationMetadata.Target {
            get { return this.Resources.GetString("Target"); }
        }
    }
}
