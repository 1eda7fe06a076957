namespace FenraTor.DAL.Migrations {
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class Added_CTDistance : IMigrationMetadata {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Added_CTDistance));
        
        string IMigrationMetadata.Id {
            get { return "201604271154525_Added_CTDistance"; }
        }
        
        string IMigrationMetadata.Source {
            get { return null; }
        }
        
        string IMigrationMetadata.Target {
            get { return this.Resources.GetString("Target"); }
        }
    }
}
