namespace FenraTor.DAL.Migrations {
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class Fixed_Duration_Config : IMigrationMetadata {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Fixed_Duration_Config));
        
        string IMigrationMetadata.Id {
            get { return "201604262222471_Fixed_Duration_Config"; }
        }
        
        string IMigrationMetadata.Source {
            get { return null; }
        }
        
        string IMigrationMetadata.Target {
            get { return this.Resources.GetString("Target"); }
        }
    }
}
