namespace FenraTor.DAL.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed partial class AddApiId : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddApiId));
        
        string IMigrationMetadata.Id
        {
            get { return "202511111900165_AddApiId"; }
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
