namespace FenraTor.DAL.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class AddChampionshipCOD : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddChampionshipCOD));
        
        string IMigrationMetadata.Id
        {
            get { return "201610061356565_AddChampionshipCOD"; }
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
