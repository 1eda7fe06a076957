namespace FenraTor.DAL.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed partial class AddResultFootNotes : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddResultFootNotes));
        
        string IMigrationMetadata.Id
        {
            get { return "202411230252164_AddResultFootNotes"; }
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
