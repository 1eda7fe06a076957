namespace FenraTor.DAL.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed partial class Add_finishphoto_cascade_delete : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Add_finishphoto_cascade_delete));
        
        string IMigrationMetadata.Id
        {
            get { return "202403140852112_Add_finishphoto_cascade_delete"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
