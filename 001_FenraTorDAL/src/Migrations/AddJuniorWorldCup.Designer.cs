namespace FenraTor.DAL.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.4.4")]
    public sealed partial class AddJuniorWorldCup : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddJuniorWorldCup));
        
        string IMigrationMetadata.Id
        {
            get { return "202201181135052_AddJuniorWorldCup"; }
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
